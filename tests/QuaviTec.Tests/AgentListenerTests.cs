using System.Net;
using System.Net.Sockets;
using QuaviTec.Core.Net;
using QuaviTec.Core.Security;
using QuaviTec.Server.Net;
using static QuaviTec.Tests.TestAgent;

namespace QuaviTec.Tests;

public class AgentListenerTests
{
    [Fact]
    public async Task AgentGetsSlotOnceAndFreesItOnDisconnect()
    {
        var cfg = Config();
        var listener = new AgentListener(cfg, _ => { });
        var connected = Signal<AgentSession>();
        var gone = Signal<AgentSession>();
        listener.AgentConnected += s => connected.TrySetResult(s);
        listener.AgentDisconnected += s => gone.TrySetResult(s);
        listener.Start();
        try
        {
            using var tcp = await DialAsync(cfg.ControlPort);
            var (result, fs) = await HandshakeAsync(tcp, cfg.PairingKey, "a1", 3);
            Assert.True(result.Ok);
            Assert.Equal(3, result.AssignedSlot);
            var session = await connected.Task.WaitAsync(Wait);
            Assert.Equal((3, "a1"), (session.Slot, session.AgentId));

            // 같은 AgentId 가 떠 있는 동안의 두 번째 접속은 거절
            using var twin = await DialAsync(cfg.ControlPort);
            Assert.False((await HandshakeAsync(twin, cfg.PairingKey, "a1")).Result.Ok);

            fs.Dispose();
            Assert.Same(session, await gone.Task.WaitAsync(Wait));
            Assert.Empty(listener.Sessions);
        }
        finally { await listener.StopAsync(); }
    }

    [Fact]
    public async Task WrongKeyAndSlotOverEntitlementAreRefused()
    {
        var cfg = Config();
        cfg.Entitlement = 2;
        var listener = new AgentListener(cfg, _ => { });
        var connected = 0;
        listener.AgentConnected += _ => connected++;
        listener.Start();
        try
        {
            using (var tcp = await DialAsync(cfg.ControlPort))
                await Assert.ThrowsAsync<InvalidOperationException>(() => HandshakeAsync(tcp, PairingCrypto.GenerateKey(), "w1"));
            using (var tcp = await DialAsync(cfg.ControlPort))
            {
                var (result, _) = await HandshakeAsync(tcp, cfg.PairingKey, "o1", 3);
                Assert.False(result.Ok);
                Assert.Equal(0, result.AssignedSlot);
            }
            Assert.Equal(0, connected);
            Assert.Empty(listener.Sessions);
        }
        finally { await listener.StopAsync(); }
    }

    [Fact]
    public async Task DiscoveryResponderAnswersLoopbackProbe()
    {
        var cfg = Config();
        var responder = new DiscoveryResponder(cfg, _ => { });
        responder.Start();
        try
        {
            // 다른 실행의 응답기가 같은 UDP 포트를 함께 열고 있으면 질의가 그쪽으로 갈 수 있다 — 새 소켓으로 다시 묻는다.
            for (var attempt = 1; ; attempt++)
            {
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                var nonce = LanDiscovery.NewNonce();
                var probe = LanDiscovery.BuildProbe(cfg.PairingKey, nonce);
                await udp.SendAsync(probe, probe.Length, new IPEndPoint(IPAddress.Loopback, 48612));
                try
                {
                    var reply = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(2));
                    Assert.True(LanDiscovery.TryReadReply(reply.Buffer, cfg.PairingKey, nonce, out var port));
                    Assert.Equal(cfg.ControlPort, port);
                    return;
                }
                catch (TimeoutException) when (attempt < 4) { }
            }
        }
        finally { responder.Stop(); }
    }
}
