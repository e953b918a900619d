/*
 * Wraps the pass server's HTTP endpoints for sign-in, pairing lookup, health checks and update
 * packages, using one injected HttpClient and a base URL. Login and pairing return result records
 * carrying the HTTP status plus either the parsed payload or an error code and message taken from
 * the server's "detail" object by ParseError. Update info and health calls turn every failure into
 * null or false, upload returns an ok flag with a message, and only the download lets exceptions
 * reach the caller. Pairing and upload need an access token such as the one LoginAsync returns.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaviTec.Core.Licensing;

/// <summary>Pass API 호출 — 로그인·페어링·업데이트. UI 에 의존하지 않는다.</summary>
public sealed class PassClient
{
    /// <summary>
    /// Snake-case naming lets PascalCase properties bind to fields like access_token;
    /// case-insensitive matching accepts other casings when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private sealed record LoginResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("account")] PassAccount Account);

    private readonly HttpClient _http;
    private readonly string _base;

    public PassClient(string baseUrl, HttpClient http)
    {
        _http = http;
        _base = baseUrl.TrimEnd('/');
    }

    public async Task<LoginResult> LoginAsync(string username, string password, string deviceId, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(_base + "/api/v1/auth/login",
                new { username, password, device_id = deviceId }, Json, ct).ConfigureAwait(false);
            // The body is read as text before branching so the same string can feed either the
            // success deserializer or ParseError.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
            {
                var parsed = JsonSerializer.Deserialize<LoginResponse>(body, Json);
                // A success body that deserializes to null still yields a result with an Ok status
                // but null tokens and account.
                return new LoginResult(status, null, null, parsed?.AccessToken, parsed?.RefreshToken, parsed?.Account);
            }
            var (code, message) = ParseError(body);
            return new LoginResult(status, code, message, null, null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Status 0 marks that no HTTP response arrived, and the exception text is appended to
            // the message.
            return new LoginResult(0, "NETWORK", "서버에 연결하지 못했습니다: " + ex.Message, null, null, null);
        }
    }

    public async Task<PairingResult> GetPairingAsync(string accessToken, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _base + "/api/v1/account/pairing");
            // The token is set on this request only, so the shared HttpClient holds no account
            // state.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
            {
                var info = JsonSerializer.Deserialize<PairingInfo>(body, Json);
                return new PairingResult(status, null, null, info);
            }
            var (code, message) = ParseError(body);
            return new PairingResult(status, code, message, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new PairingResult(0, "NETWORK", "서버에 연결하지 못했습니다: " + ex.Message, null);
        }
    }

    /// <summary>최신 앱 릴리즈 정보. 실패하면 null — 호출부가 오류 상태로 뜨지 않게 조용히 흡수한다.</summary>
    public async Task<UpdateInfo?> GetUpdateInfoAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(_base + "/api/v1/update/latest", ct).ConfigureAwait(false);
            // A non-success status or any exception, including cancellation, returns null, so
            // callers see an unreachable server as no update.
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<UpdateInfo>(Json, ct).ConfigureAwait(false);
        }
        catch { return null; }
    }

    /// <summary>업데이트 zip 을 받는다. progress 는 받은 바이트 수.</summary>
    public async Task DownloadUpdateAsync(string destPath, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // ResponseHeadersRead returns once headers arrive, so the zip streams to disk in chunks
        // instead of being buffered whole; a failing status throws to the caller.
        using var resp = await _http.GetAsync(_base + "/api/v1/update/download",
            HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = File.Create(destPath);
        var buf = new byte[256 * 1024];
        long total = 0;
        int n;
        while ((n = await input.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            total += n;
            // Progress gets the running byte total, not the chunk size; reads of 262144 then 1000
            // bytes report 262144 then 263144.
            progress?.Report(total);
        }
    }

    /// <summary>업데이트 zip 을 서버에 올린다.</summary>
    public async Task<(bool ok, string? error)> UploadUpdateAsync(string accessToken, string zipPath,
        string version, string sha256, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{_base}/api/v1/update/upload?version={Uri.EscapeDataString(version)}&sha256={sha256}");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            await using var fs = File.OpenRead(zipPath);
            // The open file is sent as the body, and fs stays open until the method returns, after
            // the send completes.
            req.Content = new StreamContent(fs);
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return (true, null);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var (_, message) = ParseError(body);
            // A message from the server's detail object wins; otherwise the status is mapped, e.g.
            // 413 with a non-JSON body gives the too-large text.
            return (false, message ?? DescribeUploadStatus((int)resp.StatusCode));
        }
        catch (Exception ex) { return (false, "서버에 연결하지 못했습니다: " + ex.Message); }
    }

    private static string DescribeUploadStatus(int status) => status switch
    {
        403 => "업데이트를 올릴 권한이 없는 계정입니다.",
        404 => "서버에 업데이트 기능이 아직 배포되지 않았습니다.",
        413 => "패키지가 너무 큽니다.",
        422 => "SHA-256 이 맞지 않습니다 — 전송이 손상됐습니다.",
        _ => $"업로드 실패 (HTTP {status})",
    };

    /// <summary>서버가 살아 있는지 확인한다.</summary>
    public async Task<bool> HealthAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(_base + "/api/health", ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static (string? code, string? message) ParseError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only an object-valued "detail" is read; any other shape yields both values null, and
            // a non-string code or message makes GetString throw, which the catch turns into
            // (null, null).
            if (doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                var code = d.TryGetProperty("code", out var c) ? c.GetString() : null;
                var message = d.TryGetProperty("message", out var m) ? m.GetString() : null;
                return (code, message);
            }
        }
        catch { /* 본문이 JSON 이 아닐 수 있다 */ }
        return (null, null);
    }
}
