using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using QuaviTec.Core.Licensing;
using QuaviTec.Core.Update;
using QuaviTec.Stubs;

using static QuaviTec.Tests.TestAgent;

namespace QuaviTec.Tests;

public class PassClientTests : IDisposable
{
    private const string BadToken = "로그인 토큰이 올바르지 않습니다.";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _dir = Directory.CreateTempSubdirectory("qt-pass-").FullName;
    private PassServerStub? _stub;

    public void Dispose()
    {
        _stub?.Dispose();
        Directory.Delete(_dir, true);
    }

    private PassClient StartStub(string? package = null)
    {
        var port = FreePort();
        _stub = PassServerStub.Start(port, package);
        return new PassClient($"http://127.0.0.1:{port}/", Http);
    }

    [Fact]
    public async Task SignInIsRefusedWithTheServersMessage()
    {
        var pass = StartStub();
        Assert.True(await pass.HealthAsync());
        var r = await pass.LoginAsync("admin", "admin", "mgr-1");
        Assert.False(r.Ok);
        Assert.Equal((401, "LOGIN_REFUSED"), (r.Status, r.Code));
        Assert.Equal("이 서버는 패스 서버의 대역이라 로그인을 받지 않습니다.", r.DisplayMessage);
        Assert.Null(r.AccessToken);
    }

    [Fact]
    public async Task PairingAndUploadWithoutAValidTokenAreRefused()
    {
        var pass = StartStub();
        var p = await pass.GetPairingAsync("made-up");
        Assert.False(p.Ok);
        Assert.False(p.NotSupported);
        Assert.Equal((401, "UNAUTHORIZED", BadToken), (p.Status, p.Code, p.Message));
        var zip = UpdatePackageTests.MakePackage(_dir, "1.9.0");
        Assert.Equal((false, BadToken), await pass.UploadUpdateAsync("made-up", zip, "1.9.0", UpdatePackage.Sha256(zip)));
    }

    [Fact]
    public async Task UnreachableServerIsStatusZeroOrAQuietFailure()
    {
        var pass = new PassClient($"http://127.0.0.1:{FreePort()}", Http);
        var r = await pass.LoginAsync("a", "b", "c");
        Assert.Equal((0, "NETWORK"), (r.Status, r.Code));
        Assert.StartsWith("서버에 연결하지 못했습니다", r.DisplayMessage);
        Assert.Equal(0, (await pass.GetPairingAsync("t")).Status);
        Assert.False(await pass.HealthAsync());
        Assert.Null(await pass.GetUpdateInfoAsync());
    }

    [Fact]
    public async Task WithoutAPackageThereIsNoUpdate()
    {
        var pass = StartStub();
        Assert.Null(await pass.GetUpdateInfoAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => pass.DownloadUpdateAsync(Path.Combine(_dir, "dl.zip")));
    }

    [Fact]
    public async Task ServedPackageInfoAndDownloadMatchTheFile()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "publish")); // 여러 조각으로 받히게 큰 파일을 넣는다
        File.WriteAllBytes(Path.Combine(_dir, "publish", "big.bin"), RandomNumberGenerator.GetBytes(600_000));
        var zip = UpdatePackageTests.MakePackage(_dir, "1.9.0");
        var pass = StartStub(zip);
        var info = await pass.GetUpdateInfoAsync();
        Assert.Equal(new UpdateInfo("1.9.0", UpdatePackage.Sha256(zip), new FileInfo(zip).Length), info);
        var dest = Path.Combine(_dir, "dl.zip");
        var progress = new Recorder();
        await pass.DownloadUpdateAsync(dest, progress);
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(dest));
        Assert.Equal(info!.Size, progress.Seen[^1]);
    }

    [Fact]
    public async Task SuccessBodiesAreParsed() // 대역은 로그인을 받지 않으니 성공 본문은 정해 둔 답으로
    {
        var login = await Canned(HttpStatusCode.OK, """
            {"access_token":"at","refresh_token":"rt","account":{"username":"kim","plan":"p","tier":"t",
             "tier_label":"T","entitlement":30,"expires_at":"2027-01-01","manager_sessions":2}}
            """).LoginAsync("kim", "pw", "d");
        Assert.True(login.Ok);
        Assert.Equal(("at", "rt", 30, 2), (login.AccessToken, login.RefreshToken, login.Account!.Entitlement, login.Account.ManagerSessions));
        var pairing = await Canned(HttpStatusCode.OK,
            """{"account_id":1,"username":"kim","pairing_key":"k","entitlement":30,"created":true}""").GetPairingAsync("at");
        Assert.True(pairing.Ok);
        Assert.Equal(("kim", "k"), (pairing.Info!.Username, pairing.Info.PairingKey));
    }

    [Fact]
    public async Task OldServerWithoutTheRoutesIsNotSupported()
    {
        var old = Canned(HttpStatusCode.NotFound, "Not Found");
        var p = await old.GetPairingAsync("at");
        Assert.True(p.NotSupported);
        Assert.False(p.Ok);
        var zip = UpdatePackageTests.MakePackage(_dir, "1.9.0");
        Assert.Equal((false, "서버에 업데이트 기능이 아직 배포되지 않았습니다."), await old.UploadUpdateAsync("at", zip, "1.9.0", "00"));
    }

    private static PassClient Canned(HttpStatusCode status, string body) =>
        new("http://127.0.0.1:1", new HttpClient(new CannedHandler(status, body)));

    private sealed class CannedHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    private sealed class Recorder : IProgress<long>
    {
        public List<long> Seen { get; } = [];
        public void Report(long value) => Seen.Add(value);
    }
}
