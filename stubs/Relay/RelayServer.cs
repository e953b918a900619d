/*
 * 릴레이 서버 대역(stand-in) — 개발과 시험용. 127.0.0.1 에서만 듣고, RelayProtocol 머리말의 서버 쪽을 한다:
 * 방+자리의 관제 링크(같은 자리에 새 링크가 오면 이전 링크는 "evicted" 후 끊김), 자리를 기다리는 PC 마다
 * 관제 링크에 "waiting"(Ticket), Ticket 으로 온 accept 연결과 그 PC 를 짝짓기, 지원 번호로 host/viewer 짝짓기,
 * 짝지은 뒤에는 어느 한쪽이 끊길 때까지 바이트를 그대로 잇는다. 실행: dotnet run --project stubs/Relay -- [포트]
 */
using System.Net;
using System.Net.Sockets;
using QuaviTec.Core.Net;

namespace QuaviTec.Relay;

public sealed class RelayServer(int port) : IDisposable
{
    private sealed class Link(TcpClient tcp)
    {
        public readonly TcpClient Tcp = tcp;
        private readonly SemaphoreSlim _gate = new(1, 1);

        public async Task SendAsync(RelayMessage msg)
        {
            await _gate.WaitAsync();
            try { await RelayProtocol.WriteAsync(Tcp.GetStream(), msg); }
            catch { /* 끊긴 링크 */ }
            finally { _gate.Release(); }
        }
    }

    private sealed record Waiter(string Room, string Ticket, TcpClient Tcp) { public string Seat = ""; }

    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _lock = new();
    private readonly Dictionary<(string, string), Link> _managers = new();
    private readonly List<Waiter> _waiting = new();
    private readonly Dictionary<string, (string Role, TcpClient Tcp)> _support = new();
    private readonly HashSet<TcpClient> _open = new();

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        lock (_lock) foreach (var t in _open) t.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            lock (_lock) _open.Add(tcp);
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(tcp); }
                catch (Exception ex) { await FailAsync(tcp, ex.Message); }
            });
        }
    }

    private async Task HandleAsync(TcpClient tcp)
    {
        var stream = tcp.GetStream();
        var msg = await RelayProtocol.ReadAsync(stream, _cts.Token);
        if (msg is null) { Close(tcp); return; }
        switch (msg.Type)
        {
            case RelayProtocol.Manager when Has(msg.Room, msg.Seat):
                await ManagerAsync(tcp, msg.Room!, msg.Seat!);
                break;
            case RelayProtocol.Agent when Has(msg.Room, msg.Seat):
                Link? link;
                var w = new Waiter(msg.Room!, Guid.NewGuid().ToString("N"), tcp) { Seat = msg.Seat! };
                lock (_lock)
                {
                    if (w.Seat == "0")
                        w.Seat = _managers.Keys.Where(k => k.Item1 == w.Room).Select(k => k.Item2)
                            .OrderBy(s => int.TryParse(s, out var n) ? n : int.MaxValue).FirstOrDefault() ?? "0";
                    _waiting.Add(w);
                    link = _managers.GetValueOrDefault((w.Room, w.Seat));
                }
                if (link is not null) await link.SendAsync(Waiting(w));
                break;
            case RelayProtocol.Accept when Has(msg.Room, msg.Ticket):
                Waiter? agent;
                lock (_lock)
                {
                    agent = _waiting.FirstOrDefault(x => x.Ticket == msg.Ticket && x.Room == msg.Room);
                    if (agent is not null) _waiting.Remove(agent);
                }
                if (agent is null) throw new InvalidOperationException("알 수 없는 티켓");
                await PairAsync(tcp, agent.Tcp);
                break;
            case RelayProtocol.SupportHost or RelayProtocol.SupportViewer when Has(msg.Code):
                (string Role, TcpClient Tcp) other;
                lock (_lock)
                    if (!_support.Remove(msg.Code!, out other) || other.Role == msg.Type) _support[msg.Code!] = (msg.Type, tcp);
                if (other.Tcp is null) return;
                // 같은 쪽이 같은 번호로 다시 오면 새 연결이 이전 연결을 대신한다.
                if (other.Role == msg.Type) await FailAsync(other.Tcp, "같은 번호로 다시 접속해 대체되었습니다.");
                else await PairAsync(tcp, other.Tcp);
                break;
            default:
                throw new InvalidOperationException("잘못된 요청");
        }
    }

    private async Task ManagerAsync(TcpClient tcp, string room, string seat)
    {
        var link = new Link(tcp);
        bool takeOver;
        lock (_lock) takeOver = _managers.ContainsKey((room, seat));
        await link.SendAsync(new RelayMessage { Type = RelayProtocol.Registered, TakeOver = takeOver });
        Link? old;
        List<Waiter> mine;
        lock (_lock)
        {
            _managers.Remove((room, seat), out old);
            _managers[(room, seat)] = link;
            mine = _waiting.Where(w => w.Room == room && (w.Seat == seat || w.Seat == "0")).ToList();
            foreach (var w in mine) w.Seat = seat;
        }
        if (old is not null)
        {
            await old.SendAsync(new RelayMessage { Type = RelayProtocol.Evicted });
            Close(old.Tcp);
        }
        foreach (var w in mine) await link.SendAsync(Waiting(w));
        try
        {
            var buf = new byte[256];
            while (await tcp.GetStream().ReadAsync(buf, _cts.Token) > 0) { }
        }
        catch { /* 끊김 */ }
        lock (_lock)
            if (_managers.GetValueOrDefault((room, seat)) == link) _managers.Remove((room, seat));
        Close(tcp);
    }

    private async Task PairAsync(TcpClient a, TcpClient b)
    {
        var paired = new RelayMessage { Type = RelayProtocol.Paired };
        try
        {
            await RelayProtocol.WriteAsync(a.GetStream(), paired);
            await RelayProtocol.WriteAsync(b.GetStream(), paired);
            await Task.WhenAny(a.GetStream().CopyToAsync(b.GetStream(), _cts.Token),
                               b.GetStream().CopyToAsync(a.GetStream(), _cts.Token));
        }
        catch { /* 어느 한쪽이 끊김 */ }
        Close(a);
        Close(b);
    }

    private async Task FailAsync(TcpClient tcp, string error)
    {
        try { await RelayProtocol.WriteAsync(tcp.GetStream(), new RelayMessage { Type = RelayProtocol.Error, Error = error }); }
        catch { }
        Close(tcp);
    }

    private void Close(TcpClient tcp)
    {
        lock (_lock) _open.Remove(tcp);
        tcp.Dispose();
    }

    private static RelayMessage Waiting(Waiter w) => new() { Type = RelayProtocol.Waiting, Ticket = w.Ticket };

    private static bool Has(params string?[] fields) => fields.All(f => !string.IsNullOrEmpty(f));
}
