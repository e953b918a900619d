using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using QuaviTec.Core.Protocol;
using QuaviTec.Core.Security;
using QuaviTec.Core.Update;
using QuaviTec.Server;
using QuaviTec.Server.Agent;
using QuaviTec.Server.Net;

using static QuaviTec.Tests.TestAgent;

namespace QuaviTec.Tests;

/// <summary>클라이언트 역할: 루프백의 진짜 AgentListener 에 붙어 AgentSession 의 요청에 답한다.</summary>
public class AgentTests : IDisposable
{
    private readonly string _tmp = Directory.CreateTempSubdirectory("qv-agent-").FullName;
    private readonly string _key = PairingCrypto.GenerateKey();
    private readonly int _port = FreePort();
    private readonly AgentListener _listener;
    private readonly List<AgentService> _agents = [];

    public AgentTests()
    {
        _listener = new AgentListener(new ServerConfig { PairingKey = _key, ControlPort = _port }, _ => { });
        _listener.Start();
    }

    public void Dispose()
    {
        _agents.ForEach(a => a.Stop());
        _listener.StopAsync().Wait();
        Directory.Delete(_tmp, true);
    }

    /// <summary>host 가 비면 자동 탐색(127.0.0.1 로 질의).</summary>
    private AgentService StartAgent(string host, string name = "")
    {
        var cfg = new AgentConfig
        {
            AgentId = Guid.NewGuid().ToString("N"), PairingKey = _key, ConfigName = name,
            ServerHost = host, ControlPort = _port, DiscoveryAddress = "127.0.0.1",
        };
        var agent = new AgentService(cfg, _ => { });
        _agents.Add(agent);
        agent.Start();
        return agent;
    }

    private static async Task Until(Func<bool> ok)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!ok())
        {
            Assert.True(DateTime.UtcNow < end, "시간 안에 일어나지 않았습니다.");
            await Task.Delay(50);
        }
    }

    private async Task<AgentSession> ConnectAsync(string name = "")
    {
        StartAgent("127.0.0.1", name);
        await Until(() => _listener.Sessions.Count == 1);
        return _listener.Sessions.Single();
    }

    [Fact]
    public async Task ReportsStats_AndTakesItsSlotBackAfterADrop()
    {
        var first = StartAgent(""); // 자동 탐색으로 1번 자리를 차지한다
        await Until(() => _listener.Sessions.Count == 1);
        StartAgent("127.0.0.1", "교실-2");
        await Until(() => _listener.Sessions.Count == 2);
        var s = _listener.Sessions.Single(x => x.Slot == 2);
        await Until(() => s.LatestStats is not null);
        Assert.Equal("교실-2", s.LatestStats!.ConfigName);
        Assert.Equal(AppVersion.Current, s.LatestStats.AppVersion);
        Assert.False(s.LatestStats.CanH264);
        Assert.True(s.LatestStats.UptimeSeconds > 0 && s.LatestStats.DiskFreeBytes > 0);

        first.Stop();
        await Until(() => _listener.Sessions.Count == 1);
        s.Dispose(); // 콘솔 쪽에서 끊는다 — 1번이 비었어도 받았던 2번을 다시 청해야 한다
        await Until(() => _listener.Sessions.Any(x => x != s));
        var again = _listener.Sessions.Single();
        Assert.Equal((s.AgentId, 2), (again.AgentId, again.Slot));
    }

    [Fact]
    public async Task AnswersFileRequests()
    {
        var s = await ConnectAsync();
        var remote = Directory.CreateDirectory(Path.Combine(_tmp, "remote")).FullName;
        var data = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(remote, "a.bin"), data);

        var list = await s.ListFilesAsync(remote);
        var e = Assert.Single(list.Entries);
        Assert.Equal((true, "a.bin", false, 300_000L), (list.Ok, e.Name, e.IsDir, e.Size));
        var roots = await s.ListFilesAsync("");
        Assert.True(roots.Ok && roots.Entries.Count > 0 && roots.Entries.All(x => x.IsDir));
        var missing = await s.ListFilesAsync(Path.Combine(remote, "없음"));
        Assert.False(missing.Ok);
        Assert.NotNull(missing.Error);

        var sub = Path.Combine(remote, "sub");
        Assert.True((await s.FileOpAsync("newfolder", sub)).Ok);
        Assert.True((await s.FileOpAsync("rename", Path.Combine(remote, "a.bin"), "b.bin")).Ok);
        Assert.True(Directory.Exists(sub) && File.Exists(Path.Combine(remote, "b.bin")));
        Assert.True((await s.FileOpAsync("delete", sub)).Ok);
        Assert.False(Directory.Exists(sub));
        var bad = await s.FileOpAsync("delete", sub);
        Assert.False(bad.Ok);
        Assert.NotNull(bad.Error);

        var local = Path.Combine(_tmp, "local.bin");
        await s.DownloadFileAsync(Path.Combine(remote, "b.bin"), local);
        Assert.Equal(data, File.ReadAllBytes(local));
        await Assert.ThrowsAsync<IOException>(() => s.DownloadFileAsync(Path.Combine(remote, "없음.bin"), local + "2"));

        var target = Path.Combine(remote, "in", "local.bin");
        await s.SendFileAsync(local, Path.Combine(remote, "in"), null);
        await Until(() => File.Exists(target) && new FileInfo(target).Length == data.Length);
        Assert.Equal(data, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task UpdateOffers_AndInstall()
    {
        AgentConnection.AppDir = Path.Combine(_tmp, "app"); // 테스트 실행 파일은 건드리지 않는다
        var pkg = Directory.CreateDirectory(Path.Combine(_tmp, "pkg", "lib")).Parent!.FullName;
        File.WriteAllText(Path.Combine(pkg, "QuaviTec.exe"), "new");
        File.WriteAllText(Path.Combine(pkg, "lib", "x.dll"), "x");
        var zip = Path.Combine(_tmp, "u.zip");
        UpdatePackage.Create(pkg, zip, "99.0.0");

        var s = await ConnectAsync();
        var states = new ConcurrentQueue<UpdateStatusMessage>();
        s.UpdateStatusReceived += states.Enqueue;
        await s.PushUpdateAsync(zip, "99.0.0", new string('0', 64), force: false);
        await Until(() => states.Any(x => x.State == "error"));
        Assert.Contains(states, x => x.State == "receiving" && x.ReceivedBytes == new FileInfo(zip).Length);
        Assert.Contains(states, x => x.State == "verifying");
        Assert.DoesNotContain(states, x => x.State == "applying");
        Assert.False(Directory.Exists(AgentConnection.AppDir));

        states.Clear();
        await s.PushUpdateAsync(zip, "0.0.1", UpdatePackage.Sha256(zip), force: false);
        await Until(() => states.Any(x => x.State == "skipped"));

        var app = Directory.CreateDirectory(Path.Combine(_tmp, "installed")).FullName;
        File.WriteAllText(Path.Combine(app, "QuaviTec.exe"), "old");
        UpdateApplier.Install(zip, app);
        Assert.Equal(("new", "old", "x"), (File.ReadAllText(Path.Combine(app, "QuaviTec.exe")),
            File.ReadAllText(Path.Combine(app, "QuaviTec.exe.old")), File.ReadAllText(Path.Combine(app, "lib", "x.dll"))));
        Assert.False(File.Exists(Path.Combine(app, UpdatePackage.ManifestEntry)));
    }
}
