using System.IO;
using System.Net.NetworkInformation;
using QuaviTec.Core;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;
using QuaviTec.Core.Update;

namespace QuaviTec.Server.Agent;

/// <summary>
/// 인증을 마친 연결 하나에서 콘솔(AgentSession)의 모든 요청에 답한다 — 연결이 끝나거나 ct 가 취소될 때까지.
/// 생존 신호·사용량·화면을 보내고, 파일·클립보드·입력·시스템·소리·업데이트 요청을 처리한다.
/// </summary>
public sealed class AgentConnection
{
    /// <summary>업데이트가 설치될 프로그램 폴더(테스트는 임시 폴더로 바꾼다).</summary>
    internal static string AppDir { get; set; } = AppContext.BaseDirectory;

    private readonly FrameStream _fs;
    private readonly AgentConfig _cfg;
    private readonly Action<string> _log;
    private readonly HashSet<string> _failed = [];
    private CancellationToken _ct;
    private volatile bool _full;
    private volatile int _monitor, _thumbMs = 500, _thumbQuality = 60;
    private FileStream? _upload;
    private AgentAudio? _audio;
    private UpdateOfferMessage? _offer;
    private FileStream? _update;
    private string? _updatePath;
    private long _updateGot;

    public AgentConnection(FrameStream fs, AgentConfig cfg, Action<string> log) { _fs = fs; _cfg = cfg; _log = log; }

    public async Task RunAsync(CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ct = cts.Token;
        var loops = new[] { Task.Run(StatusLoopAsync), Task.Run(ScreenLoopAsync) };
        try
        {
            while (await _fs.ReadFrameAsync(_ct) is { } frame) await HandleAsync(frame);
            _log("콘솔이 연결을 닫았습니다.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { _log("콘솔과의 연결이 끊겼습니다: " + ex.Message); }
        catch { /* 취소됨 */ }
        finally
        {
            cts.Cancel();
            _audio?.Dispose();
            _upload?.Dispose();
            DropUpdate();
            await Task.WhenAll(loops);
        }
    }

    private async Task HandleAsync(Frame f)
    {
        switch (f.Type)
        {
            case FrameType.Input:
                Try("입력 전달", () => AgentDevice.Inject(InputEvent.Decode(f.Payload), _monitor));
                break;
            case FrameType.FileChunk:
                try { _upload?.Write(f.Payload); }
                catch (Exception ex) { _log($"파일 받기 실패({_upload!.Name}): {ex.Message}"); _upload.Dispose(); _upload = null; }
                break;
            case FrameType.UpdateChunk when _update is not null:
                try
                {
                    _update.Write(f.Payload);
                    _updateGot += f.Payload.Length;
                    await StatusAsync("receiving");
                }
                catch (Exception ex) { await StatusAsync("error", ex.Message); DropUpdate(); }
                break;
            case FrameType.Control:
                await HandleAsync(ControlMessage.TryParse(f.Payload));
                break;
        }
    }

    private async Task HandleAsync(ControlMessage? msg)
    {
        switch (msg)
        {
            case FileListRequestMessage r: _ = Task.Run(() => SendAsync(ListFiles(r))); break;
            case FileOpRequestMessage r: _ = Task.Run(() => SendAsync(FileOp(r))); break;
            case FileDownloadRequestMessage r: _ = Task.Run(() => SendFileAsync(r)); break;
            case FileStartMessage s: StartUpload(s); break;
            case FileEndMessage:
                if (_upload is not null) _log("파일 받음: " + _upload.Name);
                _upload?.Dispose();
                _upload = null;
                break;
            case ClipboardMessage c: Try("클립보드", () => AgentDevice.SetClipboard(c.Text)); break;
            case SystemCommandMessage c: Try("시스템 명령", () => AgentDevice.Power(c.Command)); break;
            case SelectMonitorMessage m: _monitor = m.Index; break;
            case ScreenModeMessage m: _full = m.Full; break;
            case ThumbParamsMessage t:
                _thumbMs = Math.Max(50, t.IntervalMs);
                _thumbQuality = Math.Clamp(t.Quality, 1, 100);
                break;
            case AudioModeMessage a: await SetAudioAsync(a.On); break;
            case UpdateOfferMessage o: await OfferAsync(o); break;
            case UpdateApplyMessage: await ApplyAsync(); break;
        }
    }

    // ===== 생존 신호·사용량·화면 =====
    private async Task StatusLoopAsync()
    {
        try
        {
            while (!_ct.IsCancellationRequested)
            {
                await SendAsync(Stats());
                await SendAsync(new HeartbeatMessage());
                await Task.Delay(TimeSpan.FromSeconds(QuaviTecProtocol.HeartbeatSeconds), _ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private SystemStatsMessage Stats()
    {
        var monitors = Try("모니터 정보", AgentDevice.Monitors);
        var screen = monitors?.ElementAtOrDefault(Math.Clamp(_monitor, 0, monitors.Count - 1)) ?? default;
        var (cpu, used, total) = Try("CPU·메모리", AgentDevice.CpuRam);
        var mac = Try("MAC", () => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetPhysicalAddress().GetAddressBytes()).FirstOrDefault(b => b.Length == 6));
        return new SystemStatsMessage
        {
            ConfigName = string.IsNullOrWhiteSpace(_cfg.ConfigName) ? null : _cfg.ConfigName,
            CpuPercent = cpu, RamUsedBytes = used, RamTotalBytes = total,
            DiskFreeBytes = Try("디스크", () => new DriveInfo(Path.GetPathRoot(AppDir)!).AvailableFreeSpace),
            MonitorCount = monitors?.Count ?? 0, ScreenWidth = screen.Width, ScreenHeight = screen.Height,
            UptimeSeconds = Environment.TickCount64 / 1000,
            Mac = mac is null ? null : string.Join("-", mac.Select(b => b.ToString("X2"))),
            AppVersion = AppVersion.Current,
            CanH264 = false, // 이 에이전트는 JPEG 로만 보낸다
        };
    }

    /// <summary>작은 그림 간격·화질로, 콘솔이 전체화면으로 보는 동안은 높은 화질로 고른 모니터를 보낸다.</summary>
    private async Task ScreenLoopAsync()
    {
        try
        {
            while (!_ct.IsCancellationRequested)
            {
                var full = _full;
                var jpeg = Try("화면 캡처", () => AgentDevice.CaptureJpeg(_monitor, full ? 85 : _thumbQuality, full ? 0 : 960));
                if (jpeg is not null) await WriteAsync(FrameType.Video, jpeg);
                await Task.Delay(full ? 100 : _thumbMs, _ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    // ===== 파일 =====
    private static FileListResponseMessage ListFiles(FileListRequestMessage r)
    {
        try
        {
            if (string.IsNullOrEmpty(r.Path))
                return new() { RequestId = r.RequestId, Ok = true, Entries = DriveInfo.GetDrives()
                    .Where(d => d.IsReady).Select(d => new FileEntry { Name = d.Name, IsDir = true }).ToList() };
            var dir = new DirectoryInfo(r.Path);
            var entries = dir.EnumerateFileSystemInfos().Select(i => new FileEntry
            {
                Name = i.Name, IsDir = i is DirectoryInfo, Size = i is FileInfo fi ? fi.Length : 0,
                ModifiedUnixMs = new DateTimeOffset(i.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
            }).ToList();
            return new() { RequestId = r.RequestId, Ok = true, Path = dir.FullName, Entries = entries };
        }
        catch (Exception ex) { return new() { RequestId = r.RequestId, Ok = false, Error = ex.Message }; }
    }

    private static FileOpResultMessage FileOp(FileOpRequestMessage r)
    {
        try
        {
            switch (r.Op)
            {
                case "rename":
                    var dest = Path.Combine(Path.GetDirectoryName(r.Path)!, r.NewName ?? throw new ArgumentException("새 이름이 없습니다."));
                    if (Directory.Exists(r.Path)) Directory.Move(r.Path, dest); else File.Move(r.Path, dest);
                    break;
                case "delete":
                    if (Directory.Exists(r.Path)) Directory.Delete(r.Path, true);
                    else if (File.Exists(r.Path)) File.Delete(r.Path);
                    else throw new FileNotFoundException("없는 항목입니다: " + r.Path);
                    break;
                case "newfolder":
                    Directory.CreateDirectory(r.NewName is null ? r.Path : Path.Combine(r.Path, r.NewName));
                    break;
                default: throw new NotSupportedException("알 수 없는 작업: " + r.Op);
            }
            return new() { RequestId = r.RequestId, Ok = true };
        }
        catch (Exception ex) { return new() { RequestId = r.RequestId, Ok = false, Error = ex.Message }; }
    }

    private async Task SendFileAsync(FileDownloadRequestMessage r)
    {
        FileStream input;
        try { input = File.OpenRead(r.Path); }
        catch (Exception ex)
        {
            await SendAsync(new FileDownStartMessage { RequestId = r.RequestId, Ok = false, Error = ex.Message });
            return;
        }
        string? error = null;
        await using (input)
        {
            await SendAsync(new FileDownStartMessage { RequestId = r.RequestId, Ok = true, Name = Path.GetFileName(r.Path), Size = input.Length });
            try
            {
                var buf = new byte[64 * 1024];
                int n;
                while ((n = await input.ReadAsync(buf, _ct)) > 0)
                    await _fs.WriteFrameAsync(FrameType.FileChunk, buf.AsMemory(0, n), _ct);
            }
            catch (Exception ex) { error = ex.Message; }
        }
        await SendAsync(new FileDownEndMessage { RequestId = r.RequestId, Ok = error is null, Error = error });
    }

    /// <summary>보낼 폴더가 없으면 바탕화면의 QuaviTec_받은파일 에 받는다.</summary>
    private void StartUpload(FileStartMessage s)
    {
        _upload?.Dispose();
        _upload = null;
        var dir = string.IsNullOrEmpty(s.Dir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "QuaviTec_받은파일")
            : s.Dir;
        try
        {
            Directory.CreateDirectory(dir);
            _upload = File.Create(Path.Combine(dir, Path.GetFileName(s.Name)));
        }
        catch (Exception ex) { _log($"파일 받기 실패({s.Name}): {ex.Message}"); }
    }

    // ===== 소리: 16비트 PCM(리틀엔디언, 채널 교차) =====
    private async Task SetAudioAsync(bool on)
    {
        _audio?.Dispose();
        _audio = null;
        if (!on) return;
        var audio = Try("소리 캡처", () => new AgentAudio());
        if (audio is null) return;
        _audio = audio;
        await SendAsync(new AudioStartMessage { SampleRate = audio.Rate, Channels = audio.Channels });
        Try("소리 캡처", () => audio.Start(pcm => _ = WriteAsync(FrameType.Audio, pcm)));
    }

    // ===== 원격 업데이트 =====
    private async Task OfferAsync(UpdateOfferMessage o)
    {
        DropUpdate();
        if (!o.Force && !UpdatePackage.IsNewer(o.Version, AppVersion.Current))
        {
            await SendAsync(new UpdateStatusMessage { State = "skipped", Message = $"{o.Version} 은(는) 현재 버전보다 새롭지 않습니다.", CurrentVersion = AppVersion.Current });
            return;
        }
        _offer = o;
        try
        {
            _updatePath = Path.Combine(QuaviTecPaths.UpdateDir, $"recv-{Guid.NewGuid():N}.zip");
            _update = File.Create(_updatePath);
            await StatusAsync("receiving");
        }
        catch (Exception ex) { DropUpdate(); await StatusAsync("error", ex.Message); }
    }

    private async Task ApplyAsync()
    {
        if (_offer is not { } offer || _update is null) return; // 건너뛴 업데이트
        var zip = _updatePath!;
        try
        {
            _update.Dispose();
            _update = null;
            await StatusAsync("verifying");
            if (!string.Equals(UpdatePackage.Sha256(zip), offer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 이 맞지 않습니다 — 받은 파일이 손상되었습니다.");
            await StatusAsync("applying");
            UpdateApplier.Install(zip, AppDir);
            DropUpdate();
            await StatusAsync("restarting");
            await SendAsync(new UpdateStatusMessage { State = "done", Message = $"{offer.Version} 설치 완료", CurrentVersion = AppVersion.Current });
            _log($"업데이트 {offer.Version} 설치 — 다시 시작합니다.");
            UpdateApplier.Restart(AppDir, ["--auto", "--min"]); // PC 역할로 다시 뜬다(자동 실행과 같은 인자)
        }
        catch (Exception ex)
        {
            await StatusAsync("error", ex.Message);
            DropUpdate();
        }
    }

    private Task StatusAsync(string state, string? message = null) => SendAsync(new UpdateStatusMessage
    {
        State = state, ReceivedBytes = _updateGot, TotalBytes = _offer?.Size ?? 0, Message = message, CurrentVersion = AppVersion.Current,
    });

    private void DropUpdate()
    {
        _update?.Dispose();
        _update = null;
        _offer = null;
        _updateGot = 0;
        try { if (_updatePath is not null) File.Delete(_updatePath); } catch { }
        _updatePath = null;
    }

    // ===== 보내기·장치 호출 =====
    private Task SendAsync(ControlMessage msg) => WriteAsync(FrameType.Control, msg.ToUtf8());

    /// <summary>끊긴 연결에 쓰는 실패는 읽기 루프가 정리하므로 여기서는 삼킨다.</summary>
    private async Task WriteAsync(FrameType type, byte[] payload)
    {
        try { await _fs.WriteFrameAsync(type, payload, _ct); } catch { }
    }

    /// <summary>장치 호출 — 실패하면 종류마다 한 번만 기록하고 기본값을 돌려준다(가짜 값을 만들지 않는다).</summary>
    private T? Try<T>(string kind, Func<T> f)
    {
        try { return f(); }
        catch (Exception ex)
        {
            lock (_failed) if (_failed.Add(kind)) _log($"{kind} 실패: {ex.Message}");
            return default;
        }
    }

    private void Try(string kind, Action a) => Try(kind, () => { a(); return true; });
}
