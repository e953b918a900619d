/*
 * Shows the connected agents as selectable rows and pushes an update zip to them. The zip is
 * either built from the folder the running console executes from or picked from disk.
 * UsePackageAsync checks it, hashes it and records its path, hash, version and size in the package
 * fields. RefreshPlan, Deploy_Click and Publish_Click all read those fields and do nothing until a
 * package is loaded. Deploy_Click sends to the selected agents, at most three transfers at a time,
 * and each row shows the status messages its agent sends back. Publish_Click uploads the same
 * package through PassClient when a pass URL and access token were supplied.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using QuaviTec.Core;
using QuaviTec.Core.Licensing;
using QuaviTec.Core.Update;

namespace QuaviTec.Server;

/*
 * 콘솔에서 에이전트를 최신 버전으로 올리는 창.
 *
 * 명시 동의: 기본 전체 선택이어도 배포는 버튼을 누르고 확인해야 시작된다.
 * 받은 에이전트는 해시를 확인한 뒤에만 교체한다.
 */
public partial class UpdateDeployWindow : Window
{
    private readonly Action<string> _log;
    private readonly ObservableCollection<UpdateTarget> _targets = new();
    private readonly string? _passUrl;
    private readonly string? _accessToken;
    /// <summary>
    /// One client is shared by every window instance, and its 10-minute timeout leaves room for
    /// uploading a large package.
    /// </summary>
    private static readonly HttpClient UploadHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Null means no package is loaded. These four fields are assigned together, only after the
    /// content check and the hash have succeeded.
    /// </summary>
    private string? _packagePath;
    private string? _packageSha;
    private string _packageVersion = "";
    private long _packageSize;

    public UpdateDeployWindow(
        IEnumerable<AgentRow> rows,
        Action<string> log,
        string? passUrl = null,
        string? accessToken = null)
    {
        InitializeComponent();
        _log = log;
        _passUrl = passUrl;
        _accessToken = accessToken;

        foreach (AgentRow row in rows)
        {
            _targets.Add(new UpdateTarget(row));
        }

        TargetGrid.ItemsSource = _targets;
        // Setting IsChecked in code raises no Click, so SelectAll_Click does not run here; the
        // targets are already selected by their own default.
        SelectAllCheck.IsChecked = true;
        StatusText.Text = $"대상 {_targets.Count}대 · 이 콘솔은 v{AppVersion.Current}";
    }

    // ── 패키지 ────────────────────────────────────────────────────────────

    private async void Build_Click(object sender, RoutedEventArgs e)
    {
        string source = AppContext.BaseDirectory;
        string version = AppVersion.Current;
        // For version 1.2.3 this gives QuaviTec-1.2.3.zip inside the update directory.
        string outPath = Path.Combine(QuaviTecPaths.UpdateDir, $"QuaviTec-{version}.zip");
        SetBusy(true, "패키지를 만드는 중...");

        try
        {
            // Creating the zip runs off the UI thread. The finished file then goes through the
            // same checks as a picked one.
            await Task.Run(() => UpdatePackage.Create(source, outPath, version));
            await UsePackageAsync(outPath);
            // Bytes become megabytes with one decimal, so 52,428,800 bytes shows as 50.0 MB.
            _log($"업데이트 패키지 생성 — v{version} ({_packageSize / 1024.0 / 1024.0:0.0} MB)");
        }
        catch (Exception ex)
        {
            StatusText.Text = "패키지 생성 실패: " + ex.Message;
            MessageBox.Show(this, ex.Message, "패키지 생성 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // UsePackageAsync clears the busy state itself; this call covers a failure inside
            // Create.
            SetBusy(false, null);
        }
    }

    private async void Pick_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "QuaviTec 업데이트 패키지 선택",
            Filter = "QuaviTec 업데이트 패키지 (*.zip)|*.zip",
        };
        // ShowDialog returns a nullable bool, and both null and false count as cancel.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            await UsePackageAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusText.Text = "패키지를 쓸 수 없습니다: " + ex.Message;
            MessageBox.Show(this, ex.Message, "패키지 확인 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Any exception goes to the calling click handler. Because the fields are assigned only at the
    /// end, a rejected file leaves the previously loaded package in place.
    /// </summary>
    private async Task UsePackageAsync(string path)
    {
        SetBusy(true, "패키지 확인 중(SHA-256 계산)...");
        try
        {
            if (!UpdatePackage.ContainsApp(path))
            {
                throw new InvalidDataException("QuaviTec.exe 가 들어 있지 않습니다 — QuaviTec 업데이트 패키지가 아닙니다.");
            }

            string sha = await Task.Run(() => UpdatePackage.Sha256(path));
            UpdateManifest? manifest = UpdatePackage.ReadManifest(path);

            _packagePath = path;
            _packageSha = sha;
            // A zip without a manifest takes the console's own version, so a console at 2.0.1
            // labels it 2.0.1.
            _packageVersion = manifest?.Version ?? AppVersion.Current;
            _packageSize = new FileInfo(path).Length;

            PackageBox.Text = path;
            PackageInfo.Text =
                $"v{_packageVersion} · {_packageSize / 1024.0 / 1024.0:0.0} MB · SHA-256 {sha[..16]}…" +
                (manifest is null ? "   (표지가 없어 콘솔 버전으로 간주합니다)" : "");

            // Loading a package recomputes every row's selection and discards any choices made by
            // hand.
            RefreshPlan();
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// A row is selected when IsNewer reports the package version as newer than the row's version,
    /// or when force is on. A row whose version text does not parse is compared as 0.0.0. Rows that
    /// are not newer are labelled up to date even when force selects them.
    /// </summary>
    private void RefreshPlan()
    {
        if (_packagePath is null)
        {
            return;
        }

        bool force = ForceCheck.IsChecked == true;
        int selected = 0;
        foreach (UpdateTarget target in _targets)
        {
            bool newer = UpdatePackage.IsNewer(_packageVersion, target.CurrentVersionOrZero);
            target.Selected = newer || force;
            target.State = newer ? "대상" : "최신";
            if (target.Selected) selected++;
        }

        // The select-all box is checked only when every row ended up selected. With no rows, 0
        // equals 0, so it shows checked.
        SelectAllCheck.IsChecked = selected == _targets.Count;
        StatusText.Text = $"{_targets.Count}대 중 {selected}대가 배포 대상입니다.";
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate box reads as null and is treated as unchecked.
        bool value = SelectAllCheck.IsChecked == true;
        foreach (UpdateTarget target in _targets)
        {
            target.Selected = value;
        }
    }

    /// <summary>
    /// Toggling force recomputes the plan, which resets manual selections.
    /// </summary>
    private void Force_Click(object sender, RoutedEventArgs e) => RefreshPlan();

    // ── 배포 ──────────────────────────────────────────────────────────────

    private async void Deploy_Click(object sender, RoutedEventArgs e)
    {
        if (_packagePath is null || _packageSha is null)
        {
            MessageBox.Show(this, "먼저 패키지를 만들거나 선택하세요.", "업데이트 배포");
            return;
        }

        // The selection is copied once when the button is pressed, and force is read once for all
        // pushes.
        var selected = _targets.Where(t => t.Selected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "배포할 PC를 선택하세요.", "업데이트 배포");
            return;
        }

        bool force = ForceCheck.IsChecked == true;
        MessageBoxResult confirmed = MessageBox.Show(
            this,
            $"{selected.Count}대에 v{_packageVersion} 을 배포합니다.\n\n" +
            "각 PC는 패키지를 받아 해시를 확인한 뒤 스스로 교체하고 재시작합니다.\n" +
            "그동안 해당 PC의 원격 연결이 잠시 끊깁니다.\n\n진행할까요?",
            "업데이트 배포",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmed != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true, $"배포 중... 0/{selected.Count}");
        _log($"업데이트 배포 시작 — v{_packageVersion}, {selected.Count}대.");

        int done = 0;
        // The semaphore allows three concurrent transfers. PushAsync releases it before its
        // post-transfer wait, so that wait does not hold a slot.
        using var gate = new SemaphoreSlim(3);
        // PushAsync catches its own errors, so one failed agent does not stop the others, and
        // WhenAll finishes after every push.
        await Task.WhenAll(selected.Select(async target =>
        {
            await PushAsync(target, force, gate);
            // The atomic increment gives each finished push its own count, which is posted to the
            // status text.
            int count = Interlocked.Increment(ref done);
            Dispatcher.BeginInvoke(() => StatusText.Text = $"배포 중... {count}/{selected.Count}");
        }));

        SetBusy(false, null);
        // The count is the number selected, whatever each row's final state is.
        StatusText.Text = $"배포 완료 — {selected.Count}대에 v{_packageVersion} 을 보냈습니다. 재접속하면 버전이 갱신됩니다.";
        _log($"업데이트 배포 끝 — v{_packageVersion}, {selected.Count}대.");
    }

    private async Task PushAsync(UpdateTarget target, bool force, SemaphoreSlim gate)
    {
        // A row without a session is marked disconnected and skipped without taking a semaphore
        // slot.
        QuaviTec.Server.Net.AgentSession? session = target.Row.Session;
        if (session is null)
        {
            Dispatcher.BeginInvoke(() => target.State = "연결 끊김");
            return;
        }

        // The handler is a named local so the exact same delegate can be removed in finally. It
        // posts each status to the window's dispatcher before changing the row.
        void OnStatus(QuaviTec.Core.Protocol.UpdateStatusMessage status) =>
            Dispatcher.BeginInvoke(() => target.ApplyStatus(status));

        // The handler is subscribed before the transfer starts, so statuses sent during the upload
        // are also caught.
        session.UpdateStatusReceived += OnStatus;
        try
        {
            await gate.WaitAsync();
            try
            {
                target.State = "전송 중";
                target.Percent = 0;
                var progress = new Progress<long>(
                    sent => target.Percent = (int)(sent * 100 / Math.Max(1, _packageSize)));

                // Deploy_Click checked path and hash before starting, and the buttons stay
                // disabled while the pushes run.
                await session.PushUpdateAsync(_packagePath!, _packageVersion, _packageSha!, force, progress);
            }
            finally
            {
                // The slot is released even when the transfer throws, so waiting pushes can
                // proceed.
                gate.Release();
            }

            // 에이전트가 보내는 결과 상태를 받을 수 있도록 잠시 기다린다.
            await Task.Delay(TimeSpan.FromSeconds(15));
        }
        catch (Exception ex)
        {
            // A failure in the transfer or in the wait marks the row failed with the exception
            // text and writes a log line naming the slot.
            Dispatcher.BeginInvoke(() =>
            {
                target.State = "실패";
                target.Message = ex.Message;
            });
            _log($"슬롯 {target.Slot} 업데이트 실패: {ex.Message}");
        }
        finally
        {
            // After removal, late status messages from this session no longer reach the row.
            session.UpdateStatusReceived -= OnStatus;
        }
    }

    /// <summary>
    /// A null status leaves the text as it is, which lets callers write their own final message
    /// after clearing the busy state.
    /// </summary>
    private void SetBusy(bool busy, string? status)
    {
        DeployBtn.IsEnabled = !busy;
        BuildBtn.IsEnabled = !busy;
        PickBtn.IsEnabled = !busy;
        PublishBtn.IsEnabled = !busy;
        if (status is not null)
        {
            StatusText.Text = status;
        }
    }

    /// 올린 패키지를 서버에 게시한다.
    private async void Publish_Click(object sender, RoutedEventArgs e)
    {
        if (_packagePath is null || _packageSha is null)
        {
            StatusText.Text = "먼저 패키지를 만들거나 선택하세요.";
            return;
        }
        // Both values come from the constructor, so a window opened without them can never
        // publish.
        if (string.IsNullOrWhiteSpace(_passUrl) || string.IsNullOrWhiteSpace(_accessToken))
        {
            StatusText.Text = "로그인하고 켠 콘솔에서만 서버에 올릴 수 있습니다.";
            return;
        }

        SetBusy(true, "서버에 올리는 중... (파일이 커서 수십 초 걸릴 수 있습니다)");
        try
        {
            // A new PassClient is made for each click, but all of them share the static
            // long-timeout HttpClient.
            var client = new PassClient(_passUrl, UploadHttp);
            (bool ok, string error) = await client.UploadUpdateAsync(
                _accessToken, _packagePath, _packageVersion, _packageSha);

            // The upload reports failure through the returned pair, and the error text is shown as
            // it is.
            if (ok)
            {
                StatusText.Text = $"서버 게시 완료 — 이제 어느 PC 든 실행할 때 v{_packageVersion} 안내를 받습니다.";
                _log($"중앙 업데이트 게시 — v{_packageVersion} ({_packageSize / 1024.0 / 1024.0:0.0} MB)");
            }
            else
            {
                StatusText.Text = "서버 게시 실패: " + error;
            }
        }
        finally
        {
            SetBusy(false, null);
        }
    }
}

/// 배포 대상 한 줄. 에이전트가 보고한 진행 상태를 나타낸다.
public sealed class UpdateTarget : INotifyPropertyChanged
{
    public UpdateTarget(AgentRow row)
    {
        Row = row;
        // 재접속으로 행의 버전이 갱신되면 표시 버전도 갱신되도록 변경을 전달한다.
        // 약한 이벤트로 붙여, 오래 사는 행이 닫힌 창의 대상을 붙잡지 않게 한다.
        PropertyChangedEventManager.AddHandler(row, (_, args) =>
        {
            if (args.PropertyName == nameof(AgentRow.Version))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentVersion)));
            }
        }, nameof(AgentRow.Version));
    }
    public AgentRow Row { get; }
    public int Slot => Row.Slot;
    public string ConfigName => Row.ConfigName;
    public string? MachineName => Row.MachineName;
    public string CurrentVersion => Row.Version;

    /// 비교에 쓸 수 없는 버전 글자는 0.0.0 으로 보아 최신으로 거르지 않고 대상에 포함한다.
    public string CurrentVersionOrZero =>
        Version.TryParse(Row.Version, out _) ? Row.Version : "0.0.0";

    /// <summary>
    /// New rows start selected and in the waiting state.
    /// </summary>
    private bool _selected = true;
    public bool Selected { get => _selected; set => Set(ref _selected, value); }

    private string _state = "대기";
    public string State { get => _state; set => Set(ref _state, value); }

    private int _percent;
    public int Percent { get => _percent; set => Set(ref _percent, value); }

    private string _message = "";
    public string Message { get => _message; set => Set(ref _message, value); }

    /// <summary>
    /// Agent state codes become display labels, and an unknown code is shown unchanged. Only
    /// receiving, restarting and done change Percent, so other states keep the last value.
    /// </summary>
    public void ApplyStatus(QuaviTec.Core.Protocol.UpdateStatusMessage status)
    {
        State = status.State switch
        {
            "receiving" => "받는 중",
            "verifying" => "검증 중",
            "applying" => "적용 중",
            "restarting" => "재시작 중",
            "done" => "완료",
            "skipped" => "최신(건너뜀)",
            "error" => "오류",
            _ => status.State,
        };

        if (status.State == "receiving" && status.TotalBytes > 0)
        {
            // The product is computed in long before the cast, so receiving 3,000 of 12,000 bytes
            // gives 25.
            Percent = (int)(status.ReceivedBytes * 100 / status.TotalBytes);
        }
        else if (status.State is "restarting" or "done")
        {
            Percent = 100;
        }

        // A blank message keeps the previous one, so an earlier error text stays visible.
        if (!string.IsNullOrWhiteSpace(status.Message))
        {
            Message = status.Message;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An assignment that leaves the value unchanged raises no PropertyChanged. The property name
    /// is filled in by CallerMemberName.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value))
        {
            return;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
