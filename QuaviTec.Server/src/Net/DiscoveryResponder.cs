using System.Net;
using System.Net.Sockets;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Server.Net;

/// <summary>
/// 자동 탐색 응답기 — 같은 페어링 키를 가진 클라이언트의 탐색 질의에만 응답한다.
/// </summary>
public sealed class DiscoveryResponder
{
    private const int DiscoveryPort = QuaviTecProtocol.DefaultDiscoveryPort;

    private ServerConfig _cfg;
    private Action<string> _log;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    public DiscoveryResponder(ServerConfig cfg, Action<string> log)
    {
        _cfg = cfg;
        _log = log;
    }

    public void Start()
    {
        try
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            _udp = new UdpClient { Client = socket };
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => LoopAsync(_cts.Token));
            _log($"자동 탐색 응답 대기 중 (UDP {DiscoveryPort}) — 클라이언트가 주소 없이 찾아옵니다.");
        }
        catch (Exception ex)
        {
            _log("자동 탐색을 열지 못했습니다(" + ex.Message + ") — 클라이언트에 주소를 직접 넣어야 합니다.");
            _udp = null;
        }
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _udp?.Dispose(); } catch { }
        _udp = null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (_udp is not null && !ct.IsCancellationRequested)
        {
            try
            {
                var r = await _udp.ReceiveAsync(ct);
                if (!LanDiscovery.TryReadProbe(r.Buffer, _cfg.PairingKey, out var nonce)) continue;
                var reply = LanDiscovery.BuildReply(_cfg.PairingKey, nonce, _cfg.ControlPort);
                await _udp.SendAsync(reply, reply.Length, r.RemoteEndPoint);
            }
            catch (OperationCanceledException) { break; }
            catch { /* 닫힌 소켓 등 — 한 건 건너뛰고 계속 */ }
        }
    }
}
