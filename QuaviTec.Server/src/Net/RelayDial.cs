using System.IO;
using System.Net.Sockets;
using QuaviTec.Core.Net;

namespace QuaviTec.Server.Net;

/// <summary>릴레이에 역할 줄을 보내고 짝이 지어질 때까지 기다린다 — 돌려받은 연결은 곧바로 TLS 에 쓴다.</summary>
public static class RelayDial
{
    public static async Task<TcpClient> OpenAsync(string host, int port, RelayMessage hello, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(host, port, ct);
            var stream = tcp.GetStream();
            await RelayProtocol.WriteAsync(stream, hello, ct);
            var reply = await RelayProtocol.ReadAsync(stream, ct)
                        ?? throw new IOException("릴레이가 연결을 닫았습니다.");
            if (reply.Type != RelayProtocol.Paired)
                throw new IOException("릴레이 거절: " + (reply.Error ?? reply.Type));
            return tcp;
        }
        catch { tcp.Dispose(); throw; }
    }
}
