/*
 * Serves the phone browser's web client over plain HTTP on a TcpListener. Every request must carry
 * the token of this run (?t=...) or it gets 403; with the token, a WebSocket upgrade opens the live
 * channel and any other request gets the embedded page (Web/index.html). Dispose stops the
 * listener and cuts the open channels, so the old address dies at once; a new server makes a new
 * token. Messages on the channel (text = JSON, binary = one screen JPEG, server to page only):
 *   page -> {"type":"list"}                      server -> {"type":"list","pcs":[{"slot":1,"name":"..."}]}
 *   page -> {"type":"select","slot":1}           server -> the PC's latest JPEG, then every new one
 *   page -> {"type":"input","kind":2,"x":..,"y":..,"button":1,"down":true,"wheel":0,"key":0}
 * The input fields are InputEvent's (kind/button as InputKind/MouseButtonId numbers, x/y 0..65535,
 * key a Windows virtual-key code) and go to the selected PC as they are.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaviTec.Core.Protocol;
using QuaviTec.Server.Net;

namespace QuaviTec.Server.Web;

/// <summary>웹 원격 클라이언트 — 같은 네트워크의 폰 브라우저가 토큰 주소로 들어와 PC 를 보고 조작한다.</summary>
public sealed class WebConsoleServer : IDisposable
{
    private static readonly byte[] Page = LoadPage();
    private readonly AgentListener _listener;
    private readonly int _port;
    private readonly Action<string> _log;
    private readonly string _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _tcp;

    /// <summary>폰에서 열 주소 — 이 PC 의 LAN 주소, 포트, 이번 실행의 토큰.</summary>
    public string Url { get; }

    public WebConsoleServer(AgentListener listener, int port, Action<string> log)
    {
        _listener = listener; _port = port; _log = log;
        Url = $"http://{LanAddress()}:{port}/?t={_token}";
    }

    public void Start()
    {
        _tcp = new TcpListener(IPAddress.Any, _port);
        _tcp.Start();
        _log($"웹 클라이언트 포트 {_port} 에서 대기 중...");
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        _tcp?.Stop();
    }

    /// <summary>켜져 있는 첫 LAN IPv4 주소 — 없으면 127.0.0.1.</summary>
    private static string LanAddress() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString() ?? "127.0.0.1";

    private static byte[] LoadPage()
    {
        using var s = typeof(WebConsoleServer).Assembly.GetManifestResourceStream("QuaviTec.Web.index.html")!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _tcp!.AcceptTcpClientAsync(_cts.Token); }
            catch { break; } // 꺼짐
            _ = Task.Run(() => ServeAsync(tcp));
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        var ct = _cts.Token;
        using var _ = tcp;
        try
        {
            var stream = tcp.GetStream();
            string? head = await ReadHeadAsync(stream, ct);
            if (head is null) return;
            var lines = head.Split("\r\n");
            var target = lines[0].Split(' ') is { Length: >= 2 } parts ? parts[1] : "/";
            var query = System.Web.HttpUtility.ParseQueryString(new Uri(new Uri("http://x"), target).Query);
            var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            if (query["t"] != _token)
            {
                _log($"웹 클라이언트: 토큰이 맞지 않는 요청을 거절했습니다 ({tcp.Client.RemoteEndPoint})");
                await WriteAsync(stream, "403 Forbidden", "text/plain; charset=utf-8", "접근이 거부되었습니다."u8.ToArray(), ct);
                return;
            }
            if (headers.TryGetValue("Sec-WebSocket-Key", out var key))
            {
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), ct);
                _log($"웹 클라이언트 접속: {tcp.Client.RemoteEndPoint}");
                try { await RunChannelAsync(stream, ct); }
                finally { _log($"웹 클라이언트 해제: {tcp.Client.RemoteEndPoint}"); }
                return;
            }
            await WriteAsync(stream, "200 OK", "text/html; charset=utf-8", Page, ct);
        }
        catch { /* 끊김·꺼짐 */ }
    }

    private static async Task<string?> ReadHeadAsync(Stream s, CancellationToken ct)
    {
        // 한 바이트씩 — 헤더 뒤의 WebSocket 프레임을 미리 먹지 않는다.
        var buf = new byte[8192];
        for (int n = 0; n < buf.Length;)
        {
            if (await s.ReadAsync(buf.AsMemory(n, 1), ct) == 0) return null;
            if (++n >= 4 && buf.AsSpan(n - 4, 4).SequenceEqual("\r\n\r\n"u8)) return Encoding.ASCII.GetString(buf, 0, n);
        }
        return null;
    }

    private static async Task WriteAsync(Stream s, string status, string type, byte[] body, CancellationToken ct)
    {
        await s.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n"), ct);
        await s.WriteAsync(body, ct);
    }

    private async Task RunChannelAsync(Stream stream, CancellationToken ct)
    {
        var gate = new SemaphoreSlim(1, 1);
        AgentSession? current = null;
        async Task Send(byte op, byte[] data)
        {
            try { await WebSocketFraming.SendAsync(stream, gate, op, data, ct); } catch { /* 끊김 */ }
        }
        // 폰이 느리면 보내는 중인 화면 위에 쌓지 않고 건너뛴다.
        void OnFrame(byte[] jpeg) { if (gate.CurrentCount > 0) _ = Send(WebSocketFraming.OpBinary, jpeg); }
        void Select(AgentSession? s)
        {
            if (current is not null) { current.FrameReceived -= OnFrame; current.ReleaseFullScreen(); }
            current = s;
            if (s is null) return;
            s.FrameReceived += OnFrame;
            s.AcquireFullScreen();
            if (s.LatestJpeg is { } jpeg) _ = Send(WebSocketFraming.OpBinary, jpeg);
        }
        try
        {
            while (await WebSocketFraming.ReadAsync(stream, ct) is { } msg)
            {
                if (msg.Opcode == WebSocketFraming.OpClose) { await Send(WebSocketFraming.OpClose, msg.Payload); break; }
                if (msg.Opcode == WebSocketFraming.OpPing) { await Send(WebSocketFraming.OpPong, msg.Payload); continue; }
                if (msg.Opcode != WebSocketFraming.OpText) continue;
                using var doc = JsonDocument.Parse(msg.Payload);
                var r = doc.RootElement;
                int Num(string name) => r.TryGetProperty(name, out var v) ? v.GetInt32() : 0;
                switch (r.GetProperty("type").GetString())
                {
                    case "list":
                        var pcs = _listener.Sessions.OrderBy(s => s.Slot).Select(s => new
                        {
                            slot = s.Slot,
                            name = string.IsNullOrEmpty(s.LatestStats?.ConfigName) ? s.MachineName : s.LatestStats.ConfigName,
                        });
                        await Send(WebSocketFraming.OpText, JsonSerializer.SerializeToUtf8Bytes(new { type = "list", pcs }));
                        break;
                    case "select":
                        Select(_listener.Sessions.FirstOrDefault(s => s.Slot == Num("slot")));
                        break;
                    case "input" when current is not null:
                        var e = new InputEvent((InputKind)Num("kind"), (ushort)Num("x"), (ushort)Num("y"), (MouseButtonId)Num("button"),
                            r.TryGetProperty("down", out var d) && d.GetBoolean(), (short)Num("wheel"), (ushort)Num("key"));
                        try { await current.SendInputAsync(e); } catch { /* PC 끊김 */ }
                        break;
                }
            }
        }
        finally { Select(null); }
    }
}
