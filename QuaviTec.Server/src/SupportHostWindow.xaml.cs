using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;
using QuaviTec.Core.Security;
using QuaviTec.Server.Agent;
using QuaviTec.Server.Net;

namespace QuaviTec.Server;

/// <summary>
/// 원격 지원 받기(지원받는 쪽) — 9자리 번호를 만들어 보여 주고, 릴레이에서 같은 번호를 넣은 지원자를 만나
/// 번호를 키로 TLS + 페어링 핸드셰이크의 에이전트 쪽을 돈 뒤, 창을 닫을 때까지 이 PC 를 내어 준다.
/// </summary>
public partial class SupportHostWindow : Window
{
    private readonly CancellationTokenSource _cts = new();
    private TcpClient? _tcp;
    private FrameStream? _fs;

    public SupportHostWindow()
    {
        InitializeComponent();
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000_000).ToString("D9");
        CodeText.Text = $"{code[..3]} {code[3..6]} {code[6..]}";
        Loaded += (_, _) => _ = RunAsync(code);
        Closed += (_, _) =>
        {
            _cts.Cancel();
            _fs?.Dispose();
            _tcp?.Dispose();
        };
    }

    private async Task RunAsync(string code)
    {
        var cfg = AgentConfig.Load();
        if (string.IsNullOrWhiteSpace(cfg.RelayHost))
        {
            StateText.Text = "릴레이 주소가 설정되어 있지 않아 원격 지원을 받을 수 없습니다.";
            return;
        }
        var ct = _cts.Token;
        try
        {
            StateText.Text = "지원하는 분의 연결을 기다리는 중...";
            _tcp = await RelayDial.OpenAsync(cfg.RelayHost, cfg.RelayPort,
                new RelayMessage { Type = RelayProtocol.SupportHost, Code = code }, ct);
            StateText.Text = "지원하는 분을 찾았습니다 — 인증 중...";
            var ssl = await TlsHelper.WrapClientAsync(_tcp.GetStream(), ct);
            _fs = new FrameStream(ssl);
            var auth = await QuaviTecConnection.RunAgentHandshakeAsync(_fs, code, new HelloMessage
            {
                AgentId = cfg.AgentId,
                MachineName = Environment.MachineName,
                AgentNonce = PairingCrypto.GenerateNonce(),
            }, ct);
            if (!auth.Ok) throw new IOException(auth.Reason ?? "인증 실패");

            StateText.Text = "✅ 연결됨 — 지원하는 분이 이 PC 를 보고 있습니다. 창을 닫으면 끊깁니다.";
            await new AgentConnection(_fs, cfg, Log).RunAsync(ct);
            StateText.Text = "연결이 끝났습니다.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StateText.Text = "❌ 오류: " + ex.Message;
        }
        finally
        {
            _fs?.Dispose();
            _tcp?.Dispose();
        }
    }

    private void Log(string line) => Dispatcher.BeginInvoke(() => DetailText.Text = line);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
