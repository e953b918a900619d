using System.Windows;
using QuaviTec.Server.Net;

namespace QuaviTec.Server;

/// <summary>
/// 그룹 제어 — 선택한 여러 PC 에 같은 명령(재부팅·종료·클립보드 텍스트)을 한꺼번에 보내고
/// PC 마다 결과를 보여 준다. 재부팅·종료는 보내기 전에 확인한다.
/// </summary>
public partial class GroupControlWindow : Window
{
    private readonly List<MultiSendTarget> _targets;

    public GroupControlWindow(List<AgentSession> sessions)
    {
        InitializeComponent();
        _targets = sessions.Select(s => new MultiSendTarget(s)).ToList();
        TargetGrid.ItemsSource = _targets;
        Title = $"그룹 제어 — {_targets.Count}대";
        ClipBox.Text = ClipboardSafe.GetTextOrEmpty();
        StatusText.Text = $"대상 {_targets.Count}대 — 명령은 모든 PC 에 동시에 나갑니다.";
    }

    private void Reboot_Click(object sender, RoutedEventArgs e) => ConfirmSystem("reboot", "재부팅");
    private void Shutdown_Click(object sender, RoutedEventArgs e) => ConfirmSystem("shutdown", "종료");

    private void ConfirmSystem(string command, string label)
    {
        var r = MessageBox.Show(this, $"선택한 PC {_targets.Count}대를 모두 {label}할까요?", $"그룹 {label}",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (r != MessageBoxResult.Yes) return;
        _ = SendAllAsync(label, s => s.SendSystemCommandAsync(command));
    }

    private void SendClip_Click(object sender, RoutedEventArgs e)
    {
        var text = ClipBox.Text;
        if (text.Length == 0) { StatusText.Text = "보낼 텍스트를 입력하세요."; return; }
        _ = SendAllAsync("클립보드", s => s.SendClipboardAsync(text));
    }

    private async Task SendAllAsync(string label, Func<AgentSession, Task> send)
    {
        StatusText.Text = $"{label} 명령을 보내는 중...";
        await Task.WhenAll(_targets.Select(async t =>
        {
            t.Succeeded = false;
            try
            {
                await send(t.Session);
                t.Succeeded = true;
                t.Report("✅ 보냄", 100, label);
            }
            catch (Exception ex)
            {
                t.Report("❌ 실패", 0, $"{label}: {ex.Message}");
            }
        }));
        var ok = _targets.Count(t => t.Succeeded);
        StatusText.Text = $"{label} — 보냄 {ok}대 / 실패 {_targets.Count - ok}대";
    }
}
