using System.Net;
using System.Net.Sockets;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;
using QuaviTec.Core.Security;
using QuaviTec.Server;
using QuaviTec.Server.Net;

namespace QuaviTec.Tests;

/// <summary>시험 쪽 에이전트 — 이어진 연결 위로 TLS + 프리앰블 + 헬로/도전 핸드셰이크만 한다.</summary>
static class TestAgent
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>새 키와 빈 제어 포트의 콘솔 설정 — relayPort 를 주면 그 릴레이를 쓴다.</summary>
    public static ServerConfig Config(int relayPort = 0) => new()
    {
        PairingKey = PairingCrypto.GenerateKey(), ControlPort = FreePort(),
        UseRelay = relayPort > 0, RelayHost = "127.0.0.1", RelayPort = relayPort,
    };

    public static async Task<TcpClient> DialAsync(int port)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        return tcp;
    }

    /// <summary>결과와 FrameStream(닫으면 끊긴다)을 돌려준다.</summary>
    public static async Task<(AuthResultMessage Result, FrameStream Fs)> HandshakeAsync(TcpClient tcp, string key, string agentId, int slot = 0)
    {
        var fs = new FrameStream(await TlsHelper.WrapClientAsync(tcp.GetStream(), CancellationToken.None));
        var hello = new HelloMessage { AgentId = agentId, MachineName = "pc-" + agentId, AgentNonce = PairingCrypto.GenerateNonce(), RequestedSlot = slot };
        return (await QuaviTecConnection.RunAgentHandshakeAsync(fs, key, hello).WaitAsync(Wait), fs);
    }

    public static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
