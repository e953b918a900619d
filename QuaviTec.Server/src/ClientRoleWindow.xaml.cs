using System.Windows;
using QuaviTec.Server.Agent;

namespace QuaviTec.Server;

/// <summary>
/// PC(클라이언트) 역할 — 에이전트를 돌리며 최근 로그를 보여 준다. 사용자가 끄면 종료 마커를 남겨
/// 다음 자동 실행 한 번은 바로 접속하지 않는다(Windows 종료·재시작으로 닫힐 때는 남기지 않는다).
/// </summary>
public partial class ClientRoleWindow : Window
{
    private const int MaxLines = 200;
    private readonly Queue<string> _lines = new();
    private readonly AgentService _agent;
    private bool _sessionEnding;

    public ClientRoleWindow()
    {
        InitializeComponent();
        var cfg = AgentConfig.Load();
        var name = string.IsNullOrWhiteSpace(cfg.ConfigName) ? Environment.MachineName : cfg.ConfigName;
        InfoText.Text = $"{name} — 원격 관제에 연결된 PC";
        _agent = new AgentService(cfg, Log);
        Application.Current.SessionEnding += (_, _) => _sessionEnding = true;
        Closed += (_, _) =>
        {
            if (!_sessionEnding) ExitMarker.Set();
            _agent.Stop();
        };
        _agent.Start();
    }

    private void Quit_Click(object sender, RoutedEventArgs e) => Close();

    private void Log(string line)
    {
        var stamped = $"{DateTime.Now:HH:mm:ss}  {line}";
        Dispatcher.BeginInvoke(() =>
        {
            _lines.Enqueue(stamped);
            while (_lines.Count > MaxLines) _lines.Dequeue();
            LogBox.Text = string.Join(Environment.NewLine, _lines);
            LogBox.ScrollToEnd();
        });
    }
}
