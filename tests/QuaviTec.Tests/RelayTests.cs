using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;
using QuaviTec.Relay;
using QuaviTec.Server;
using QuaviTec.Server.Agent;
using QuaviTec.Server.Net;
using static QuaviTec.Tests.TestAgent;

namespace QuaviTec.Tests;

public class RelayTests
{
    private static RelayServer StartRelay(out int port)
    {
        var relay = new RelayServer(port = FreePort());
        relay.Start();
        return relay;
    }

    [Fact]
    public async Task AgentWaitingOnSeatZeroReachesListenerThroughRelay()
    {
        using var relay = StartRelay(out var relayPort);
        var cfg = Config(relayPort);
        var listener = new AgentListener(cfg, _ => { });
        var connected = Signal<AgentSession>();
        listener.AgentConnected += s => connected.TrySetResult(s);
        // PC(클라이언트 역할)가 먼저 릴레이에서 기다리고 콘솔이 나중에 자리에 등록한다.
        var agent = new AgentService(new AgentConfig
        {
            AgentId = "r1", PairingKey = cfg.PairingKey,
            Managers = [new ManagerEndpoint { UseRelay = true, RelayHost = "127.0.0.1", RelayPort = relayPort, ManagerId = "0" }],
        }, _ => { });
        agent.Start();
        await Task.Delay(200);
        listener.Start();
        try
        {
            Assert.Equal("r1", (await connected.Task.WaitAsync(Wait)).AgentId);
        }
        finally
        {
            agent.Stop();
            await listener.StopAsync();
        }
    }

    [Fact]
    public async Task SecondConsoleOnSameSeatEvictsFirst()
    {
        using var relay = StartRelay(out var relayPort);
        var a = Config(relayPort);
        var b = Config(relayPort);
        b.PairingKey = a.PairingKey;
        var first = new AgentListener(a, _ => { });
        var second = new AgentListener(b, _ => { });
        var evicted = Signal<bool>();
        var tookOver = Signal<bool>();
        var firstTookOver = false;
        var onFirst = Signal<AgentSession>();
        var onSecond = Signal<AgentSession>();
        first.SeatEvicted += () => evicted.TrySetResult(true);
        first.SeatTakenOver += () => firstTookOver = true;
        first.AgentConnected += s => onFirst.TrySetResult(s);
        second.SeatTakenOver += () => tookOver.TrySetResult(true);
        second.AgentConnected += s => onSecond.TrySetResult(s);
        // 릴레이로 붙은 PC 는 밀려난 콘솔에서 끊기고, 다시 붙어 자리를 가진 콘솔로 간다.
        var agent = new AgentService(new AgentConfig
        {
            AgentId = "r1", PairingKey = a.PairingKey,
            Managers = [new ManagerEndpoint { UseRelay = true, RelayHost = "127.0.0.1", RelayPort = relayPort, ManagerId = a.ManagerNo.ToString() }],
        }, _ => { });
        first.Start();
        agent.Start();
        try
        {
            await onFirst.Task.WaitAsync(Wait);
            second.Start();
            await Task.WhenAll(evicted.Task, tookOver.Task).WaitAsync(Wait);
            Assert.False(firstTookOver);
            Assert.Equal("r1", (await onSecond.Task.WaitAsync(Wait)).AgentId);
            Assert.Empty(first.Sessions);
        }
        finally
        {
            agent.Stop();
            await first.StopAsync();
            await second.StopAsync();
        }
    }

    [Fact]
    public async Task SupportLinkMeetsHostShowingSameCode()
    {
        using var relay = StartRelay(out var relayPort);
        const string code = "123456789";
        // SupportLink 는 저장된 설정에서 릴레이 주소를 읽는다 — 데이터 폴더는 함께 쓰므로 끝나면 되돌린다.
        var saved = ServerConfig.Load();
        var (host, port) = (saved.RelayHost, saved.RelayPort);
        saved.RelayHost = "127.0.0.1";
        saved.RelayPort = relayPort;
        saved.Save();
        var link = new SupportLink(code, _ => { });
        var connected = Signal<(AgentSession, SystemStatsMessage?)>();
        link.Connected += s => connected.TrySetResult((s, s.LatestStats));
        try
        {
            link.Start();
            using var tcp = await RelayDial.OpenAsync("127.0.0.1", relayPort,
                new RelayMessage { Type = RelayProtocol.SupportHost, Code = code }, default).WaitAsync(Wait);
            var (result, fs) = await HandshakeAsync(tcp, code, "h1");
            Assert.True(result.Ok);
            await fs.WriteFrameAsync(FrameType.Control, new SystemStatsMessage { MonitorCount = 2 }.ToUtf8(), default);
            var (session, stats) = await connected.Task.WaitAsync(Wait);
            Assert.Equal("h1", session.AgentId);
            Assert.Equal(2, stats?.MonitorCount);
            fs.Dispose();
        }
        finally
        {
            link.Dispose();
            (saved.RelayHost, saved.RelayPort) = (host, port);
            saved.Save();
        }
    }
}
