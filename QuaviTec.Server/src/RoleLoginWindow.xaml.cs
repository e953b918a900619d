/*
 * Start screen that lets the user choose between running as the console (manager) or as a client
 * agent, followed by small static helpers used around startup. A console login authenticates
 * through PassClient, copies the account limits into ServerConfig and then fetches the account
 * pairing key. A client connect takes either a manually typed key or logs in and fetches one, then
 * writes a single auto-discover endpoint into AgentConfig. Every successful path stores the chosen
 * mode with RoleStore and closes the window, so the caller reads Mode, Account and AccessToken
 * afterwards. RoleStore and ExitMarker keep tiny files in the data folder. Autostart edits the
 * per-user Run registry value. SingleInstance coordinates processes through a named mutex and a
 * named event.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using QuaviTec.Core.Licensing;
using QuaviTec.Core.Net;
using QuaviTec.Server.Agent;
using QuaviTec.Server.Net;

using System.Collections.Generic;
namespace QuaviTec.Server
{
    /// <summary>
    /// 시작 화면 — 콘솔 역할과 클라이언트 역할을 한 창에서 고른다.
    /// 콘솔(매니저) 로그인은 calriren-pass 아이디·비밀번호로 계정을 확인한다.
    /// </summary>
    public partial class RoleLoginWindow : Window
    {
        /// <summary>
        /// Static, so one HttpClient with a 20-second timeout is shared by every instance of this
        /// window.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private readonly ServerConfig _serverCfg;
        private readonly PassClient _pass;
        private readonly AgentConfig _agentCfg = AgentConfig.Load();
        /// <summary>
        /// Flipped by ManualKey_Click; Connect_Click uses it to decide whether the key comes from
        /// KeyBox or from an account login.
        /// </summary>
        private bool _manualKeyMode;

        public StartMode Mode { get; private set; }
        /// <summary>콘솔 로그인 성공 시 채워진다(Server 모드). 오프라인/스킵이면 null.</summary>
        public PassAccount? Account { get; private set; }
        public string? AccessToken { get; private set; }

        public RoleLoginWindow(ServerConfig serverCfg)
        {
            InitializeComponent();
            Title = $"QuaviTec v{Core.Update.AppVersion.Current}";
            _serverCfg = serverCfg;
            _pass = new PassClient(serverCfg.PassUrl, Http);

            // 매니저 번호는 최대 8개 — 설정된 매니저 세션 수가 있으면 그만큼으로 줄인다.
            var maxManagers = serverCfg.ManagerSessions > 0
                ? Math.Min(serverCfg.ManagerSessions, 8) : 8;
            // Example: with ManagerSessions = 3 and a saved ManagerNo of 5, the list holds 1–3 and
            // 5 is out of range, so 1 is selected; with ManagerSessions = 0 the list holds 1–8.
            for (int i = 1; i <= maxManagers; i++) ManagerNoBox.Items.Add(i);
            var savedNo = serverCfg.ManagerNo >= 1 ? serverCfg.ManagerNo : 1;
            ManagerNoBox.SelectedItem = savedNo <= maxManagers ? savedNo : 1;
            if (ManagerNoBox.SelectedIndex < 0) ManagerNoBox.SelectedIndex = 0;

            // 아이디 저장 설정 복원 — 켜져 있을 때만 채운다(비밀번호는 저장하지 않는다).
            SaveIdCheck.IsChecked = serverCfg.SaveLoginId;
            if (serverCfg.SaveLoginId) IdBox.Text = serverCfg.AccountUsername;

            // 페어링 키는 계정에서 받아오지만, 수동 입력 폴백을 위해 바인딩은 유지한다.
            KeyBox.Text = _agentCfg.PairingKey;
            NameBox.Text = _agentCfg.ConfigName;
            ClientIdBox.Text = _agentCfg.AccountUsername;
            SlotBox.Text = _agentCfg.RequestedSlot.ToString();

            SelectRole(StartMode.Server);

            // 자동 업데이트 확인 — 결과는 상태 줄에 보여 준다.
            Loaded += (_, _) => UpdateChecker.CheckInBackground(this, serverCfg.PassUrl, line => StatusText.Text = line, true);
        }

        /// <summary>
        /// Swaps panel visibility and exchanges the theme brushes between the two role buttons.
        /// SetResourceReference is used so the highlight follows later theme toggles.
        /// </summary>
        private void SelectRole(StartMode role)
        {
            bool server = role == StartMode.Server;
            ServerPanel.Visibility = server ? Visibility.Visible : Visibility.Collapsed;
            ClientPanel.Visibility = server ? Visibility.Collapsed : Visibility.Visible;
            ServerRoleBtn.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                server ? "ThemeSurfaceBg" : "ThemeFieldBg");
            ClientRoleBtn.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                server ? "ThemeFieldBg" : "ThemeSurfaceBg");
            ServerRoleBtn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
                server ? "ThemeTitleFg" : "ThemeFgDim");
            ClientRoleBtn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
                server ? "ThemeFgDim" : "ThemeTitleFg");
            StatusText.Text = "";
            if (server) IdBox.Focus(); else ClientIdBox.Focus();
        }

        private void ServerRole_Click(object sender, RoutedEventArgs e) => SelectRole(StartMode.Server);
        private void ClientRole_Click(object sender, RoutedEventArgs e) => SelectRole(StartMode.Client);
        private void Theme_Click(object sender, RoutedEventArgs e) => ThemeManager.Toggle();

        private void SupportHost_Click(object sender, RoutedEventArgs e)
        {
            new SupportHostWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// The click and the Enter key in the password box share DoLoginAsync.
        /// </summary>
        private async void Login_Click(object sender, RoutedEventArgs e) => await DoLoginAsync();

        private async void Pw_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) await DoLoginAsync();
        }

        private async Task DoLoginAsync()
        {
            var id = IdBox.Text.Trim();
            var pw = PwBox.Password;
            if (id.Length == 0 || pw.Length == 0) { StatusText.Text = "아이디와 비밀번호를 입력하세요."; return; }

            // Set before the request because the number becomes the "mgr-N" device label. It
            // reaches disk only if one of the later Save calls runs.
            _serverCfg.ManagerNo = ManagerNoBox.SelectedItem is int n ? n : 1;

            LoginBtn.IsEnabled = false;
            StatusText.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "ThemeFgDim");
            StatusText.Text = "로그인 중...";
            // Each manager number logs in under its own label, e.g. "mgr-2".
            var result = await _pass.LoginAsync(id, pw, $"mgr-{_serverCfg.ManagerNo}");
            LoginBtn.IsEnabled = true;

            if (result.Ok)
            {
                Account = result.Account;
                AccessToken = result.AccessToken;
                // 아이디 저장 설정을 다음 실행에 대비해 기억한다.
                _serverCfg.SaveLoginId = SaveIdCheck.IsChecked == true;
                // entitlement 는 계정 권한 — 매니저 세션 상한 등 제한은 여기서 받아 적용해 둔다(다음 실행 대비).
                if (result.Account is { Entitlement: > 0 } account)
                {
                    _serverCfg.Entitlement = account.Entitlement;
                    _serverCfg.AccountUsername = account.Username;
                    // 계정의 매니저 세션 수가 있으면 그것을 상한으로 쓴다.
                    if (account.ManagerSessions > 0) _serverCfg.ManagerSessions = account.ManagerSessions;
                    _serverCfg.Save();
                }
                // 로그인만으로 이 콘솔에 계정별 페어링 키를 받아 적용한다(별도 키 입력 없음).
                await ApplyAccountPairingAsync(result);
                Mode = StartMode.Server;
                RoleStore.Save(Mode);
                Close();
            }
            else
            {
                // A fixed brush replaces the theme resource reference; the next attempt restores
                // the reference on the line that sets "ThemeFgDim".
                StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                StatusText.Text = result.DisplayMessage;
            }
        }

        /// <summary>
        /// 로그인으로 얻은 토큰으로 이 계정의 페어링 키를 받아 ServerConfig 에 반영한다.
        /// 구버전 서버면 알림 없이 기존 키를 유지하고, 그 밖의 실패는 알린다 — 로그인 자체는 성공.
        /// </summary>
        private async Task ApplyAccountPairingAsync(LoginResult result)
        {
            // Without a token the existing key is kept and nothing is shown.
            if (string.IsNullOrWhiteSpace(result.AccessToken)) return;
            var pairing = await _pass.GetPairingAsync(result.AccessToken);
            if (pairing.Ok && pairing.Info is { } info)
            {
                _serverCfg.PairingKey = info.PairingKey;
                _serverCfg.AccountUsername = info.Username;
                _serverCfg.Entitlement = info.Entitlement;
                _serverCfg.Save();
                return;
            }
            // Only an unsupported endpoint is silent; any other failure shows a warning with the
            // server message or the HTTP status, and the login still continues with the local key.
            if (pairing.NotSupported) return; // 구버전 서버 — 알림 없이 기존 키 유지
            MessageBox.Show(this,
                "계정 전용 페어링 키를 받지 못했습니다.\n"
                + (pairing.Message ?? $"HTTP {pairing.Status}")
                + "\n\n이 콘솔의 로컬 키로 시작합니다 — 계정별 격리는 적용되지 않습니다.",
                "계정 페어링", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Enters console mode without logging in, so Account and AccessToken stay null.
        /// </summary>
        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            Mode = StartMode.Server;
            RoleStore.Save(Mode);
            Close();
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            // 기본은 아이디·비밀번호로 계정 페어링 키를 받는다 —
            // 수동 입력이 열려 있으면 입력한 키를 쓴다.
            var managers = BuildManagers();
            // An empty key leaves the window open and nothing is saved; on the login path
            // FetchAccountKeyAsync has already written the reason to StatusText.
            var key = _manualKeyMode ? KeyBox.Text.Trim() : await FetchAccountKeyAsync();
            if (string.IsNullOrEmpty(key)) return;

            _agentCfg.Managers = managers;
            _agentCfg.ServerHost = managers[0].Host;
            if (managers[0].Port > 0) _agentCfg.ControlPort = managers[0].Port;
            _agentCfg.PairingKey = key;
            // A blank name falls back to this machine's name.
            _agentCfg.ConfigName = NameBox.Text.Trim().Length > 0 ? NameBox.Text.Trim() : Environment.MachineName;
            // Example: "12" gives 12; "0", "abc" or "10000" give 0, because only 1–9999 is
            // accepted.
            _agentCfg.RequestedSlot = int.TryParse(SlotBox.Text.Trim(), out var s) && s > 0 && s < 10000 ? s : 0;
            _agentCfg.Save();

            Mode = StartMode.Client;
            RoleStore.Save(Mode);
            Close();
        }

        private void ManualKey_Click(object sender, RoutedEventArgs e)
        {
            _manualKeyMode = !_manualKeyMode;
            ManualKeyPanel.Visibility = _manualKeyMode ? Visibility.Visible : Visibility.Collapsed;
            ConnectBtn.Content = _manualKeyMode ? "접속" : "로그인하고 접속";
            ManualKeyBtn.Content = _manualKeyMode ? "아이디·비밀번호로 로그인" : "로그인 없이 페어링 키로 접속";
            StatusText.Text = "";
            if (_manualKeyMode) KeyBox.Focus(); else ClientIdBox.Focus();
        }

        private void ClientPw_KeyDown(object sender, KeyEventArgs e)
        {
            // Runs the async void handler without awaiting it; it behaves exactly like pressing
            // the connect button.
            if (e.Key == Key.Enter) Connect_Click(this, new RoutedEventArgs());
        }

        /// <summary>클라이언트 로그인 — calriren-pass 아이디·비밀번호로 계정 페어링 키를 받는다.</summary>
        private async Task<string?> FetchAccountKeyAsync()
        {
            var id = ClientIdBox.Text.Trim();
            var pw = ClientPwBox.Password;
            if (id.Length == 0 || pw.Length == 0)
            {
                StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                StatusText.Text = "아이디와 비밀번호를 입력하세요.";
                return null;
            }

            ConnectBtn.IsEnabled = false;
            StatusText.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "ThemeFgDim");
            StatusText.Text = "로그인 중...";
            try
            {
                // The agent logs in with its own AgentId as the device label, unlike the console's
                // "mgr-N".
                var login = await _pass.LoginAsync(id, pw, _agentCfg.AgentId);
                if (!login.Ok || string.IsNullOrWhiteSpace(login.AccessToken))
                {
                    StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                    StatusText.Text = login.DisplayMessage;
                    return null;
                }
                var pairing = await _pass.GetPairingAsync(login.AccessToken);
                if (!pairing.Ok || pairing.Info is null)
                {
                    StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                    StatusText.Text = pairing.NotSupported
                        ? "이 서버는 아직 계정 키 발급을 지원하지 않습니다 — 아래에서 페어링 키로 접속하세요."
                        : "계정 키를 받지 못했습니다: " + (pairing.Message ?? $"HTTP {pairing.Status}");
                    return null;
                }
                // Stored only in memory here; Connect_Click saves it together with the rest of the
                // agent settings.
                _agentCfg.AccountUsername = pairing.Info.Username;
                return pairing.Info.PairingKey;
            }
            finally
            {
                // In finally, so the button is re-enabled on every return and also when a request
                // throws.
                ConnectBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// 자동 탐색 매니저 하나 — 같은 네트워크에서 찾지 못하면 릴레이(RelayHost)로 붙는다.
        /// </summary>
        private List<ManagerEndpoint> BuildManagers() =>
        [
            new ManagerEndpoint
            {
                // Always a single endpoint with ManagerId "0", relay settings and ControlPort
                // taken from the loaded agent config.
                AutoDiscover = true,
                UseRelay = true,
                RelayHost = _agentCfg.RelayHost,
                RelayPort = _agentCfg.RelayPort,
                ManagerId = "0",
                Port = _agentCfg.ControlPort,
                Label = "자동 (같은 네트워크 → 릴레이)",
            },
        ];
    }

    /// <summary>
    /// 최근에 선택한 시작 모드 저장.
    /// 파일이 없거나 읽지 못하면 None.
    /// </summary>
    public static class RoleStore
    {
        /// <summary>
        /// Re-evaluated on each access, so the location always comes from QuaviTecPaths.
        /// </summary>
        private static string Path => Core.QuaviTecPaths.DataFile("role.txt");

        public static void Save(StartMode mode)
        {
            // Write failures are swallowed; the mode simply isn't remembered.
            try { System.IO.File.WriteAllText(Path, mode.ToString()); } catch { /* best effort */ }
        }

        public static StartMode Load()
        {
            try
            {
                // A missing file, unparsable text or any I/O exception all yield StartMode.None.
                return System.IO.File.Exists(Path)
                       && Enum.TryParse<StartMode>(System.IO.File.ReadAllText(Path).Trim(), out var m)
                    ? m
                    : StartMode.None;
            }
            catch { return StartMode.None; }
        }
    }

    /// <summary>
    /// 종료 마커 — Set 으로 남기고, 다음 기동 때 Consume 으로 확인하며 지운다.
    /// </summary>
    public static class ExitMarker
    {
        private static string Path => Core.QuaviTecPaths.DataFile("client-exited.txt");

        public static void Set()
        {
            // The timestamp is written in round-trip "O" format, but Consume only checks that the
            // file exists.
            try { System.IO.File.WriteAllText(Path, DateTime.Now.ToString("O")); } catch { /* best effort */ }
        }

        /// <summary>마커가 있으면 지우고 true.</summary>
        public static bool Consume()
        {
            try
            {
                // Deleting the marker makes it one-shot: a second Consume returns false until Set
                // runs again.
                if (!System.IO.File.Exists(Path)) return false;
                System.IO.File.Delete(Path);
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>Windows 로그인 시 자동실행.</summary>
    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "QuaviTec";

        public static void SetEnabled(bool enabled)
        {
            try
            {
                if (enabled)
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
                    // Quotes the executable path so paths with spaces work, and adds the --auto
                    // and --min arguments for the logon launch.
                    key?.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --auto --min");
                }
                else
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
                    // A value that is already absent is not an error.
                    key?.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
            catch { /* OS 정책에서 막히면 조용히 무시 */ }
        }
    }

    /// <summary>
    /// 단일 실행 강제 — 이름 있는 mutex 로 본체를 잡고, 두 번째 실행은
    /// named event 로 떠 있는 본체의 창을 깨운 뒤 종료한다.
    /// </summary>
    public static class SingleInstance
    {
        private const string MutexName = @"Local\QuaviTec.Instance";
        private const string WakeName = @"Local\QuaviTec.Show";
        private static System.Threading.Mutex? _mutex;
        private static System.Threading.EventWaitHandle? _wake;

        /// <summary>
        /// 이 실행이 본체이면 true(mutex 소유), 이미 떠 있으면 false —
        /// 떠 있는 본체에 "창을 띄워라" 신호를 보내고 이 프로세스는 종료해야 한다.
        /// </summary>
        public static bool TryClaim()
        {
            try
            {
                // created is true only when this process made the mutex, and it then owns it. If
                // creating the mutex throws at all, the outer catch returns true and the process
                // runs as the primary instance.
                _mutex = new System.Threading.Mutex(true, MutexName, out bool created);
                if (created) return true;
                try
                {
                    // Signals the running instance through the event it created in ListenForShow.
                    using var wake = System.Threading.EventWaitHandle.OpenExisting(WakeName);
                    wake.Set();
                }
                catch (System.Threading.WaitHandleCannotBeOpenedException) { /* 본체가 아직 뜨는 중 — 깨울 것 없이 끝난다 */ }
                return false;
            }
            catch { return true; }
        }

        /// <summary>mutex 를 해제하고 버린다.</summary>
        public static void Release()
        {
            // ReleaseMutex throws when this thread doesn't own the mutex, for example in a
            // secondary instance; that exception is swallowed so Dispose still runs.
            try { _mutex?.ReleaseMutex(); } catch { /* ignore */ }
            try { _mutex?.Dispose(); } catch { /* ignore */ }
            _mutex = null;
        }

        /// <summary>이미 떠 있는 본체 전용 — "창 표시" 신호를 대기하는 스레드를 띄운다.</summary>
        public static void ListenForShow(Action onShow)
        {
            try
            {
                // AutoReset means each Set releases one WaitOne and then resets, so every second
                // launch triggers exactly one onShow.
                _wake = new System.Threading.EventWaitHandle(false,
                    System.Threading.EventResetMode.AutoReset, WakeName);
                // A background thread, so it does not keep the process alive at exit.
                var thread = new System.Threading.Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            _wake.WaitOne();
                            // onShow runs on this worker thread, so it must dispatch to the UI
                            // itself; any exception from the wait or the callback ends the loop
                            // for good.
                            onShow();
                        }
                        catch { break; }
                    }
                }) { IsBackground = true, Name = "QuaviTec single-instance wake" };
                thread.Start();
            }
            catch { /* best effort */ }
        }
    }
}
