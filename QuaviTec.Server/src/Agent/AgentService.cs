using System.IO;
using System.Net;
using System.Net.Sockets;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;
using QuaviTec.Core.Security;
using QuaviTec.Server.Net;

namespace QuaviTec.Server.Agent;

/// <summary>
/// 클라이언트 역할 — 접속할 콘솔마다 접속 루프 하나. 끊기면 잠시 뒤 다시 붙고, 그때는 받았던 번호를 다시 청한다.
/// </summary>
public sealed class AgentService
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    private readonly AgentConfig _cfg;
    private readonly Action<string> _log;
    private CancellationTokenSource? _cts;

    public AgentService(AgentConfig cfg, Action<string> log) { _cfg = cfg; _log = log; }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        var legacy = new ManagerEndpoint
        {
            Host = _cfg.ServerHost, Port = _cfg.ControlPort, AutoDiscover = string.IsNullOrWhiteSpace(_cfg.ServerHost),
        };
        var token = _cts.Token;
        foreach (var ep in ManagerEndpoint.Resolve(_cfg.Managers, legacy))
            _ = Task.Run(() => LoopAsync(ep, token));
    }

    public void Stop() => _cts?.Cancel();

    private async Task LoopAsync(ManagerEndpoint ep, CancellationToken ct)
    {
        var slot = _cfg.RequestedSlot;
        string? last = null;
        void Log(string line) { if (line != last) _log(last = line); } // 같은 실패를 2초마다 되풀이하지 않는다
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tcp = await DialAsync(ep, ct);
                tcp.NoDelay = true;
                using var fs = new FrameStream(await TlsHelper.WrapClientAsync(tcp.GetStream(), ct));
                var hello = new HelloMessage
                {
                    AgentId = _cfg.AgentId, MachineName = Environment.MachineName,
                    AgentNonce = PairingCrypto.GenerateNonce(), RequestedSlot = slot,
                };
                var result = await QuaviTecConnection.RunAgentHandshakeAsync(fs, _cfg.PairingKey, hello, ct);
                if (!result.Ok) Log($"접속 거절({ep.Display}): {result.Reason}");
                else
                {
                    slot = result.AssignedSlot;
                    Log($"콘솔에 접속했습니다({ep.Display}) — 접속 번호 {slot}");
                    await new AgentConnection(fs, _cfg, _log).RunAsync(ct);
                    last = null;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { Log($"접속 실패({ep.Display}): {ex.Message}"); }
            try { await Task.Delay(RetryDelay, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>자동 탐색이면 같은 네트워크에서 먼저 찾고, 못 찾으면 릴레이(있으면)로, 아니면 주소로 직접.</summary>
    private async Task<TcpClient> DialAsync(ManagerEndpoint ep, CancellationToken ct)
    {
        if (ep.AutoDiscover && await DiscoverAsync(ct) is { } found) return found;
        if (ep.UseRelay)
            return await RelayDial.OpenAsync(ep.RelayHost, ep.RelayPort, new RelayMessage
            {
                Type = RelayProtocol.Agent, Room = RelayProtocol.RoomHex(_cfg.PairingKey),
                Seat = string.IsNullOrEmpty(ep.ManagerId) ? "0" : ep.ManagerId,
            }, ct);
        if (ep.AutoDiscover) throw new IOException("같은 네트워크에서 콘솔을 찾지 못했습니다.");
        return await ConnectAsync(ep.Host, ep.Port, ct);
    }

    private async Task<TcpClient?> DiscoverAsync(CancellationToken ct)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        var nonce = LanDiscovery.NewNonce();
        var probe = LanDiscovery.BuildProbe(_cfg.PairingKey, nonce);
        await udp.SendAsync(probe, new IPEndPoint(IPAddress.Parse(_cfg.DiscoveryAddress), QuaviTecProtocol.DefaultDiscoveryPort), ct);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            while (true)
            {
                var r = await udp.ReceiveAsync(wait.Token);
                if (LanDiscovery.TryReadReply(r.Buffer, _cfg.PairingKey, nonce, out var port))
                    return await ConnectAsync(r.RemoteEndPoint.Address.ToString(), port, ct);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }

    private static async Task<TcpClient> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try { await tcp.ConnectAsync(host, port, ct); return tcp; }
        catch { tcp.Dispose(); throw; }
    }
}
