using System.Net;
using System.Net.Sockets;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;
using QuaviTec.Core.Security;

namespace QuaviTec.Tests;

public class HandshakeTests
{
    private static readonly string Key = PairingCrypto.GenerateKey();

    private static HelloMessage Hello() => new()
    {
        AgentId = "agent-1", MachineName = "PC-1", AgentNonce = PairingCrypto.GenerateNonce(), RequestedSlot = 7,
    };

    /// <summary>루프백 TCP 한 쌍 — (에이전트 쪽, 서버 쪽).</summary>
    private static async Task<(FrameStream agent, FrameStream server)> PairAsync()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        var s = await l.AcceptTcpClientAsync();
        l.Stop();
        return (new FrameStream(c.GetStream()), new FrameStream(s.GetStream()));
    }

    [Theory]
    [InlineData(7, true)]
    [InlineData(0, false)] // 계약 대수 초과
    public async Task RightKeyGetsTheAssignedSlotOrTheEntitlementReason(int slot, bool ok)
    {
        var (a, s) = await PairAsync();
        using (a) using (s)
        {
            HelloMessage? seen = null;
            var server = QuaviTecConnection.RunServerHandshakeAsync(s, Key, h => { seen = h; return slot; });
            var result = await QuaviTecConnection.RunAgentHandshakeAsync(a, Key, Hello());
            var sr = await server;
            Assert.Equal(ok, result.Ok);
            Assert.Equal(ok, sr.Ok);
            Assert.Equal(slot, result.AssignedSlot);
            Assert.Equal(slot, sr.Slot);
            Assert.Equal(7, seen!.RequestedSlot);
            Assert.Equal("agent-1", sr.Hello.AgentId);
            if (ok) Assert.Null(result.Reason);
            else Assert.Contains("계약 대수", result.Reason);
        }
    }

    [Fact]
    public async Task AgentRefusesAServerWithAnotherKey()
    {
        var (a, s) = await PairAsync();
        var server = QuaviTecConnection.RunServerHandshakeAsync(s, PairingCrypto.GenerateKey(), _ => 1);
        await Assert.ThrowsAsync<InvalidOperationException>(() => QuaviTecConnection.RunAgentHandshakeAsync(a, Key, Hello()));
        a.Dispose();
        await Assert.ThrowsAnyAsync<IOException>(() => server); // 응답 없이 끊겼다
        s.Dispose();
    }

    [Fact]
    public async Task ServerRefusesAnAgentWithAnotherKey()
    {
        var (a, s) = await PairAsync();
        using (a) using (s)
        {
            var called = false;
            var server = QuaviTecConnection.RunServerHandshakeAsync(s, Key, _ => { called = true; return 1; });
            var hello = Hello();
            await a.WritePreambleAsync();
            await a.ReadPreambleAsync();
            await QuaviTecConnection.SendAsync(a, hello);
            var ch = await QuaviTecConnection.ReceiveAsync<ChallengeMessage>(a);
            var mac = PairingCrypto.ComputeMac(PairingCrypto.GenerateKey(), "agent", hello.AgentNonce, ch.ServerNonce);
            await QuaviTecConnection.SendAsync(a, new AuthResponseMessage { AgentMac = mac });
            var result = await QuaviTecConnection.ReceiveAsync<AuthResultMessage>(a);
            var sr = await server;
            Assert.False(result.Ok);
            Assert.Equal("페어링 키 불일치", result.Reason);
            Assert.False(sr.Ok);
            Assert.Equal(0, sr.Slot);
            Assert.False(called);
        }
    }

    [Fact]
    public void VerifyMacAcceptsOnlyTheSameMac()
    {
        var agentNonce = PairingCrypto.GenerateNonce();
        var serverNonce = PairingCrypto.GenerateNonce();
        var mac = PairingCrypto.ComputeMac(Key, "agent", agentNonce, serverNonce);
        Assert.True(PairingCrypto.VerifyMac(PairingCrypto.ComputeMac(Key, "agent", agentNonce, serverNonce), mac));
        Assert.False(PairingCrypto.VerifyMac(PairingCrypto.ComputeMac(Key, "server", agentNonce, serverNonce), mac));
        Assert.False(PairingCrypto.VerifyMac(mac, "not base64!"));
        Assert.False(PairingCrypto.VerifyMac(mac, mac[..8]));
        // Base64 가 아닌 문장 키도 양쪽이 같으면 맞는다
        Assert.Equal(PairingCrypto.ComputeMac("우리 교실", "agent", agentNonce, serverNonce),
            PairingCrypto.ComputeMac("우리 교실", "agent", agentNonce, serverNonce));
    }
}
