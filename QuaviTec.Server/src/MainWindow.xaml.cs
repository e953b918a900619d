/*
 * Runs the server's main window. It lists one row per agent slot, starts and stops the agent
 * listener, and turns listener and session events into row updates on the UI thread. The
 * constructor fills the slot rows, but listening only starts in Loaded, so agents attach once the
 * window is up. Each connected session is bound to the row at its slot index, and its stats and
 * thumbnail events go through the Dispatcher to that row. The same row collection feeds the list,
 * the tiles, the full monitor popup and the group, file, update and wake tools, and Log writes
 * each message both to a file and to the log box.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using QuaviTec.Core.Licensing;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;
using QuaviTec.Server.Net;
using QuaviTec.Server.Web;

namespace QuaviTec.Server;

/// <summary>서버 메인창 — 접속한 에이전트를 슬롯 번호 순으로 나열한다.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Tile width for the monitoring view, stored as a dependency property so WPF bindings see each
    /// change; it defaults to 300.
    /// </summary>
    public static readonly DependencyProperty TileWidthProperty =
        DependencyProperty.Register(nameof(TileWidth), typeof(double), typeof(MainWindow),
            new PropertyMetadata(300.0));

    /// <summary>
    /// Tile height defaults to 197 and is normally recomputed from the width by TileSize_Changed.
    /// </summary>
    public static readonly DependencyProperty TileHeightProperty =
        DependencyProperty.Register(nameof(TileHeight), typeof(double), typeof(MainWindow),
            new PropertyMetadata(197.0));

    public double TileWidth
    {
        get => (double)GetValue(TileWidthProperty);
        set => SetValue(TileWidthProperty, value);
    }

    public double TileHeight
    {
        get => (double)GetValue(TileHeightProperty);
        set => SetValue(TileHeightProperty, value);
    }

    private readonly ServerConfig _cfg;
    /// <summary>
    /// One row per slot in slot order, so the row for slot n sits at index n-1; the grid, the tiles
    /// and the full monitor window all read this same collection.
    /// </summary>
    private readonly ObservableCollection<AgentRow> _rows = new();
    private readonly object _logLock = new();
    /// <summary>
    /// Null whenever the server is not listening; StartListening, StopListening and the web button
    /// use that as the on/off state.
    /// </summary>
    private AgentListener? _listener;
    private readonly string? _accessToken;
    /// <summary>
    /// One-shot flags for the two seat messages; they are never reset, so each message appears at
    /// most once per window.
    /// </summary>
    private bool _seatTakenOverShown;
    private bool _seatEvicted;

    /// <summary>계약 대수가 없을 때 여는 기본 자리 수.</summary>
    private const int DefaultSlots = 50;

    // 웹 원격 클라이언트 — 켜져 있을 때만 값이 있다.
    private WebConsoleServer? _web;

    public MainWindow(ServerConfig cfg, PassAccount? account = null, string? accessToken = null)
    {
        InitializeComponent();
        _cfg = cfg;
        _accessToken = accessToken;

        // Without an account the title and the expiry text keep their defaults.
        if (account is not null)
        {
            Title = $"QuaviTec Server — {account.Username} (계약 {account.Entitlement}대)";
            ShowExpiry(account.ExpiresAt);
        }

        KeyBox.Text = _cfg.PairingKey;
        PortText.Text = $"제어 포트 {_cfg.ControlPort}";

        Grid.ItemsSource = _rows;
        GroupItems.ItemsSource = _rows;   // 모니터링 타일 — 메인 리스트를 그대로 본다

        // 모니터링 타일 크기 프리셋 — 선택하면 타일 크기가 바뀐다.
        foreach (var (label, w) in new[]
        {
            ("작게", 220.0), ("보통", 300.0), ("크게", 400.0), ("아주 크게", 520.0)
        })
            TileSizeCombo.Items.Add(new ComboBoxItem { Content = label, Tag = w });
        // Picks the 300 preset so the tiles start at the normal size.
        TileSizeCombo.SelectedIndex = 1;

        // Slots are built before the count text so UpdateCount sees the full set of empty rows.
        BuildSlots();
        UpdateCount();
        SetupRelayIndicator();

        // 닫기 전에 묻는다 — 실수로 닫히지 않게.
        Closing += (_, e) =>
        {
            // Any answer but Yes cancels the close and leaves the listener and web console
            // running.
            var answer = MessageBox.Show(this,
                "QuaviTec 관제를 종료하시겠습니까?\n접속 중인 PC 들과의 연결이 끊깁니다.",
                "종료 확인", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // The web console goes first because it serves this listener's PCs; the listener stop
            // is started but not awaited.
            StopWeb();
            _ = _listener?.StopAsync();
        };

        Loaded += (_, _) =>
        {
            // Listening starts only once the window is loaded, so Log and the session handlers
            // have a live Dispatcher and log box.
            StartListening();
            // 조용한 확인 — 새 버전이 있을 때만 한 번 알린다.
            UpdateChecker.CheckInBackground(this, _cfg.PassUrl, Log, true);
        };
    }

    private void TileSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TileSizeCombo.SelectedItem is ComboBoxItem { Tag: double w })
        {
            TileWidth = w;
            // Height is the 16:9 screen area plus a 29 pixel label line, e.g. width 220 gives
            // Math.Round(123.75) = 124, plus 29, for 153.
            TileHeight = Math.Round(w * 9.0 / 16.0) + 29;   // 화면 + 라벨줄
        }
    }

    // ── 대기 시작/중지 ─────────────────────────────────────────────────────

    private void StartListening()
    {
        // A second call keeps the running listener and does nothing.
        if (_listener is not null) return;
        // Handlers are attached before Start so no early connect or seat event is missed.
        _listener = new AgentListener(_cfg, Log);
        _listener.AgentConnected += OnAgentConnected;
        _listener.AgentDisconnected += OnAgentDisconnected;
        // 한 관제 번호는 한 자리 — 같은 번호로 다시 붙으면 밀려난다.
        _listener.SeatEvicted += OnSeatEvicted;
        // 다른 곳의 콘솔을 밀어내고 자리를 차지했으면 한 번 알린다.
        _listener.SeatTakenOver += OnSeatTakenOver;
        try
        {
            _listener.Start();
            ListenBtn.Content = "대기 중지";
        }
        catch (Exception ex)
        {
            Log($"대기 시작 실패: {ex.Message}");
            // On failure the listener is dropped, so the button stays in its stopped state and a
            // later click can retry.
            _listener = null;
        }
    }

    private void OnSeatTakenOver()
    {
        // BeginInvoke moves to the UI thread without blocking the listener; the flag is checked
        // there, so several queued events still show one message.
        Dispatcher.BeginInvoke(() =>
        {
            if (_seatTakenOverShown) return;
            _seatTakenOverShown = true;
            Log($"관제 번호 {_cfg.ManagerNo}: 다른 곳에서 접속 중이던 콘솔을 끊고 이 자리로 접속했습니다.");
            MessageBox.Show(this,
                $"관제 번호 {_cfg.ManagerNo} 은(는) 다른 곳에서 접속 중이었습니다.\n" +
                $"기존 접속을 끊고 이 콘솔이 그 자리를 차지했습니다.\n\n" +
                "두 곳에서 같은 번호를 함께 쓰려면 서로 다른 관제 번호로 로그인하세요.",
                "관제 번호 자리 차지", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private void OnSeatEvicted()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_seatEvicted) return;
            _seatEvicted = true;
            Log($"관제 번호 {_cfg.ManagerNo} 자리를 같은 번호의 다른 콘솔에 넘겼습니다 — 외부망(릴레이) 접속이 중지되었습니다.");
            MessageBox.Show(this,
                $"관제 번호 {_cfg.ManagerNo} 로 다른 곳에서 접속했습니다.\n" +
                "이 콘솔의 외부망(릴레이) 접속이 중지되었습니다.\n" +
                "(같은 네트워크로 붙어 있는 PC 는 그대로 보입니다.)\n\n" +
                "계속 외부망으로 쓰려면 다른 관제 번호로 다시 로그인하세요.",
                "자리 넘김", MessageBoxButton.OK, MessageBoxImage.Warning);
        });
    }

    private void StopListening()
    {
        if (_listener is null) return;
        StopWeb(); // 웹 클라이언트는 이 리스너의 PC 들을 보여 준다
        _ = _listener.StopAsync();
        _listener = null;
        // Clearing and rebuilding drops any rows RowForSlot added past the slot count and restores
        // only the base empty slots.
        _rows.Clear();
        BuildSlots(); // 빈 자리는 그대로 — 다시 대기하면 PC 들이 제 자리로 붙는다
        UpdateCount();
        ListenBtn.Content = "대기 시작";
        Log("대기를 중지했습니다.");
    }

    private void Listen_Click(object sender, RoutedEventArgs e)
    {
        if (_listener is null) StartListening();
        else StopListening();
    }

    // ── 행 ────────────────────────────────────────────────────────────────

    private void BuildSlots()
    {
        // With no entitlement the window opens 50 slots numbered 1 to 50.
        var n = _cfg.Entitlement > 0 ? _cfg.Entitlement : DefaultSlots;
        for (var i = 1; i <= n; i++)
            _rows.Add(new AgentRow(i));
    }

    private AgentRow RowForSlot(int slot)
    {
        // Grows the list on demand when an agent reports a slot beyond the current rows, e.g. slot
        // 53 with 50 rows adds rows 51 to 53; the slot must be 1 or more for the index below to
        // exist.
        while (_rows.Count < slot)
            _rows.Add(new AgentRow(_rows.Count + 1));
        return _rows[slot - 1];
    }

    // ── 세션 이벤트 ────────────────────────────────────────────────────────

    private void OnAgentConnected(AgentSession session)
    {
        // 슬롯 행에 세션을 붙인다.
        var row = Dispatcher.Invoke(() =>
        {
            // The lookup and attach run synchronously on the UI thread, so the row is known before
            // the handlers below capture it.
            var r = RowForSlot(session.Slot);
            r.Attach(session);
            UpdateCount();
            return r;
        });

        // Local to this session's handlers, so the quality parameters go out once per connection,
        // on its first qualifying stats message.
        bool thumbParamsSent = false;
        // 통계 — 알려진 에이전트 목록과 행을 갱신하고, 첫 통계에 화질 파라미터를 보낸다.
        session.StatsReceived += (stats) =>
        {
            // The known agent store is updated on the event's own thread; only the row update is
            // sent to the UI thread.
            KnownAgentsStore.Update(session.AgentId, session.Slot,
                stats.ConfigName ?? session.MachineName, stats.Mac, session.RemoteEndPoint);
            Dispatcher.BeginInvoke(() => row.Update(stats));
            // Sessions without thumbnail parameter support never get them; the flag stays false
            // and the check repeats on each stats message.
            if (!thumbParamsSent && session.SupportsThumbParams)
            {
                thumbParamsSent = true;
                session.SendThumbParamsAsync(_cfg.ThumbIntervalMs, _cfg.ThumbQuality);
            }
        };
        // 썸네일(JPEG 바이트) — 낮은 우선순위로 행에 반영한다.
        session.FrameReceived += (bytes) =>
            Dispatcher.BeginInvoke(
                () => row.UpdateThumbnail(bytes),
                System.Windows.Threading.DispatcherPriority.Background);

        // 첫 화면 수신 최초 1회만 로그에 기록 — 연결이 돌아간다는 확인.
        session.FrameReceived += onFirst;
        // Removes itself after the first frame, so only one log line is written per connection.
        void onFirst(byte[] _)
        {
            Log($"슬롯 {session.Slot} 첫 화면 수신 ({session.MachineName}).");
            session.FrameReceived -= onFirst;
        }
    }

    private void OnAgentDisconnected(AgentSession session)
    {
        Dispatcher.Invoke(() =>
        {
            // The row is matched by session reference, not by slot, so if the row now holds a
            // different session nothing is detached.
            _rows.FirstOrDefault(r => ReferenceEquals(r.Session, session))?.Detach();
            UpdateCount();
        });
    }
    // ── 버튼 ──────────────────────────────────────────────────────────────

    private void ShowExpiry(string expiresAt)
    {
        // An unparseable expiry date leaves the expiry text hidden.
        if (!DateTimeOffset.TryParse(expiresAt, out var exp)) return;
        // Days are rounded up, e.g. 6.2 days left shows 7 and gets the warning colour, while 7.5
        // shows 8 and keeps the default colour.
        var days = (int)Math.Ceiling((exp - DateTimeOffset.Now).TotalDays);
        ExpireText.Text = days >= 0
            ? $"만료일 {exp:yyyy-MM-dd} ({days}일 남음)"
            : $"만료일 {exp:yyyy-MM-dd} — 만료됨";
        ExpireText.Visibility = Visibility.Visible;

        if (days < 0) ExpireText.Foreground = System.Windows.Media.Brushes.IndianRed;
        else if (days <= 7) ExpireText.Foreground = System.Windows.Media.Brushes.Goldenrod;
    }

    private void UpdateCount()
    {
        // Counts online rows; with an entitlement the total shown is the contract size, otherwise
        // the current number of rows.
        var online = _rows.Count(r => r.Online);
        CountText.Text = _cfg.Entitlement > 0
            ? $"접속 {online} / 계약 {_cfg.Entitlement}대"
            : $"접속 {online} / 자리 {_rows.Count}";
    }

    // ── 릴레이 상태 표시 ───────────────────────────────────────────────────

    private void SetupRelayIndicator()
    {
        // The indicator only appears when relay use is on and a relay host is set.
        if (!_cfg.UseRelay || string.IsNullOrWhiteSpace(_cfg.RelayHost)) return;

        RelayText.Visibility = Visibility.Visible;
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        timer.Tick += (_, _) =>
        {
            // Polled every two seconds; a stopped listener reads as disconnected.
            var ok = _listener?.RelayConnected ?? false;
            RelayText.Text = ok ? "● 릴레이 연결됨" : "○ 릴레이 끊김 — 재시도 중";
            RelayText.Foreground = ok ? System.Windows.Media.Brushes.MediumSeaGreen : System.Windows.Media.Brushes.Goldenrod;
        };
        timer.Start();
        // The timer stops when the window closes so it no longer touches the closed window's text.
        Closed += (_, _) => timer.Stop();
    }

    // ── 뷰어 (더블클릭) ───────────────────────────────────────────────────

    private void OpenViewer(AgentRow row)
    {
        // Empty slots open nothing.
        if (row.Session is null) return;
        // The viewer gets NeighborSession so its arrows can step through the connected PCs.
        var win = new ViewerWindow(row.Session, NeighborSession) { Owner = this };
        win.Show();
    }

    /// <summary>뷰어 좌우 버튼용 — 현재 세션 기준 슬롯 순서로 다음(dir=1)/이전(dir=-1).</summary>
    private AgentSession? NeighborSession(AgentSession current, int dir)
    {
        // Only rows with a session count, in slot order.
        var list = _rows.Where(r => r.Session is not null)
                        .OrderBy(r => r.Slot)
                        .Select(r => r.Session!)
                        .ToList();
        if (list.Count == 0) return null;
        var i = list.IndexOf(current);
        // If the current session is no longer listed, the viewer jumps to the first connected one.
        if (i < 0) return list[0];
        // Wraps both ways: with 3 sessions, i = 0 and dir = -1 gives ((-1 % 3) + 3) % 3 = 2, the
        // last one.
        return list[((i + dir) % list.Count + list.Count) % list.Count];
    }

    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is AgentRow row)
            OpenViewer(row);
    }

    /// <summary>라이트/다크 토글.</summary>
    private void Theme_Click(object sender, RoutedEventArgs e) => ThemeManager.Toggle();

    /// <summary>응대 연결 창 — 페어링키 방식 접속.</summary>
    private void SupportConnect_Click(object sender, RoutedEventArgs e)
    {
        new SupportConnectWindow { Owner = this }.Show();
    }

    /// <summary>
    /// 파일 전송 — 양방향 탐색기(PC↔PC) 또는, 선택을 여러 대로 늘리면 그 PC들에 동시에
    /// 보내는 "동일 파일 전송창". 선택한 PC 수로 자동 판단한다.
    /// </summary>
    private void FileExplorer_Click(object sender, RoutedEventArgs e)
    {
        // Selected rows without a session are skipped, so the count below is of connected PCs
        // only.
        var sessions = Grid.SelectedItems.OfType<AgentRow>()
            .Where(r => r.Session is not null)
            .Select(r => r.Session!)
            .ToList();
        switch (sessions.Count)
        {
            case 0:
                MessageBox.Show(this,
                    "메인 리스트에서 접속 중인 PC를 선택한 뒤 눌러주세요.\n" +
                    "한 대 = 양방향 탐색기, 여러 대(Ctrl/Shift) = 같은 파일을 한꺼번에 보내는 1:N 전송.",
                    "파일 전송");
                break;
            case 1:
                new FileExplorerWindow(sessions[0]) { Owner = this }.Show();
                break;
            default:
                new MultiSendWindow(sessions, Log) { Owner = this }.Show();
                break;
        }
    }

    /// <summary>그룹 제어 창 — 선택한 PC 여러 대에 한꺼번에 명령한다.</summary>
    private void GroupControl_Click(object sender, RoutedEventArgs e)
    {
        var sessions = Grid.SelectedItems.OfType<AgentRow>()
            .Select(r => r.Session)
            .OfType<AgentSession>()
            .ToList();
        // Group control needs at least two connected PCs among the selection.
        if (sessions.Count < 2)
        {
            MessageBox.Show(this, "메인 리스트에서 Ctrl/Shift 로 2대 이상 선택한 뒤 눌러주세요.", "그룹 제어");
            return;
        }
        new GroupControlWindow(sessions) { Owner = this }.Show();
    }

    /// <summary>모니터링 타일 더블클릭 → 단독 뷰어.</summary>
    private void Tile_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a double click on a tile whose data context is a row opens the viewer.
        if (e.ClickCount == 2 && sender is FrameworkElement fe && fe.DataContext is AgentRow row)
            OpenViewer(row);
    }

    /// <summary>
    /// 전체 모니터링 팝업. 타일 더블클릭 → 단독 뷰어가 그 위에 뜬다.
    /// </summary>
    private void FullMonitor_Click(object sender, RoutedEventArgs e)
    {
        // The popup shares the same row collection and opens viewers through OpenViewer.
        var win = new FullMonitorWindow(_rows, OpenViewer) { Owner = this };
        win.Show();
    }

    /// <summary>모니터링 화면 설정 — PC별 화면 새로고침 주기·화질. 확인 즉시 전원에 적용.</summary>
    private void MonitorSettings_Click(object sender, RoutedEventArgs e)
    {
        var intervalLabel = new System.Windows.Controls.TextBlock { FontSize = 12 };
        intervalLabel.SetResourceReference(Control.ForegroundProperty, "ThemeFgMuted");
        // Refresh interval in milliseconds, 50 to 5000 in steps of 50.
        var intervalSlider = new System.Windows.Controls.Slider
        {
            Minimum = 50, Maximum = 5000,
            Value = _cfg.ThumbIntervalMs, TickFrequency = 50, IsSnapToTickEnabled = true,
            Margin = new Thickness(0, 4, 0, 2),
        };
        // Keeps the label in step with the slider; it is also called once so the label shows the
        // starting value.
        void syncInterval() =>
            intervalLabel.Text = $"새로고침 주기: {(int)intervalSlider.Value} ms  (0.1초=100 · 0.5초=500 · 1초=1000)";
        intervalSlider.ValueChanged += (_, _) => syncInterval();
        syncInterval();

        var qualityLabel = new System.Windows.Controls.TextBlock { FontSize = 12 };
        qualityLabel.SetResourceReference(Control.ForegroundProperty, "ThemeFgMuted");
        // Thumbnail quality percent, 10 to 90 in steps of 5.
        var qualitySlider = new System.Windows.Controls.Slider
        {
            Minimum = 10, Maximum = 90,
            Value = _cfg.ThumbQuality, TickFrequency = 5, IsSnapToTickEnabled = true,
            Margin = new Thickness(0, 4, 0, 2),
        };
        void syncQuality() =>
            qualityLabel.Text = $"화면 화질: {(int)qualitySlider.Value} %  (고화질일수록 트래픽이 늘어납니다)";
        qualitySlider.ValueChanged += (_, _) => syncQuality();
        syncQuality();

        var hint = new System.Windows.Controls.TextBlock
        {
            Text = "확인을 누르면 접속된 PC 전체에 바로 적용되고, 저장돼서 다음 실행에도 유지됩니다.",
            FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 12),
        };
        hint.SetResourceReference(Control.ForegroundProperty, "ThemeFgDim");

        var ok = new System.Windows.Controls.Button { Content = "확인", Padding = new Thickness(18, 5, 18, 5), IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new System.Windows.Controls.Button { Content = "취소", Padding = new Thickness(18, 5, 18, 5), IsCancel = true };
        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var body = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        body.Children.Add(intervalLabel);
        body.Children.Add(intervalSlider);
        body.Children.Add(qualityLabel);
        body.Children.Add(qualitySlider);
        body.Children.Add(hint);
        body.Children.Add(buttons);

        var win = new Window { Title = "모니터링 화면 설정", Content = body, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ResizeMode = ResizeMode.NoResize };
        win.SetResourceReference(Control.BackgroundProperty, "ThemeBarBg");
        // OK sets the dialog result; the cancel button or closing the window returns non-true, so
        // nothing is saved or sent.
        ok.Click += (_, _) => { win.DialogResult = true; };
        if (win.ShowDialog() != true) return;

        // Values are saved before broadcasting, so agents that connect later get the same settings
        // on their first stats message.
        _cfg.ThumbIntervalMs = (int)intervalSlider.Value;
        _cfg.ThumbQuality = (int)qualitySlider.Value;
        _cfg.Save();
        var sent = BroadcastThumbParams();
        Log($"모니터링 설정: {_cfg.ThumbIntervalMs}ms · 품질 {_cfg.ThumbQuality}% — 접속 PC {sent}대에 적용.");
    }

    /// <summary>지금 접속 중인 PC 전체에 화질 파라미터를 보낸다 — 보낸 개수.</summary>
    private int BroadcastThumbParams()
    {
        // Counts only sessions that support thumbnail parameters; empty slots and older agents are
        // skipped.
        var sent = 0;
        foreach (var row in _rows)
        {
            var session = row.Session;
            if (session is not null && session.SupportsThumbParams)
            {
                // Sends are not awaited, so the count is of sessions sent to, not of confirmed
                // changes.
                _ = session.SendThumbParamsAsync(_cfg.ThumbIntervalMs, _cfg.ThumbQuality);
                sent++;
            }
        }
        return sent;
    }

    /// <summary>전원 켜기(Wake On LAN) 창 — 접속한 에이전트 목록을 넘긴다.</summary>
    private void Wol_Click(object sender, RoutedEventArgs e)
    {
        // Agent IDs of attached sessions, with duplicates merged; empty slots add nothing.
        var machines = _rows.Select(r => r.Session?.AgentId).OfType<string>().ToHashSet();
        new WolWindow(machines) { Owner = this }.Show();
    }

    /// <summary>웹 원격 클라이언트 연다/닫는다 — 주소+토큰을 보여 주고 클립보드에 복사.</summary>
    private void Web_Click(object sender, RoutedEventArgs e)
    {
        if (_web is not null) { StopWeb(); return; }
        // The web console needs a running listener to serve.
        if (_listener is null) { MessageBox.Show(this, "먼저 [대기 시작] 을 눌러 주세요.", "웹 클라이언트"); return; }
        try
        {
            var web = new WebConsoleServer(_listener, _cfg.WebPort, Log);
            web.Start();
            _web = web;
            WebBtn.Content = "웹 끄기";
            Log("웹 클라이언트를 열었습니다: " + web.Url);
            // A clipboard failure is ignored; the address is still logged and shown.
            try { Clipboard.SetText(web.Url); Log("주소를 클립보드에 복사했습니다."); } catch { }
            MessageBox.Show(this, web.Url +
                "\n\n이 주소(토큰 포함)를 아는 사람만 들어올 수 있습니다.\n폰 브라우저에 붙여 넣으세요. 같은 네트워크여야 합니다.\n\n[웹 끄기] 를 누르거나 콘솔을 닫으면 즉시 막히고, 다시 켜면 새 주소가 만들어집니다.",
                "웹 클라이언트 주소", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // On failure the field stays null so the button keeps its off state.
            _web = null;
            Log($"웹 클라이언트 시작 실패: {ex.Message}");
            MessageBox.Show(this, $"{ex.Message}\n\n포트 {_cfg.WebPort} 가 이미 쓰이고 있을 수 있습니다.",
                "웹 클라이언트", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void StopWeb()
    {
        if (_web is null) return;
        // Disposing the server is what stops the old address from opening.
        _web.Dispose();
        _web = null;
        WebBtn.Content = "웹 클라이언트";
        Log("웹 클라이언트를 껐습니다 — 옛 주소는 더 이상 열리지 않습니다.");
    }

    /// <summary>업데이트 배포 창 — 접속된 PC 에 새 버전을 배포한다.</summary>
    private void Update_Click(object sender, RoutedEventArgs e)
    {
        // Only online rows are passed, and an empty set stops before the window opens.
        var online = _rows
            .Where(r => r.Online)
            .ToList();
        if (online.Count == 0)
        {
            MessageBox.Show(this, "접속된 PC가 없습니다. 에이전트가 붙은 뒤에 배포하세요.", "업데이트 배포");
            return;
        }
        new UpdateDeployWindow(online, Log, _cfg.PassUrl, _accessToken) { Owner = this }.Show();
    }

    /// <summary>페어링 키를 클립보드에 복사한다.</summary>
    private void CopyKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard errors are swallowed; the copy just does not happen and nothing is logged.
            Clipboard.SetText(_cfg.PairingKey);
            Log("페어링 키를 클립보드에 복사했습니다.");
        }
        catch
        {
        }
    }

    /// <summary>관제 번호를 클립보드에 복사한다 — 에이전트의 관제 번호 칸에 넣는다.</summary>
    private void CopyId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_cfg.ManagerNo.ToString());
            Log($"관제 번호 {_cfg.ManagerNo} 을(를) 복사했습니다 — 에이전트의 '관제 번호' 칸에 넣으세요.");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Log file path under the data folder, shared by every instance of this window.
    /// </summary>
    private static readonly string LogPath =
        QuaviTec.Core.QuaviTecPaths.DataFile("quavitec-server.log");

    /// <summary>로그는 파일에도 덧붙인다 — 닫힌 뒤에 컴퓨터만 보고 원인을 찾을 수 있게.</summary>
    private void Log(string line)
    {
        // Each line gets a time-of-day stamp with no date.
        var stamped = $"{DateTime.Now:HH:mm:ss}  {line}";

        // 여러 스레드에서 동시에 불려도 파일 줄이 섞이지 않게.
        lock (_logLock)
        {
            // File errors are ignored so logging never throws into the caller.
            try { File.AppendAllText(LogPath, stamped + Environment.NewLine); }
            catch { }
        }

        // Invoke blocks the caller until the line is in the log box; on the UI thread it runs
        // directly.
        Dispatcher.Invoke(() =>
        {
            LogBox.AppendText(stamped + Environment.NewLine);
            LogBox.ScrollToEnd();
        });
    }
}
