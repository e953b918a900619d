/*
 * Shows a remote agent's screen and sends local mouse, keyboard, clipboard, file, sound and
 * reboot/shutdown requests through the attached AgentSession. Attach subscribes to the session's
 * events. It switches the stream to H.264 when ffmpeg is found and the agent reports H.264
 * support. Detach removes those subscriptions and returns the agent to JPEG, and switching agents
 * runs Detach then Attach. JPEG frames are decoded straight into the Screen image. H.264 chunks go
 * through an H264Decoder, whose BGRA output is copied into a WriteableBitmap on the UI thread.
 * Pointer positions are scaled to a 0..65535 range before they are sent.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaviTec.Core.Media;
using QuaviTec.Core.Protocol;
using QuaviTec.Server.Net;

namespace QuaviTec.Server;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// The session now being viewed; Attach replaces it whenever the user switches agents.
    /// </summary>
    private AgentSession _session;
    /// <summary>
    /// Optional callback that takes the current session and a direction of -1 or +1 and returns the
    /// neighbouring session; when it is null, switching only reports that no other device exists.
    /// </summary>
    private readonly Func<AgentSession, int, AgentSession>? _neighbor;
    /// <summary>
    /// True only while this window is subscribed to the H.264 events, so Detach knows it must
    /// unsubscribe and request JPEG again.
    /// </summary>
    private bool _h264Active;
    private H264Decoder? _decoder;
    /// <summary>
    /// Target for decoded H.264 frames, sized from the VideoStart message; while it is null,
    /// decoded frames are dropped.
    /// </summary>
    private WriteableBitmap? _surface;
    private AudioPlayer? _player;
    /// <summary>
    /// Guards Sound_Click and StopSound so the audio handlers are added and removed at most once
    /// per toggle.
    /// </summary>
    private bool _soundOn;
    /// <summary>
    /// Last clipboard text pushed to the remote side, so that reactivating the window does not
    /// resend unchanged text.
    /// </summary>
    private string _lastClipSent = "";

    public ViewerWindow(AgentSession session, Func<AgentSession, int, AgentSession>? neighbor = null)
    {
        InitializeComponent();
        _neighbor = neighbor;
        Attach(session);
        // Closing the window releases the session's handlers, the full-screen hold, H.264 mode and
        // sound.
        Closed += (_, _) => Detach();
    }

    // ── 세션 연결/해제 — ◀ ▶ 로 다른 에이전트로 전환할 때 재사용.
    private void Attach(AgentSession session)
    {
        _session = session;
        Title = $"원격 제어 — 슬롯 {session.Slot} · {session.MachineName}";
        // The waiting overlay stays visible until the first frame of the new session is drawn.
        Waiting.Visibility = Visibility.Visible;
        Screen.Source = null;

        _session.FrameReceived += OnFrame;
        // Paired with ReleaseFullScreen in Detach.
        _session.AcquireFullScreen();                                     // 전체화면이면 풀(디폴트) 품질.

        // H.264 — 이 PC 에 ffmpeg 이 있고 에이전트도 지원할 때만(그 외엔 JPEG 유지).
        _h264Active = FfmpegLocator.Available && session.LatestStats is { CanH264: true };
        if (_h264Active)
        {
            _session.VideoStartReceived += OnVideoStart;
            _session.H264Received       += OnH264;
            // The task is not awaited; the agent's answer arrives as a VideoStart message, which
            // OnVideoStart handles.
            _session.RequestCodecAsync("h264");
        }

        // Cleared first because Attach runs again on every agent switch, and the new agent's
        // monitor count can differ.
        MonitorBar.Children.Clear();                                      // 모니터 버튼 재구성
        BuildMonitorButtons();
        XferText.Text = "";
        // Reset so the next window activation pushes the local clipboard to the newly attached
        // agent.
        _lastClipSent = "";
    }

    private void Detach()
    {
        // A local copy, so that every unsubscribe below targets the same session.
        var session = _session;
        if (session == null) return;
        session.FrameReceived -= OnFrame;
        if (_h264Active)
        {
            session.VideoStartReceived -= OnVideoStart;
            session.H264Received       -= OnH264;
            session.RequestCodecAsync("jpeg");
            _h264Active = false;
        }
        _decoder?.Dispose();
        _decoder = null;
        // Clearing the surface turns any decoded frame still queued on the dispatcher into a
        // no-op.
        _surface = null;
        session.ReleaseFullScreen();                                      // 전체화면 강제 풀 끝.
        StopSound();
    }

    private void PrevAgent_Click(object sender, RoutedEventArgs e) => SwitchAgent(-1);
    private void NextAgent_Click(object sender, RoutedEventArgs e) => SwitchAgent(1);

    private void SwitchAgent(int dir)
    {
        var next = _neighbor?.Invoke(_session, dir);
        // The neighbour function can return the current session, for example when only one agent
        // exists; that case counts as having no other device.
        if (next == null || ReferenceEquals(next, _session))
        {
            XferText.Text = "전환할 다른 기기가 없습니다.";
            return;
        }
        // The old session's handlers, H.264 mode and sound must be released before the new
        // session's handlers are attached.
        Detach();
        Attach(next);
    }

    /// <summary>원격 PC의 모니터가 둘 이상이면 모니터마다 전환 버튼을 만든다.</summary>
    private void BuildMonitorButtons()
    {
        // Without stats the count falls back to 1, and a single monitor gets no buttons.
        int count = _session.LatestStats?.MonitorCount ?? 1;
        if (count <= 1) return;
        for (int i = 0; i < count; i++)
        {
            // Copy of the loop variable for the click closure, so each button keeps its own
            // 0-based index while its label is 1-based; for example, i = 1 gives the label 모니터2
            // and index 1.
            int idx = i;
            var b = new Button
            {
                Content = $"모니터{i + 1}",
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 4, 0),
                BorderThickness = new Thickness(0),
            };
            b.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ThemeBtnBg");
            b.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "ThemeFg");
            b.Click += (_, _) =>
            {
                _ = _session.SelectMonitorAsync(idx);
                XferText.Text = $"모니터 {idx + 1} 로 전환.";
            };
            MonitorBar.Children.Add(b);
        }
    }

    // ── 화면 표시 ───────────────────────────────────────────────────

    private void OnFrame(byte[] jpeg)
    {
        // Frames arrive off the UI thread, so the handler re-posts itself to the dispatcher and
        // returns.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnFrame(jpeg)); return; }
        try
        {
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(jpeg);
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;                   // 스트림 닫은 뒤에도 사용
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            Screen.Source = bmp;
            // The first frame that decodes successfully hides the waiting overlay.
            if (Waiting.Visibility == Visibility.Visible) Waiting.Visibility = Visibility.Collapsed;
        }
        catch { /* 손상된/조각난 프레임 — 다음 프레임을 기다림 */ }
    }

    private void OnVideoStart(VideoStartMessage start)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Any previous decoder is disposed on every VideoStart, so a new resolution rebuilds
            // both the decoder and the surface.
            _decoder?.Dispose();
            _decoder = null;
            // For a non-H.264 codec, _decoder stays null and OnH264 ignores chunks, so only the
            // JPEG path through OnFrame draws.
            if (!start.Codec.Equals("h264", StringComparison.OrdinalIgnoreCase)) return;
            _decoder = H264Decoder.TryCreate(start.Width, start.Height, msg => XferText.Text = msg);
            // If no decoder can be created, the agent is asked to fall back to JPEG; the callback
            // above shows decoder messages in XferText.
            if (_decoder == null) { _ = _session.RequestCodecAsync("jpeg"); return; }
            _decoder.FrameDecoded += OnDecoded;
            // Same size as the stream and in Bgra32 format, so each decoded buffer fills the
            // surface exactly.
            _surface = new WriteableBitmap(start.Width, start.Height, 96, 96, PixelFormats.Bgra32, null);
            Screen.Source = _surface;
            XferText.Text = $"H.264 {start.Encoder} · {start.Width}×{start.Height}";
        });
    }

    /// <summary>
    /// Called on the session's thread; chunks that arrive before a decoder exists are dropped.
    /// </summary>
    private void OnH264(byte[] chunk) => _decoder?.Feed(chunk);

    private void OnDecoded(byte[] bgra)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_surface == null) return;
            try
            {
                // The stride is width × 4 bytes per BGRA pixel, so a 1920-wide frame has 7680-byte
                // rows. The whole surface is overwritten on each frame, and a failed write just
                // skips that frame.
                _surface.WritePixels(new Int32Rect(0, 0, _surface.PixelWidth, _surface.PixelHeight),
                    bgra, _surface.PixelWidth * 4, 0);
                if (Waiting.Visibility == Visibility.Visible) Waiting.Visibility = Visibility.Collapsed;
            }
            catch { }
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>View 좌표 → 원격 화면 비례 좌표(0..65535).</summary>
    private (ushort x, ushort y) Normalize(Point p)
    {
        // Uses the rendered size of the Screen element, so the scaling follows the displayed image
        // rather than the remote resolution.
        double w = Screen.ActualWidth, h = Screen.ActualHeight;
        // For example, X = 400 in an 800-wide view gives 32767.5, which the cast below truncates
        // to 32767; a zero size yields 0.
        double x = w > 0 ? p.X / w * 65535.0 : 0;
        double y = h > 0 ? p.Y / h * 65535.0 : 0;
        // Clamping keeps positions outside the element, such as while dragging, inside the ushort
        // range.
        return ((ushort)Math.Clamp(x, 0, 65535), (ushort)Math.Clamp(y, 0, 65535));
    }

    // ── 클립보드 / 파일 ──────────────────────────────────────────────

    private void SendClip_Click(object sender, RoutedEventArgs e)
    {
        string text = ClipboardSafe.GetTextOrEmpty();
        if (string.IsNullOrEmpty(text))
        {
            XferText.Text = "클립보드에 텍스트가 없습니다.";
            return;
        }
        // Recorded so that OnActivated does not push the same text again.
        _lastClipSent = text;
        _ = _session.SendClipboardAsync(text);
        XferText.Text = "클립보드를 원격으로 보냈습니다 — 원격 화면에서 붙여넣기(Ctrl+V).";
    }

    /// <summary>이 창이 다시 활성화될 때(원격 창을 잠시 보던 것에서 돌아온 경우) 로컬 클립보드를 원격으로 보낸다.</summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (_session == null) return;
        string text = ClipboardSafe.GetTextOrEmpty();
        // An empty clipboard, or text that was already sent, is not pushed.
        if (string.IsNullOrEmpty(text) || text == _lastClipSent) return;
        _lastClipSent = text;
        _ = _session.SendClipboardAsync(text);
        XferText.Text = "클립보드 동기화됨 — 원격에서 붙여넣기(Ctrl+V).";
    }

    /// <summary>원격 PC로 파일 보내기 — 선택 즉시 백그라운드 전송, 진행률을 표시.</summary>
    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "원격 PC로 보낼 파일 선택" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            long total = new FileInfo(dlg.FileName).Length;
            // Progress reports run on the UI thread. Math.Max avoids dividing by zero for an empty
            // file; for example, 512 of 2048 bytes shows 25%.
            var progress = new Progress<long>(sent => XferText.Text = $"전송 중... {sent * 100 / Math.Max(1L, total)}% ({sent:N0}/{total:N0})");
            XferText.Text = "파일 전송 시작...";
            // Awaited, so the completion message appears only after the send finishes, and any
            // failure reaches the catch below.
            await _session.SendFileAsync(dlg.FileName, progress);
            XferText.Text = $"전송 완료: {Path.GetFileName(dlg.FileName)} → 원격 바탕화면\\QuaviTec_받은파일";
        }
        catch (Exception ex) { XferText.Text = $"파일 전송 실패: {ex.Message}"; }
    }

    /// <summary>원격 PC의 파일 탐색기 — 위치로 이동·열기와 받기·보내기.</summary>
    private void FileExplorer_Click(object sender, RoutedEventArgs e)
    {
        // Non-modal and owned by this window; it receives the session that is current at the
        // moment of the click.
        new FileExplorerWindow(_session) { Owner = this }.Show();
    }

    // ── 소리(원격 PC → 이 PC 스피커).
    private void Sound_Click(object sender, RoutedEventArgs e)
    {
        // The first click creates the player and subscribes to the audio events; the next click
        // calls StopSound.
        if (!_soundOn)
        {
            _soundOn = true;
            _player = new AudioPlayer();
            _session.AudioFormatReceived += OnAudioFormat;
            _session.AudioReceived += OnAudio;
            // The player starts only when the agent's format message arrives.
            _ = _session.SendAudioModeAsync(true);
            SoundBtn.Content = "🔇 소리 끄기";
        }
        else StopSound();
    }

    private void OnAudioFormat(AudioStartMessage f) =>
        Dispatcher.BeginInvoke(() => _player?.Start(f.SampleRate, f.Channels));

    /// <summary>
    /// PCM goes to the player straight from the session's thread, and is ignored once the player
    /// has been cleared.
    /// </summary>
    private void OnAudio(byte[] pcm) => _player?.Feed(pcm);

    private void StopSound()
    {
        // Lets Detach call StopSound unconditionally; when sound is off, nothing is sent or
        // unsubscribed.
        if (!_soundOn) return;
        _soundOn = false;
        _ = _session.SendAudioModeAsync(false);
        _session.AudioFormatReceived -= OnAudioFormat;
        _session.AudioReceived -= OnAudio;
        _player?.Dispose();
        _player = null;
        SoundBtn.Content = "🔊 소리 켜기";
    }

    // ── 시스템(재부팅/종료) — 실행 전 확인 ─────

    private void Reboot_Click(object sender, RoutedEventArgs e) => ConfirmSystem("reboot", "재부팅");
    private void Shutdown_Click(object sender, RoutedEventArgs e) => ConfirmSystem("shutdown", "종료");

    /// <summary>
    /// command is the string sent to the agent, and label is the word shown to the user.
    /// </summary>
    private void ConfirmSystem(string command, string label)
    {
        var r = MessageBox.Show(this, $"원격 PC(슬롯 {_session.Slot})를 {label}할까요?", $"원격 {label}",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (r != MessageBoxResult.Yes) return;
        _ = _session.SendSystemCommandAsync(command);
        XferText.Text = $"{label} 명령을 보냈습니다.";
    }

    // ── 입력 전송 ───────────────────────────────────────────────────

    private void Send(InputEvent e) => _ = SendSafeAsync(e);

    /// <summary>
    /// Fire-and-forget wrapper that swallows send failures, such as a dropped connection, so the
    /// input handlers never throw.
    /// </summary>
    private async Task SendSafeAsync(InputEvent e)
    {
        try { await _session.SendInputAsync(e); }
        catch { /* 연결 끊김 — 표시만 유지 */ }
    }

    private void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        var (x, y) = Normalize(e.GetPosition(Screen));
        Send(InputEvent.Move(x, y));
    }

    private void Screen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Takes keyboard focus so that later key events reach this window's preview handlers.
        Focus();
        var (x, y) = Normalize(e.GetPosition(Screen));
        Send(InputEvent.MouseButton(ToButton(e.ChangedButton), true, x, y));
    }

    private void Screen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        var (x, y) = Normalize(e.GetPosition(Screen));
        Send(InputEvent.MouseButton(ToButton(e.ChangedButton), false, x, y));
    }

    private void Screen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var (x, y) = Normalize(e.GetPosition(Screen));
        // The wheel delta is forwarded unchanged, typically ±120 per notch.
        Send(InputEvent.Scroll((short)e.Delta, x, y));
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Converts the WPF key to a Windows virtual-key code for the agent.
        Send(InputEvent.Key((ushort)KeyInterop.VirtualKeyFromKey(RealKey(e)), true));
        // Marked handled so local controls do not also act on the key, for example through Tab
        // navigation or button activation.
        e.Handled = true;
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        base.OnPreviewKeyUp(e);
        Send(InputEvent.Key((ushort)KeyInterop.VirtualKeyFromKey(RealKey(e)), false));
        e.Handled = true;
    }

    // Alt 조합에서 실제 키는 SystemKey 로 옴.
    private static Key RealKey(KeyEventArgs e) => e.Key == Key.System ? e.SystemKey : e.Key;

    /// <summary>
    /// Any other button, including the extra X buttons, is sent as Left.
    /// </summary>
    private static MouseButtonId ToButton(MouseButton b) => b switch
    {
        MouseButton.Right => MouseButtonId.Right,
        MouseButton.Middle => MouseButtonId.Middle,
        _ => MouseButtonId.Left,
    };
}
