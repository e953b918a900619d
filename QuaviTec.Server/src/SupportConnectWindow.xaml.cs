/*
 * Takes a nine-digit code from the supporting side and starts a SupportLink with it, posting the
 * link's status lines to StateText. When the link reports a connected AgentSession, it opens a
 * ViewerWindow on the UI thread. Closing the viewer closes this window, and closing this window
 * disposes the link and closes the viewer.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using QuaviTec.Server.Net;

namespace QuaviTec.Server;

/// <summary>관리자(지원하는 쪽) — 9자리 번호/QR 을 공유받은 뒤 이 창에 입력해 원격 연결.</summary>
public partial class SupportConnectWindow : Window
{
    private SupportLink? _link;
    private ViewerWindow? _viewer;

    public SupportConnectWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => CodeBox.Focus();
        Closed += (_, _) => { _link?.Dispose(); try { _viewer?.Close(); } catch { } };
    }

    private void Code_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Connect_Click(this, new RoutedEventArgs());
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Drops every non-digit character, so "123-456-789" or "123 456 789" both become nine
        // digits.
        var digits = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
        if (digits.Length != 9) { StateText.Text = "9자리 숫자 번호를 입력하세요."; return; }

        _link?.Dispose();
        // Status lines go through Dispatcher.BeginInvoke, so the link can post them from any
        // thread.
        _link = new SupportLink(digits, line => Dispatcher.BeginInvoke(() => StateText.Text = line));
        _link.Connected += OnConnected;
        _link.Start();
        // Nothing in this window re-enables these controls after a connection attempt starts.
        ConnectBtn.IsEnabled = false;
        CodeBox.IsEnabled = false;
        StateText.Text = "상대 PC 를 기다리는 중... (몇 초 걸릴 수 있습니다)";
    }

    private void OnConnected(AgentSession session)
    {
        // Creating and showing the viewer is marshalled to the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            StateText.Text = $"✅ 연결됨 — {session.MachineName}. 제어창이 열립니다.";
            _viewer = new ViewerWindow(session, null);
            _viewer.Closed += (_, _) => Close();
            _viewer.Show();
        });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
