using System.IO;
using System.Net.Sockets;
using QuaviTec.Core.Net;

namespace QuaviTec.Server.Net;

/// <summary>
/// 관제 릴레이 링크 — 이 콘솔의 방(페어링 키) + 자리(관제 번호)를 릴레이에 등록해 두고,
/// 릴레이에서 기다리는 PC 마다 새 연결을 열어 받은 핸드셰이크 루틴에 넘긴다.
/// 같은 자리에 다른 콘솔이 등록하면 밀려나고(Evicted), 그 뒤로는 다시 붙지 않는다 — 밀려나거나 멈추면
/// 릴레이로 연 PC 연결을 모두 닫아, PC 들이 다시 붙어 자리를 가진 콘솔로 가게 한다.
/// </summary>
public sealed class RelayManagerLink
{
    private readonly ServerConfig _cfg;
    private readonly Func<TcpClient, Task> _handshake;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _cts = new();
    private TcpClient? _control;
    private readonly List<TcpClient> _relayed = new();
    private volatile bool _connected;

    public event Action? Evicted;
    public event Action? TookOverSeat;

    public RelayManagerLink(ServerConfig cfg, Func<TcpClient, Task> handshake, Action<string> log)
    {
        _cfg = cfg;
        _handshake = handshake;
        _log = log;
    }

    public bool Connected => _connected;

    public void Start() => _ = Task.Run(LoopAsync);

    public void Stop()
    {
        try { _cts.Cancel(); } catch { }
        _control?.Dispose();
        lock (_relayed)
        {
            foreach (var tcp in _relayed) tcp.Dispose();
            _relayed.Clear();
        }
    }

    private string Room => RelayProtocol.RoomHex(_cfg.PairingKey);
    private string Seat => _cfg.ManagerNo.ToString();

    private async Task LoopAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (await RunOnceAsync(ct)) return; // 밀려남 — 다시 붙지 않는다
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { _log("릴레이 연결 실패: " + ex.Message); }
            finally { _connected = false; _control?.Dispose(); }
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>제어 링크 하나를 끝까지 돈다. 자리를 빼앗겼으면 true.</summary>
    private async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        _control = new TcpClient { NoDelay = true };
        await _control.ConnectAsync(_cfg.RelayHost, _cfg.RelayPort, ct);
        var stream = _control.GetStream();
        await RelayProtocol.WriteAsync(stream, new RelayMessage { Type = RelayProtocol.Manager, Room = Room, Seat = Seat }, ct);
        var reg = await RelayProtocol.ReadAsync(stream, ct);
        if (reg?.Type != RelayProtocol.Registered)
            throw new IOException("릴레이 등록 거절: " + (reg?.Error ?? "연결 끊김"));
        _connected = true;
        _log($"릴레이 {_cfg.RelayHost}:{_cfg.RelayPort} 에 관제 번호 {Seat} 로 등록했습니다.");
        if (reg.TakeOver) TookOverSeat?.Invoke();
        while (true)
        {
            var msg = await RelayProtocol.ReadAsync(stream, ct);
            if (msg is null) throw new IOException("릴레이가 연결을 닫았습니다.");
            if (msg.Type == RelayProtocol.Evicted)
            {
                _log("릴레이: 같은 관제 번호의 다른 콘솔이 자리를 가져갔습니다.");
                Stop();
                Evicted?.Invoke();
                return true;
            }
            if (msg.Type == RelayProtocol.Waiting && msg.Ticket is { } ticket)
                _ = Task.Run(() => AcceptAsync(ticket, ct));
        }
    }

    private async Task AcceptAsync(string ticket, CancellationToken ct)
    {
        try
        {
            var tcp = await RelayDial.OpenAsync(_cfg.RelayHost, _cfg.RelayPort,
                new RelayMessage { Type = RelayProtocol.Accept, Room = Room, Seat = Seat, Ticket = ticket }, ct);
            lock (_relayed)
            {
                if (ct.IsCancellationRequested) { tcp.Dispose(); return; } // 그새 밀려났거나 멈췄다
                _relayed.RemoveAll(t => t.Client is null); // 이미 끝난 세션이 닫은 것
                _relayed.Add(tcp);
            }
            await _handshake(tcp);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log("릴레이 PC 연결 실패: " + ex.Message); }
    }
}
