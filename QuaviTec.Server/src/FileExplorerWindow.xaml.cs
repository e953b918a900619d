using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaviTec.Server.Net;

namespace QuaviTec.Server;

/// <summary>
/// 양방향 파일 탐색기 — 왼쪽은 이 PC, 오른쪽은 원격 PC. 폴더 열기·위로·경로 입력, 파일과 폴더 통째
/// 보내기/받기(FolderTransfer 의 계획대로), 이름 바꾸기·삭제·새 폴더. 빈 경로는 드라이브 목록이다.
/// 원격 작업은 대상의 전체 경로를 보낸다(rename 의 NewName 은 새 이름만, newfolder 는 만들 폴더의 전체 경로).
/// </summary>
public partial class FileExplorerWindow : Window
{
    private readonly AgentSession _session;
    private readonly Pane _local, _remote;
    private bool _busy;
    private long _total, _done;

    public FileExplorerWindow(AgentSession session)
    {
        InitializeComponent();
        _session = session;
        Title = $"파일 탐색기 — 슬롯 {session.Slot} · {session.MachineName}";
        _local = new Pane(LocalPathBox, LocalList, ListLocalAsync, LocalOpAsync);
        _remote = new Pane(RemotePathBox, RemoteList, ListRemoteAsync, RemoteOpAsync);
        Loaded += async (_, _) =>
        {
            await OpenAsync(_local, Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            await OpenAsync(_remote, "");
        };
    }

    /// <summary>한쪽 창 — 목록 읽기와 파일 작업만 이 PC/원격이 다르다.</summary>
    private sealed record Pane(TextBox Box, DataGrid List,
        Func<string, Task<(string Path, List<Entry> Entries)>> Read, Func<string, string, string?, Task> Op)
    {
        public string Path { get; set; } = "";
    }

    public sealed record Entry(string Name, bool IsDir, long Size, DateTime? Modified)
    {
        public string Display => (IsDir ? "📁 " : "📄 ") + Name;
        public string SizeText => IsDir ? "" : Size < 1024 ? $"{Size} B"
            : Size < 1 << 20 ? $"{Size / 1024.0:0.#} KB" : $"{Size / 1048576.0:0.#} MB";
        public string TimeText => Modified?.ToString("yyyy-MM-dd HH:mm") ?? "";
    }

    // ── 목록과 작업: 이 PC / 원격 ────────────────────────────────────────

    private static Task<(string, List<Entry>)> ListLocalAsync(string path) => Task.Run(() =>
    {
        if (path.Length == 0)
            return (path, DriveInfo.GetDrives().Select(d => new Entry(d.Name, true, 0, null)).ToList());
        var dir = new DirectoryInfo(path);
        var entries = dir.EnumerateDirectories().Select(d => new Entry(d.Name, true, 0, d.LastWriteTime))
            .Concat(dir.EnumerateFiles().Select(f => new Entry(f.Name, false, f.Length, f.LastWriteTime)))
            .ToList();
        return (dir.FullName, entries);
    });

    private async Task<(string, List<Entry>)> ListRemoteAsync(string path)
    {
        var resp = await _session.ListFilesAsync(path);
        if (!resp.Ok) throw new IOException(resp.Error ?? "원격 폴더를 읽지 못했습니다.");
        var entries = resp.Entries.Select(e => new Entry(e.Name, e.IsDir, e.Size,
            e.ModifiedUnixMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(e.ModifiedUnixMs).LocalDateTime : null)).ToList();
        return (resp.Path.Length > 0 ? resp.Path : path, entries);
    }

    private static Task LocalOpAsync(string op, string path, string? newName) => Task.Run(() =>
    {
        switch (op)
        {
            case "newfolder":
                Directory.CreateDirectory(path);
                break;
            case "delete":
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else File.Delete(path);
                break;
            case "rename":
                var to = Path.Combine(Path.GetDirectoryName(path)!, newName!);
                if (Directory.Exists(path)) Directory.Move(path, to);
                else File.Move(path, to);
                break;
        }
    });

    private async Task RemoteOpAsync(string op, string path, string? newName)
    {
        var result = await _session.FileOpAsync(op, path, newName);
        if (!result.Ok) throw new IOException(result.Error ?? "원격 작업이 실패했습니다.");
    }

    // ── 이동 ─────────────────────────────────────────────────────────────

    private Pane PaneOf(object sender) => (sender as FrameworkElement)?.Tag as string == "R" ? _remote : _local;

    private async Task OpenAsync(Pane pane, string path)
    {
        try
        {
            var (real, entries) = await pane.Read(path.Trim());
            pane.Path = real;
            pane.List.ItemsSource = entries.OrderByDescending(e => e.IsDir)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"열 수 없습니다: {ex.Message}";
        }
        pane.Box.Text = pane.Path;
    }

    private async void Path_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await OpenAsync(PaneOf(sender), ((TextBox)sender).Text);
    }

    private async void Up_Click(object sender, RoutedEventArgs e)
    {
        var pane = PaneOf(sender);
        await OpenAsync(pane, Path.GetDirectoryName(pane.Path) ?? "");
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var pane = PaneOf(sender);
        await OpenAsync(pane, pane.Path);
    }

    private async void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var pane = PaneOf(sender);
        if (pane.List.SelectedItem is Entry { IsDir: true } entry)
            await OpenAsync(pane, Path.Combine(pane.Path, entry.Name));
    }

    // ── 새 폴더 · 이름 바꾸기 · 삭제 ───────────────────────────────────────

    private async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        var pane = PaneOf(sender);
        if (pane.Path.Length == 0) { StatusText.Text = "먼저 폴더를 여세요."; return; }
        if (Prompt("새 폴더", "새 폴더") is not { } name) return;
        await RunOpAsync(pane, "newfolder", Path.Combine(pane.Path, name), null);
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        var pane = PaneOf(sender);
        if (pane.Path.Length == 0 || pane.List.SelectedItem is not Entry entry) { StatusText.Text = "바꿀 항목을 고르세요."; return; }
        if (Prompt("이름 바꾸기", entry.Name) is not { } name || name == entry.Name) return;
        await RunOpAsync(pane, "rename", Path.Combine(pane.Path, entry.Name), name);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        var pane = PaneOf(sender);
        var items = pane.List.SelectedItems.OfType<Entry>().ToList();
        if (pane.Path.Length == 0 || items.Count == 0) { StatusText.Text = "지울 항목을 고르세요."; return; }
        var where = pane == _remote ? "원격 PC" : "이 PC";
        var what = items.Count == 1 ? items[0].Name : $"{items[0].Name} 외 {items.Count - 1}개";
        if (MessageBox.Show(this, $"{where}에서 {what} 을(를) 지울까요?\n폴더는 안의 내용까지 모두 지워집니다.", "삭제",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        foreach (var item in items)
            if (!await RunOpAsync(pane, "delete", Path.Combine(pane.Path, item.Name), null, refresh: false)) break;
        await OpenAsync(pane, pane.Path);
    }

    private async Task<bool> RunOpAsync(Pane pane, string op, string path, string? newName, bool refresh = true)
    {
        var ok = true;
        try
        {
            await pane.Op(op, path, newName);
            StatusText.Text = $"완료: {Path.GetFileName(path)}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"실패: {Path.GetFileName(path)} — {ex.Message}";
            ok = false;
        }
        if (refresh) await OpenAsync(pane, pane.Path);
        return ok;
    }

    private string? Prompt(string title, string initial)
    {
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 0, 0, 10) };
        var ok = new Button { Content = "확인", IsDefault = true, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "취소", IsCancel = true, Padding = new Thickness(16, 4, 16, 4) };
        var win = new Window
        {
            Title = title, Owner = this, Width = 360, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(14),
                Children = { box, new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } } },
            },
        };
        win.SetResourceReference(BackgroundProperty, "ThemeSurfaceBg");
        ok.Click += (_, _) => win.DialogResult = true;
        win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        var name = win.ShowDialog() == true ? box.Text.Trim() : "";
        return name.Length > 0 ? name : null;
    }

    // ── 보내기 · 받기 ────────────────────────────────────────────────────

    private List<Entry>? TransferItems(Pane from)
    {
        var items = from.List.SelectedItems.OfType<Entry>().ToList();
        if (_busy) return null;
        if (_local.Path.Length == 0 || _remote.Path.Length == 0) { StatusText.Text = "양쪽 모두 폴더를 연 뒤에 옮기세요."; return null; }
        if (items.Count == 0) { StatusText.Text = "옮길 파일이나 폴더를 고르세요."; return null; }
        return items;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (TransferItems(_local) is not { } items) return;
        string localDir = _local.Path, remoteDir = _remote.Path;
        await RunTransferAsync("보내기", async () =>
        {
            var files = new List<FolderTransfer.UploadFile>();
            var emptyDirs = new List<string>();
            foreach (var item in items)
            {
                var local = Path.Combine(localDir, item.Name);
                if (!item.IsDir) { files.Add(new(local, remoteDir, item.Size)); continue; }
                var plan = await Task.Run(() => FolderTransfer.PlanUpload(local, Path.Combine(remoteDir, item.Name)));
                files.AddRange(plan.Files);
                emptyDirs.AddRange(plan.EmptyDirs);
            }
            _total = files.Sum(f => f.Size);
            foreach (var dir in emptyDirs) await RemoteOpAsync("newfolder", dir, null);
            foreach (var f in files)
            {
                var name = Path.GetFileName(f.LocalPath);
                await _session.SendFileAsync(f.LocalPath, f.RemoteDir, new Progress<long>(n => Report(name, n)));
                _done += f.Size;
            }
            return files.Count;
        });
        await OpenAsync(_remote, _remote.Path);
    }

    private async void Receive_Click(object sender, RoutedEventArgs e)
    {
        if (TransferItems(_remote) is not { } items) return;
        string localDir = _local.Path, remoteDir = _remote.Path;
        await RunTransferAsync("받기", async () =>
        {
            var files = new List<FolderTransfer.DownloadFile>();
            foreach (var item in items)
            {
                if (Path.GetFileName(item.Name) != item.Name) throw new IOException("원격 항목 이름이 올바르지 않습니다: " + item.Name);
                var remote = Path.Combine(remoteDir, item.Name);
                var local = Path.Combine(localDir, item.Name);
                if (!item.IsDir) { files.Add(new(remote, local, item.Size)); continue; }
                var plan = await FolderTransfer.PlanDownloadAsync(remote, local, _session.ListFilesAsync);
                foreach (var dir in plan.LocalDirs) Directory.CreateDirectory(dir);
                files.AddRange(plan.Files);
            }
            _total = files.Sum(f => f.Size);
            foreach (var f in files)
            {
                var name = Path.GetFileName(f.LocalPath);
                await _session.DownloadFileAsync(f.RemotePath, f.LocalPath,
                    new Progress<(long got, long total)>(p => Report(name, p.got)));
                _done += f.Size;
            }
            return files.Count;
        });
        await OpenAsync(_local, _local.Path);
    }

    private async Task RunTransferAsync(string label, Func<Task<int>> work)
    {
        _busy = true;
        SendBtn.IsEnabled = ReceiveBtn.IsEnabled = false;
        _total = _done = 0;
        Bar.Value = 0;
        StatusText.Text = $"{label} 준비 중...";
        try
        {
            var count = await work();
            Bar.Value = 100;
            StatusText.Text = $"{label} 완료 — 파일 {count}개, {_total / 1048576.0:0.0} MB";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"{label} 실패: {ex.Message}";
        }
        finally
        {
            _busy = false;
            SendBtn.IsEnabled = ReceiveBtn.IsEnabled = true;
        }
    }

    private void Report(string name, long fileBytes)
    {
        var done = _done + fileBytes;
        Bar.Value = _total > 0 ? Math.Min(100, done * 100.0 / _total) : 0;
        StatusText.Text = $"{name} — {done / 1048576.0:0.0} / {_total / 1048576.0:0.0} MB";
    }
}
