/*
 * 패스 서버(라이선스·로그인 서버)의 대역 — 로컬 실행과 테스트용. 127.0.0.1 에서만 듣는다.
 * PassClient 가 부르는 경로에 같은 모양으로 답한다:
 *  - POST /api/v1/auth/login : 언제나 거절(401, detail{code,message}). 라이선스 서버의 대역이므로
 *    어떤 아이디·비밀번호도 받지 않는다 — 그래서 토큰이 필요한 페어링·업로드도 언제나 거절(401).
 *  - GET /api/health : ok.
 *  - GET /api/v1/update/latest · /api/v1/update/download : 명령줄에 준 업데이트 패키지
 *    (UpdatePackage.Create 로 만든 zip)의 정보(버전은 매니페스트, sha256 은 UpdatePackage.Sha256)와 파일.
 *    패키지를 주지 않았으면 404.
 * 실행: dotnet run --project stubs/PassServer -- [포트(기본 48630)] [패키지.zip]
 */
using System.Net;
using System.Text;
using System.Text.Json;
using QuaviTec.Core.Update;

namespace QuaviTec.Stubs;

public sealed class PassServerStub : IDisposable
{
    public const int DefaultPort = 48630;
    private readonly HttpListener _listener = new();
    private readonly string? _package;
    private readonly string? _info;

    private PassServerStub(int port, string? package)
    {
        if (package is not null)
        {
            var manifest = UpdatePackage.ReadManifest(package)
                           ?? throw new InvalidDataException("업데이트 패키지가 아닙니다: " + package);
            _info = JsonSerializer.Serialize(new
            {
                version = manifest.Version,
                sha256 = UpdatePackage.Sha256(package),
                size = new FileInfo(package).Length,
            });
            _package = package;
        }
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>127.0.0.1:<paramref name="port"/> 에서 듣기 시작한다. Dispose 로 멈춘다.</summary>
    public static PassServerStub Start(int port, string? package = null)
    {
        var s = new PassServerStub(port, package);
        s._listener.Start();
        _ = s.AcceptLoopAsync();
        return s;
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; } // 닫힘
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        var resp = ctx.Response;
        try
        {
            ctx.Request.InputStream.CopyTo(Stream.Null); // 올린 본문은 버린다(다 받아야 클라이언트가 답을 읽는다)
            switch (ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath)
            {
                case "GET /api/health":
                    Send(resp, 200, """{"status":"ok"}""");
                    break;
                case "POST /api/v1/auth/login":
                    Refuse(resp, "LOGIN_REFUSED", "이 서버는 패스 서버의 대역이라 로그인을 받지 않습니다.");
                    break;
                case "GET /api/v1/account/pairing":
                case "POST /api/v1/update/upload":
                    Refuse(resp, "UNAUTHORIZED", "로그인 토큰이 올바르지 않습니다.");
                    break;
                case "GET /api/v1/update/latest" when _info is not null:
                    Send(resp, 200, _info);
                    break;
                case "GET /api/v1/update/download" when _package is not null:
                    resp.ContentType = "application/zip";
                    using (var f = File.OpenRead(_package))
                    {
                        resp.ContentLength64 = f.Length;
                        f.CopyTo(resp.OutputStream);
                    }
                    break;
                default:
                    Send(resp, 404, """{"detail":"Not Found"}""");
                    break;
            }
            resp.Close();
        }
        catch { resp.Abort(); }
    }

    private static void Refuse(HttpListenerResponse resp, string code, string message) =>
        Send(resp, 401, JsonSerializer.Serialize(new { detail = new { code, message } }));

    private static void Send(HttpListenerResponse resp, int status, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        resp.StatusCode = status;
        resp.ContentType = "application/json; charset=utf-8";
        resp.ContentLength64 = body.Length;
        resp.OutputStream.Write(body);
    }

    public void Dispose() => _listener.Close();
}

public static class Program
{
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : PassServerStub.DefaultPort;
        using var server = PassServerStub.Start(port, args.Length > 1 ? args[1] : null);
        Console.WriteLine($"패스 서버 대역: http://127.0.0.1:{port}/ (로그인은 언제나 거절, Ctrl+C 로 끝)");
        await Task.Delay(Timeout.Infinite);
    }
}
