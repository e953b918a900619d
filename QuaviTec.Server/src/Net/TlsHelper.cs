using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QuaviTec.Core;

namespace QuaviTec.Server.Net;

/// <summary>
/// 제어 채널 TLS — 서버는 한 번 만들어 데이터 폴더에 .pfx 로 둔 자체 서명 인증서를 쓴다.
/// 클라이언트는 인증서 체인을 확인하지 않는다: 페어링 키 HMAC 핸드셰이크가 양쪽을 인증한다.
/// </summary>
public static class TlsHelper
{
    private static readonly Lock Gate = new();
    private static X509Certificate2? _cert;

    public static async Task<SslStream> WrapServerAsync(Stream inner, CancellationToken ct)
    {
        var ssl = new SslStream(inner, false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificate }, ct);
            return ssl;
        }
        catch { await ssl.DisposeAsync(); throw; }
    }

    public static async Task<SslStream> WrapClientAsync(Stream inner, CancellationToken ct)
    {
        var ssl = new SslStream(inner, false);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "quavitec",
                RemoteCertificateValidationCallback = (_, _, _, _) => true,
            }, ct);
            return ssl;
        }
        catch { await ssl.DisposeAsync(); throw; }
    }

    private static X509Certificate2 Certificate
    {
        get
        {
            lock (Gate)
            {
                if (_cert is not null) return _cert;
                var path = QuaviTecPaths.DataFile("quavitec-tls.pfx");
                if (!File.Exists(path))
                {
                    using var rsa = RSA.Create(2048);
                    var req = new CertificateRequest("CN=QuaviTec", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
                    File.WriteAllBytes(path, made.Export(X509ContentType.Pfx));
                }
                return _cert = X509CertificateLoader.LoadPkcs12FromFile(path, null);
            }
        }
    }
}
