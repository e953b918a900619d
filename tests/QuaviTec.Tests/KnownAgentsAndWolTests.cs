using System.Net;
using System.Net.Sockets;
using QuaviTec.Core;
using QuaviTec.Server;
using QuaviTec.Server.Net;
using static QuaviTec.Tests.TestAgent;

namespace QuaviTec.Tests;

public class KnownAgentsAndWolTests
{
    [Fact]
    public void KnownAgentsStoreKeepsLatestEntryPerAgentUnderConcurrentReports()
    {
        var path = QuaviTecPaths.DataFile("quavitec-known-agents.json");
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        var ids = Enumerable.Range(0, 8).Select(_ => Guid.NewGuid().ToString("N")).ToArray();
        try
        {
            Parallel.For(0, ids.Length, i =>
            {
                KnownAgentsStore.Update(ids[i], 1, "old", "AA-BB-CC-DD-EE-FF", "127.0.0.1:1");
                KnownAgentsStore.Update(ids[i], i + 1, "new", null, "127.0.0.1:2");
            });
            var all = KnownAgentsStore.All();
            for (var i = 0; i < ids.Length; i++)
            {
                var e = Assert.Single(all, a => a.AgentId == ids[i]);
                Assert.Equal((i + 1, "new", ""), (e.Slot, e.Name, e.Mac));
                Assert.NotEqual("", e.LastSeen);
            }
        }
        finally
        {
            if (before is null) File.Delete(path);
            else File.WriteAllText(path, before);
        }
    }

    [Fact]
    public async Task WolSenderSendsMagicPacketToConfiguredAddressAndRejectsBadMac()
    {
        using var rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // 보낼 곳은 저장된 설정에서 읽는다 — 반드시 루프백, 끝나면 되돌린다.
        var cfg = ServerConfig.Load();
        var (address, port) = (cfg.WolAddress, cfg.WolPort);
        cfg.WolAddress = "127.0.0.1";
        cfg.WolPort = ((IPEndPoint)rx.Client.LocalEndPoint!).Port;
        cfg.Save();
        try
        {
            Assert.Throws<FormatException>(() => WolSender.Wake("01:23:45:67:89"));
            WolSender.Wake("01:23:45:67:89:ab");
            var got = (await rx.ReceiveAsync().WaitAsync(Wait)).Buffer;
            byte[] mac = [0x01, 0x23, 0x45, 0x67, 0x89, 0xAB];
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(m => m)), got);
        }
        finally
        {
            (cfg.WolAddress, cfg.WolPort) = (address, port);
            cfg.Save();
        }
    }
}
