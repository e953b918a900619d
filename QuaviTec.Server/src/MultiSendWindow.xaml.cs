/*
 * Sends one chosen set of files to many agent sessions at once and shows each target's progress in
 * a grid. The constructor wraps every session in a MultiSendTarget. Pick_Click stores the selected
 * paths. Send_Click then runs SendToOneAsync for all targets concurrently and counts how many
 * succeeded. Each target sends the files in order and turns the bytes sent into one percentage of
 * the whole batch. Its Report method queues the row updates onto the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using QuaviTec.Server.Net;
using Microsoft.Win32;

using System.IO;
namespace QuaviTec.Server
{
    public partial class MultiSendWindow : Window
    {
        /// <summary>
        /// One row per session, bound to TargetGrid; rows persist across sends, so Succeeded must
        /// be reset per run.
        /// </summary>
        private readonly ObservableCollection<MultiSendTarget> _targets = new ObservableCollection<MultiSendTarget>();
        private readonly Action<string> _log;
        private string[] _files = Array.Empty<string>();
        /// <summary>
        /// Set for the whole of Send_Click; because the handler is async void, this flag is what
        /// stops a second click from starting an overlapping send.
        /// </summary>
        private bool _busy;

        public MultiSendWindow(IEnumerable<AgentSession> sessions, Action<string> log)
        {
            InitializeComponent();
            _log = log;
            foreach (var session in sessions) _targets.Add(new MultiSendTarget(session));
            TargetGrid.ItemsSource = _targets;
            StatusText.Text = $"대상 {_targets.Count}대 — 파일을 고르고 [전송 시작]을 누르세요.";
        }

        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "여러 PC 로 보낼 파일 선택",
                Multiselect = true,
            };
            if (dialog.ShowDialog(this) != true) return;
            _files = dialog.FileNames;
            // Sizes are read from disk here only for display; Send_Click reads them again.
            var totalBytes = _files.Sum(f => new FileInfo(f).Length);
            FilesBox.Text = $"{_files.Length}개 파일 · {totalBytes / 1024.0 / 1024.0:0.0} MB — "
                          + string.Join(", ", _files.Select(Path.GetFileName));
            StatusText.Text = "준비됨 — [전송 시작]을 누르면 모든 PC 에 동시에 나갑니다.";
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (_files.Length == 0) { StatusText.Text = "먼저 보낼 파일을 선택하세요."; return; }
            var remoteDir = string.IsNullOrWhiteSpace(RemoteDirBox.Text) ? null : RemoteDirBox.Text.Trim();
            // Clamped to at least 1 so the percentage divisions below cannot divide by zero when
            // every selected file is empty.
            var totalBytes = Math.Max(1, _files.Sum(f => new FileInfo(f).Length));
            _busy = true;
            SendBtn.IsEnabled = PickBtn.IsEnabled = false;
            StatusText.Text = $"{_targets.Count}대에 전송 중...";

            // 전체 PC 에 동시에 — 대상 PC 별로 파일 묶음을 끝까지 보냅니다.
            await Task.WhenAll(_targets.Select(t => SendToOneAsync(t, remoteDir, totalBytes)).ToList());

            // SendToOneAsync catches its own exceptions, so WhenAll completes normally and
            // failures appear only as Succeeded == false.
            var ok = _targets.Count(t => t.Succeeded);
            StatusText.Text = $"완료 — 성공 {ok}대 / 실패 {_targets.Count - ok}대";
            _log($"1:N 파일 전송 — 파일 {_files.Length}개 → 성공 {ok}/{_targets.Count}대");
            _busy = false;
            SendBtn.IsEnabled = PickBtn.IsEnabled = true;
        }

        private async Task SendToOneAsync(MultiSendTarget target, string? remoteDir, long totalBytes)
        {
            long doneBytes = 0;
            target.Succeeded = false; // 지난 전송의 결과가 이번 집계에 남지 않게
            try
            {
                foreach (var file in _files)
                {
                    // The offset is copied per file because Progress callbacks are posted and may
                    // run after doneBytes has already moved on. Example: files of 3 MB and 1 MB
                    // give a total of 4 MB; with 0.5 MB of the second file sent, (3 + 0.5) × 100 /
                    // 4 = 87%.
                    var fileBase = doneBytes;
                    target.Report("보내는 중", (int)(fileBase * 100 / totalBytes), Path.GetFileName(file));
                    var progress = new Progress<long>(sent =>
                        target.Report("보내는 중", (int)((fileBase + sent) * 100 / totalBytes), Path.GetFileName(file)));
                    await target.Session.SendFileAsync(file, remoteDir, progress);
                    doneBytes += new FileInfo(file).Length;
                }
                target.Succeeded = true;
                target.Report("✅ 완료", 100, remoteDir ?? "바탕화면\\QuaviTec_받은파일");
            }
            catch (Exception ex)
            {
                // The percentage shown on failure counts only files that finished completely.
                target.Report("❌ 실패", (int)(doneBytes * 100 / totalBytes), ex.Message);
            }
        }
    }

    /// <summary>1:N 대상 PC 한 대의 전송 상태.</summary>
    public sealed class MultiSendTarget : INotifyPropertyChanged
    {
        public MultiSendTarget(AgentSession session)
        {
            Session = session;
            Slot = session.Slot;
            // Prefers the configured name from the latest stats and falls back to the machine name
            // when no stats have arrived.
            Name = session.LatestStats?.ConfigName ?? session.MachineName;
            Machine = session.MachineName;
            _state = "대기";
            _message = "";
        }

        public AgentSession Session { get; }
        public int Slot { get; }
        public string Name { get; }
        public string Machine { get; }
        /// <summary>
        /// Read by Send_Click after all sends finish; it is written off the UI thread without
        /// notification, so the grid does not refresh from it.
        /// </summary>
        public bool Succeeded { get; set; }

        private string _state, _message;
        private int _percent;
        public string State { get => _state; private set => Set(ref _state, value); }
        public int Percent { get => _percent; private set => Set(ref _percent, value); }
        public string Message { get => _message; private set => Set(ref _message, value); }

        /// <summary>
        /// Callable from any thread; the update is queued with BeginInvoke and is dropped if there
        /// is no current Application.
        /// </summary>
        public void Report(string state, int percent, string message)
            => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                State = state;
                // Clamped so the progress bar never receives a value outside 0–100.
                Percent = Math.Clamp(percent, 0, 100);
                Message = message;
            }));

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Unchanged values raise no PropertyChanged, which keeps the frequent progress reports
            // from flooding the binding.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
