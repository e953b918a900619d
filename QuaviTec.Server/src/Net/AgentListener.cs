/*
 * Accepts agent connections on the control port, runs each through TLS and the pairing handshake,
 * and tracks live sessions by slot number. Direct accepts and the optional relay link both feed
 * HandshakeAsync, whose slot callback AssignSlot enforces the licensed device count. The slot
 * dictionary is the shared state, and _lock guards it in AssignSlot, at registration, in the
 * Sessions snapshot and in OnSessionClosed. StopAsync cancels the shared token, stops every
 * connection source and disposes the current sessions.
 */
using System.Net;
using System.Net.Sockets;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Server.Net;

/// <summary>에이전트 리스너 — 제어 포트에서 접속을 받아 핸드셰이크하고 세션을 잡는다.</summary>
public sealed class AgentListener
{
    private ServerConfig _cfg;
    private Action<string> _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _lock = new();
    /// <summary>
    /// Keys are the slot numbers handed out by AssignSlot.
    /// </summary>
    private readonly Dictionary<int, AgentSession> _bySlot = new();
    private TcpListener? _listener;
    private RelayManagerLink? _relay;
    private DiscoveryResponder? _discovery;

    public event Action<AgentSession>? AgentConnected;
    public event Action<AgentSession>? AgentDisconnected;
    /// <summary>관리 릴레이가 이 서버의 자리를 회수해서 끊었다.</summary>
    public event Action? SeatEvicted;
    /// <summary>관리 릴레이에서 자리를 물려받았다.</summary>
    public event Action? SeatTakenOver;

    public AgentListener(ServerConfig cfg, Action<string> log) { _cfg = cfg; _log = log; }

    /// <summary>
    /// Callers get a copied array, so they can iterate it without holding the lock, even while
    /// sessions are added or removed.
    /// </summary>
    public IReadOnlyCollection<AgentSession> Sessions { get { lock (_lock) return _bySlot.Values.ToArray(); } }

    public bool RelayConnected => _relay?.Connected == true;

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Any, _cfg.ControlPort);
        _listener.Start();
        _log($"제어 포트 {_cfg.ControlPort} 에서 에이전트 접속 대기 중...");
        // The accept loop runs in the background until _cts is cancelled.
        _ = Task.Run(AcceptLoopAsync);
        _discovery = new DiscoveryResponder(_cfg, _log);
        _discovery.Start();
        if (_cfg.UseRelay && !string.IsNullOrWhiteSpace(_cfg.RelayHost))
        {
            // The relay link is given the same handshake routine, so relayed connections pass the
            // same TLS, pairing and slot checks.
            _relay = new RelayManagerLink(_cfg, HandshakeAsync, _log);
            _relay.Evicted += () => SeatEvicted?.Invoke();
            _relay.TookOverSeat += () => SeatTakenOver?.Invoke();
            _relay.Start();
        }
    }

    public async Task StopAsync()
    {
        _cts.Cancel();
        _relay?.Stop();
        _discovery?.Stop();
        _listener?.Stop();
        foreach (var s in Sessions) s.Dispose();
        await Task.CompletedTask;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener!.AcceptTcpClientAsync(_cts.Token); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log("수락 오류: " + ex.Message); continue; }
            // Each handshake runs on its own task, so a slow client never holds up further
            // accepts.
            _ = Task.Run(() => HandshakeAsync(tcp));
        }
    }

    private async Task HandshakeAsync(TcpClient tcp)
    {
        FrameStream? fs = null;
        try
        {
            tcp.NoDelay = true;
            // The token is linked to _cts, so stopping the listener also aborts handshakes in
            // progress. TLS and the handshake together get at most 15 seconds.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var ssl = await TlsHelper.WrapServerAsync(tcp.GetStream(), timeout.Token);
            fs = new FrameStream(ssl);
            var result = await QuaviTecConnection.RunServerHandshakeAsync(fs, _cfg.PairingKey, AssignSlot, timeout.Token);
            if (!result.Ok)
            {
                _log($"접속 거절: {tcp.Client.RemoteEndPoint} (페어링 키 불일치 또는 계약 대수 초과)");
                fs.Dispose(); tcp.Dispose(); return;
            }
            var session = new AgentSession(tcp, fs, result);
            lock (_lock) _bySlot[result.Slot] = session;
            session.Closed += OnSessionClosed;
            AgentConnected?.Invoke(session);
            _log($"에이전트 접속: 슬롯 {result.Slot} · {result.Hello.MachineName} ({tcp.Client.RemoteEndPoint})");
            session.Start();
        }
        catch (Exception ex)
        {
            _log("핸드셰이크 실패: " + ex.Message);
            fs?.Dispose(); tcp.Dispose();
        }
    }

    /// <summary>요청 슬롯을 그대로 쓰거나, 비어 있는 가장 작은 슬롯을 준다. 계약 대수를 넘으면 0(거절).</summary>
    private int AssignSlot(HelloMessage hello)
    {
        // Returns 0 to reject. An entitlement of 0 or less disables both count checks. For
        // example, with entitlement 3 and slots 1 and 3 taken, a request for slot 5 is rejected, a
        // request for 3 falls through to the smallest free slot, 2, and a request for 2 gets 2.
        // Once three sessions are live, every request is rejected.
        lock (_lock)
        {
            // 같은 에이전트(AgentId)가 떠 있는 동안의 재접속은 거절 — 동시에 둘은 안 된다.
            if (_bySlot.Values.Any(s => s.AgentId == hello.AgentId)) return 0;
            // 계약 대수를 넘는 접속 번호는 거절.
            if (_cfg.Entitlement > 0 && hello.RequestedSlot > _cfg.Entitlement)
            {
                _log($"접속 거절: 접속 번호 {hello.RequestedSlot} 은 계약 {_cfg.Entitlement}대를 넘습니다 — {hello.MachineName}");
                return 0;
            }
            if (_cfg.Entitlement > 0 && _bySlot.Count >= _cfg.Entitlement)
            {
                _log($"접속 거절: 계약 {_cfg.Entitlement}대를 이미 다 쓰고 있습니다 — {hello.MachineName}");
                return 0;
            }
            if (hello.RequestedSlot > 0 && !_bySlot.ContainsKey(hello.RequestedSlot)) return hello.RequestedSlot;
            int slot = 1;
            while (_bySlot.ContainsKey(slot)) slot++;
            return slot;
        }
    }

    private void OnSessionClosed(AgentSession session)
    {
        lock (_lock)
        {
            // The entry is removed only if the slot still maps to this exact session, so a stale
            // close cannot drop a newer session registered in the same slot.
            if (_bySlot.TryGetValue(session.Slot, out var cur) && ReferenceEquals(cur, session))
                _bySlot.Remove(session.Slot);
        }
        AgentDisconnected?.Invoke(session);
        _log($"에이전트 해제: 슬롯 {session.Slot} · {session.MachineName}");
        // Disposal comes after the event handlers, so they can still read the session.
        session.Dispose();
    }
}
