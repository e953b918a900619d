using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;
using QuaviTec.Core.Security;
using QuaviTec.Server;
using QuaviTec.Server.Net;
using QuaviTec.Server.Web;

using static QuaviTec.Tests.TestAgent;

namespace QuaviTec.Tests;

public class WebConsoleServerTests
{
    // 서버에는 LAN 주소가 아니라 127.0.0.1 로 간다 — Url 에서는 토큰만 쓴다.
    private static string Token(WebConsoleServer web) => new Uri(web.Url).Query[3..];

    [Fact]
    public async Task TokenGatesTheAddressAndDisposeKillsIt()
    {
        int port = FreePort();
        var web = new WebConsoleServer(new AgentListener(new ServerConfig(), _ => { }), port, _ => { });
        web.Start();
        using var http = new HttpClient();
        string baseUrl = $"http://127.0.0.1:{port}/";
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(baseUrl)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(baseUrl + "?t=wrong")).StatusCode);
        using var ws = new ClientWebSocket();
        await Assert.ThrowsAsync<WebSocketException>(() => ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws?t=wrong"), default));
        var page = await http.GetStringAsync(baseUrl + "?t=" + Token(web));
        Assert.Contains("new WebSocket", page);
        web.Dispose();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(baseUrl + "?t=" + Token(web)));
    }

    [Fact]
    public async Task BrowserSeesPcsScreenAndControlsIt()
    {
        var key = PairingCrypto.GenerateKey();
        int controlPort = FreePort(), webPort = FreePort();
        var listener = new AgentListener(new ServerConfig { PairingKey = key, ControlPort = controlPort }, _ => { });
        listener.Start();
        var web = new WebConsoleServer(listener, webPort, _ => { });
        web.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)); // 실패해도 걸려 있지 않게
        var ct = cts.Token;
        try
        {
            // 시험용 에이전트: TLS → 핸드셰이크 → 화면 JPEG 한 장
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, controlPort);
            using var agent = new FrameStream(await TlsHelper.WrapClientAsync(tcp.GetStream(), ct));
            var auth = await QuaviTecConnection.RunAgentHandshakeAsync(agent, key,
                new HelloMessage { AgentId = "a1", MachineName = "PC-A", AgentNonce = PairingCrypto.GenerateNonce() }, ct);
            Assert.True(auth.Ok);
            byte[] jpeg1 = { 0xFF, 0xD8, 1, 2, 0xFF, 0xD9 }, jpeg2 = { 0xFF, 0xD8, 3, 4, 0xFF, 0xD9 };
            await agent.WriteFrameAsync(FrameType.Video, jpeg1);
            while (listener.Sessions.FirstOrDefault()?.LatestJpeg is null) await Task.Delay(10, ct);

            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{webPort}/ws?t={Token(web)}"), ct);
            async Task Send(string json) => await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, ct);
            async Task<byte[]> Receive(WebSocketMessageType type)
            {
                var buf = new byte[4096];
                var r = await ws.ReceiveAsync(buf, ct);
                Assert.Equal(type, r.MessageType);
                return buf[..r.Count];
            }

            await Send("""{"type":"list"}""");
            var list = await Receive(WebSocketMessageType.Text);
            var pc = JsonDocument.Parse(list).RootElement.GetProperty("pcs")[0];
            Assert.Equal(auth.AssignedSlot, pc.GetProperty("slot").GetInt32());
            Assert.Equal("PC-A", pc.GetProperty("name").GetString());

            await Send($$"""{"type":"select","slot":{{auth.AssignedSlot}}}""");
            Assert.Equal(jpeg1, await Receive(WebSocketMessageType.Binary));
            await agent.WriteFrameAsync(FrameType.Video, jpeg2);
            Assert.Equal(jpeg2, await Receive(WebSocketMessageType.Binary));

            await Send("""{"type":"input","kind":2,"x":100,"y":65535,"button":2,"down":true}""");
            Frame f;
            do f = (await agent.ReadFrameAsync(ct))!.Value; while (f.Type != FrameType.Input); // 화면 모드 주문은 건너뛴다
            Assert.Equal(InputEvent.MouseButton(MouseButtonId.Right, true, 100, 65535), InputEvent.Decode(f.Payload));
        }
        finally
        {
            web.Dispose();
            await listener.StopAsync();
        }
    }
}
