using System.IO;
using System.Net.Sockets;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Server.Net;

/// <summary>
/// 원격 지원(지원하는 쪽) — 릴레이에서 같은 9자리 번호를 띄운 PC 를 만나, 번호를 키로 TLS + 페어링
/// 핸드셰이크의 서버 쪽을 돌고 세션을 넘긴다.
/// </summary>
public sealed class SupportLink : IDisposable
{
    private readonly string _code;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _cts = new();
    private AgentSession? _session;

    public event Action<AgentSession>? Connected;

    public SupportLink(string code, Action<string> log)
    {
        _code = code;
        _log = log;
    }

    public void Start() => _ = Task.Run(RunAsync);

    private async Task RunAsync()
    {
        var cfg = ServerConfig.Load();
        if (string.IsNullOrWhiteSpace(cfg.RelayHost))
        {
            _log("릴레이 주소가 설정되어 있지 않아 원격 지원을 연결할 수 없습니다.");
            return;
        }
        TcpClient? tcp = null;
        FrameStream? fs = null;
        try
        {
            tcp = await RelayDial.OpenAsync(cfg.RelayHost, cfg.RelayPort,
                new RelayMessage { Type = RelayProtocol.SupportViewer, Code = _code }, _cts.Token);
            _log("상대 PC 를 찾았습니다 — 인증 중...");
            var ssl = await TlsHelper.WrapServerAsync(tcp.GetStream(), _cts.Token);
            fs = new FrameStream(ssl);
            var result = await QuaviTecConnection.RunServerHandshakeAsync(fs, _code, _ => 1, _cts.Token);
            if (!result.Ok) throw new IOException("인증 실패");
            var session = new AgentSession(tcp, fs, result);
            _session = session;
            // 첫 사용량(에이전트가 핸드셰이크 바로 뒤에 보낸다)이 온 뒤에 알린다 — 뷰어가 모니터 수를 읽는다.
            Action<SystemStatsMessage>? first = null;
            first = _ => { session.StatsReceived -= first; Connected?.Invoke(session); };
            session.StatsReceived += first;
            session.Start();
        }
        catch (OperationCanceledException) { fs?.Dispose(); tcp?.Dispose(); }
        catch (Exception ex)
        {
            fs?.Dispose(); tcp?.Dispose();
            _log("원격 지원 연결 실패: " + ex.Message);
        }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        _session?.Dispose();
    }
}
