using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Server.Net;

/// <summary>
/// Agent 1개와의 제어 채널을 담당한다(접속 수만큼 인스턴스가 생긴다).
/// 영상·확성기 음성·입력·클립보드·시스템 제어·파일 공유를 모두 실제로 처리한다 — 클라이언트에서
/// 이어진 창이 이 객체에 데이터/주문을 요청하고, 이벤트로 결과를 돌려받는다.
/// </summary>
public sealed class AgentSession : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly FrameStream _fs;
    private volatile byte[]? _latestJpeg;
    public int Slot { get; }
    public string AgentId { get; }
    public string MachineName { get; }
    public string RemoteEndPoint { get; }

    /// <summary>가장 최근에 받은 시스템 사용량.</summary>
    public SystemStatsMessage? LatestStats { get; private set; }
    /// <summary>방금 받은 화면 JPEG(새 클라이언트가 창을 열 때 첫 화면을 즉시 보여주기 위해 캐시함).</summary>
    public byte[]? LatestJpeg => _latestJpeg;

    // ===== 받는 쪽에서 구독하는 이벤트(UI 스레드가 아닌 네트워크 스레드에서 올라올 수 있다 — 사용하는 쪽에서 Dispatcher 로 넘길 것) =====
    public event Action<byte[]>? FrameReceived;                 // 새 화면 JPEG
    public event Action<SystemStatsMessage>? StatsReceived;     // 사용량
    public event Action<AudioStartMessage>? AudioFormatReceived; // 확성기 음성 형식
    public event Action<byte[]>? AudioReceived;                 // 확성기 음성 조각(PCM)
    public event Action<UpdateStatusMessage>? UpdateStatusReceived; // 원격 업데이트 적용 상태
    public event Action<byte[]>? H264Received;                  // 원격 화면 하드웨어 비디오(H.264) 조각
    public event Action<VideoStartMessage>? VideoStartReceived; // 원격 화면 비디오가 시작될 때
    public event Action<AgentSession>? Closed;                  // PC 가 끊겼다.

    private readonly CancellationTokenSource _cts = new();

    public AgentSession(TcpClient tcp, FrameStream fs, ServerHandshakeResult hs)
    {
        _tcp = tcp;
        _fs = fs;
        Slot = hs.Slot;
        AgentId = hs.Hello.AgentId;
        MachineName = hs.Hello.MachineName;
        RemoteEndPoint = tcp.Client.RemoteEndPoint?.ToString() ?? "?";
    }

    public void Start() => _ = Task.Run(ReadLoopAsync);

    private async Task ReadLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var frame = await _fs.ReadFrameAsync(_cts.Token);
                if (frame is null) break; // 정상 종료
                switch (frame.Value.Type)
                {
                    case FrameType.Video:
                        _latestJpeg = frame.Value.Payload;
                        FrameReceived?.Invoke(frame.Value.Payload);
                        break;
                    case FrameType.VideoH264:
                        // 원격 화면 하드웨어 비디오
                        H264Received?.Invoke(frame.Value.Payload);
                        break;
                    case FrameType.Audio:
                        AudioReceived?.Invoke(frame.Value.Payload);
                        break;
                    case FrameType.FileChunk:
                        OnDownloadChunk(frame.Value.Payload);
                        break;
                    case FrameType.Control:
                        var msg = ControlMessage.TryParse(frame.Value.Payload);
                        switch (msg)
                        {
                            case SystemStatsMessage s:
                                LatestStats = s;
                                StatsReceived?.Invoke(s);
                                break;
                            case AudioStartMessage af:
                                AudioFormatReceived?.Invoke(af);
                                break;
                            case UpdateStatusMessage us:
                                UpdateStatusReceived?.Invoke(us);
                                break;
                            case VideoStartMessage vs:
                                VideoStartReceived?.Invoke(vs);
                                break;
                            case FileListResponseMessage fl:
                                CompleteFileRequest(fl.RequestId, fl);
                                break;
                            case FileOpResultMessage fr:
                                CompleteFileRequest(fr.RequestId, fr);
                                break;
                            case FileDownStartMessage ds:
                                OnDownloadStart(ds);
                                break;
                            case FileDownEndMessage de:
                                OnDownloadEnd(de);
                                break;
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch { /* 연결 끊김 */ }
        finally
        {
            FailAllFileRequests(); // 동기 대기 중이던 파일 요청을 모두 예외로 풀어 준다(화면 멈춤 방지)
            Closed?.Invoke(this);
        }
    }

    // ===== 클라이언트 → PC로 보내는 주문들 =====
    // ===== 입력(마우스·키보드) — 핵심 경로, 동기 대기가 없다 =====
    public Task SendInputAsync(InputEvent e) =>
        _fs.WriteFrameAsync(FrameType.Input, e.Encode(), _cts.Token);

    /// <summary>
    /// 이미 인코딩된 입력 한 건을 그대로 보낸다. 마우스 이동처럼 빈도가 큰 경로는
    /// 보낼 때마다 InputEvent 를 새로 만들지 않도록 호출자가 바이트 배열을 재사용한다.
    /// </summary>
    public Task SendInputRawAsync(byte[] encoded) =>
        _fs.WriteFrameAsync(FrameType.Input, encoded, _cts.Token);
    public Task SendClipboardAsync(string text) =>
        _fs.WriteFrameAsync(FrameType.Control, new ClipboardMessage { Text = text }.ToUtf8(), _cts.Token);
    public Task SendSystemCommandAsync(string command) =>
        _fs.WriteFrameAsync(FrameType.Control, new SystemCommandMessage { Command = command }.ToUtf8(), _cts.Token);

    /// <summary>원격 화면에 보여줄 모니터를 고른다.</summary>
    public Task SelectMonitorAsync(int index) =>
        _fs.WriteFrameAsync(FrameType.Control, new SelectMonitorMessage { Index = index }.ToUtf8(), _cts.Token);

    /// <summary>영상 전송 방식을 바꾼다.</summary>
    public Task RequestCodecAsync(string codec) =>
        SafeSendAsync(new VideoCodecMessage { Codec = codec });

    /// <summary>확성기 전송을 켜거나 끈다(on: true=시작, false=중지).</summary>
    public Task SendAudioModeAsync(bool on) =>
        _fs.WriteFrameAsync(FrameType.Control, new AudioModeMessage { On = on }.ToUtf8(), _cts.Token);

    /// <summary>원격 PC 가 작은 그림 설정을 이해하는지 — 최근 사용량 보고의 AppVersion 으로 판단(1.8 이상).</summary>
    public bool SupportsThumbParams
    {
        get
        {
            var v = LatestStats?.AppVersion ?? "" ;
            return System.Version.TryParse(v.Split('+')[0], out var parsed) && parsed >= new System.Version(1, 8);
        }
    }

    /// <summary>
    /// 작은 그림의 갱신 간격·화질을 바꾼다.
    /// 호출 전에 SupportsThumbParams 로 지원 여부를 먼저 확인할 것.
    /// </summary>
    public Task SendThumbParamsAsync(int intervalMs, int quality) =>
        SafeSendAsync(new ThumbParamsMessage { IntervalMs = intervalMs, Quality = quality });

    // ===== 파일 공유(클라 → PC) =====
    public Task SendFileAsync(string path, IProgress<long>? progress = null) => SendFileAsync(path, null, progress);

    public async Task SendFileAsync(string path, string? remoteDir, IProgress<long>? progress)
    {
        var info = new FileInfo(path);
        await _fs.WriteFrameAsync(FrameType.Control,
            new FileStartMessage { Name = info.Name, Size = info.Length, Dir = remoteDir }.ToUtf8(), _cts.Token);
        await using var fsIn = File.OpenRead(path);
        var buf = new byte[64 * 1024];
        long sent = 0;
        int n;
        while ((n = await fsIn.ReadAsync(buf, _cts.Token)) > 0)
        {
            await _fs.WriteFrameAsync(FrameType.FileChunk, buf.AsMemory(0, n), _cts.Token);
            sent += n;
            progress?.Report(sent);
        }
        await _fs.WriteFrameAsync(FrameType.Control, new FileEndMessage { Name = info.Name }.ToUtf8(), _cts.Token);
    }

    // ===== 파일 브라우징/조작(클라이언트 ↔ Agent, 요청/응답) =====
    public Task<FileListResponseMessage> ListFilesAsync(string path) =>
        FileRequestAsync<FileListResponseMessage>(id => new FileListRequestMessage { RequestId = id, Path = path }, TimeSpan.FromSeconds(20));

    public Task<FileOpResultMessage> FileOpAsync(string op, string path, string? newName = null) =>
        FileRequestAsync<FileOpResultMessage>(id => new FileOpRequestMessage { RequestId = id, Op = op, Path = path, NewName = newName }, TimeSpan.FromSeconds(30));

    private async Task<T> FileRequestAsync<T>(Func<int, ControlMessage> make, TimeSpan timeout) where T : ControlMessage
    {
        var id = Interlocked.Increment(ref _fileReqSeq);
        var tcs = new TaskCompletionSource<ControlMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _filePending[id] = tcs;
        try
        {
            await _fs.WriteFrameAsync(FrameType.Control, make(id).ToUtf8(), _cts.Token);
            var done = await Task.WhenAny(tcs.Task, Task.Delay(timeout, _cts.Token));
            if (done != tcs.Task) throw new TimeoutException("원격 PC 가 응답하지 않습니다.");
            return (T)await tcs.Task;
        }
        finally { _filePending.TryRemove(id, out _); }
    }

    private void CompleteFileRequest(int requestId, ControlMessage msg)
    {
        if (_filePending.TryRemove(requestId, out var tcs)) tcs.TrySetResult(msg);
    }

    /// <summary>원격 PC 에서 파일을 받아 localPath 에 저장한다(.part 로 받다가 완료되면 교체).</summary>
    public async Task DownloadFileAsync(string remotePath, string localPath, IProgress<(long got, long total)>? progress = null)
    {
        var state = new DownloadState { LocalPath = localPath, Progress = progress };
        if (Interlocked.CompareExchange(ref _download, state, null) is not null)
            throw new InvalidOperationException("이미 받는 중인 파일이 있습니다.");
        state.RequestId = Interlocked.Increment(ref _fileReqSeq);
        try
        {
            await _fs.WriteFrameAsync(FrameType.Control,
                new FileDownloadRequestMessage { RequestId = state.RequestId, Path = remotePath }.ToUtf8(), _cts.Token);
            await state.Tcs.Task; // 받기가 모두 끝나면 완료
        }
        finally
        {
            Interlocked.CompareExchange(ref _download, null, state);
            state.Stream?.Dispose();
            state.Stream = null;
        }
    }

    private void OnDownloadStart(FileDownStartMessage msg)
    {
        var state = _download;
        if (state is null || state.RequestId != msg.RequestId) return;
        if (!msg.Ok)
        {
            state.Tcs.TrySetException(new IOException(msg.Error ?? "원격 PC 가 전송을 거절했습니다."));
            return;
        }
        try
        {
            state.Stream = File.Create(state.LocalPath + ".part");
            state.Expected = msg.Size;
        }
        catch (Exception ex)
        {
            state.Tcs.TrySetException(ex);
        }
    }

    private void OnDownloadChunk(byte[] payload)
    {
        var state = _download;
        if (state?.Stream is null) return;
        try
        {
            state.Stream.Write(payload, 0, payload.Length);
            state.Received += payload.Length;
            state.Progress?.Report((state.Received, state.Expected));
        }
        catch (Exception ex) { state.Tcs.TrySetException(ex); }
    }

    private void OnDownloadEnd(FileDownEndMessage msg)
    {
        var state = _download;
        if (state is null || state.RequestId != msg.RequestId) return;
        try
        {
            state.Stream?.Dispose();
            state.Stream = null;
            if (!msg.Ok)
            {
                TryDeletePart(state.LocalPath);
                state.Tcs.TrySetException(new IOException(msg.Error ?? "전송이 도중에 끊겼습니다."));
                return;
            }
            if (File.Exists(state.LocalPath)) File.Delete(state.LocalPath);
            File.Move(state.LocalPath + ".part", state.LocalPath);
            state.Tcs.TrySetResult(true);
        }
        catch (Exception ex) { state.Tcs.TrySetException(ex); }
    }

    private static void TryDeletePart(string localPath)
    {
        try { var p = localPath + ".part"; if (File.Exists(p)) File.Delete(p); } catch { }
    }

    private void FailAllFileRequests()
    {
        foreach (var id in _filePending.Keys.ToList())
            if (_filePending.TryRemove(id, out var tcs))
                tcs.TrySetException(new IOException("원격 PC 와의 연결이 끊겼습니다."));
        var state = _download;
        if (state is not null)
        {
            state.Stream?.Dispose();
            state.Stream = null;
            TryDeletePart(state.LocalPath);
            state.Tcs.TrySetException(new IOException("원격 PC 와의 연결이 끊겼습니다."));
        }
    }

    /// <summary>
    /// 이 PC 의 Agent 를 원격 업데이트한다. zipPath 는 해당 버전 설치 파일(ZIP).
    /// 업데이트 제안을 보낸 뒤 파일을 조각으로 보내고, 마지막에 적용을 지시한다.
    /// </summary>
    public async Task PushUpdateAsync(string zipPath, string version, string sha256, bool force,
                                      IProgress<long>? progress = null, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, ct);
        var token = linked.Token;
        var size = new FileInfo(zipPath).Length;
        await _fs.WriteFrameAsync(FrameType.Control,
            new UpdateOfferMessage { Version = version, Sha256 = sha256, Size = size, Force = force }.ToUtf8(), token);
        await using var input = File.OpenRead(zipPath);
        var buf = new byte[256 * 1024];
        long sent = 0;
        int n;
        while ((n = await input.ReadAsync(buf, token)) > 0)
        {
            await _fs.WriteFrameAsync(FrameType.UpdateChunk, buf.AsMemory(0, n), token);
            sent += n;
            progress?.Report(sent);
        }
        await _fs.WriteFrameAsync(FrameType.Control, new UpdateApplyMessage().ToUtf8(), token);
    }

    // ===== 원격 화면 모드(하드웨어 비디오) =====
    private int _fullRefs;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<ControlMessage>> _filePending = new();
    private readonly Lock _modeLock = new();

    private int _fileReqSeq;
    private DownloadState? _download;

    /// <summary>여러 창이 같은 PC 를 열고 있어도, 전체화면 창이 하나라도 있으면 전체화면 모드.</summary>
    public void AcquireFullScreen()
    {
        bool first;
        lock (_modeLock) first = _fullRefs++ == 0;
        if (first) SendScreenMode(true);
    }

    public void ReleaseFullScreen()
    {
        bool last;
        lock (_modeLock) { _fullRefs = Math.Max(0, _fullRefs - 1); last = _fullRefs == 0; }
        if (last) SendScreenMode(false);
    }

    private void SendScreenMode(bool full) => _ = SafeSendAsync(new ScreenModeMessage { Full = full });

    private async Task SafeSendAsync(ControlMessage msg)
    {
        try { await _fs.WriteFrameAsync(FrameType.Control, msg.ToUtf8(), _cts.Token); }
        catch { /* 끊김 */ }
    }

    private sealed class DownloadState
    {
        public int RequestId;
        public required string LocalPath;
        public FileStream? Stream;
        public long Expected;
        public long Received;
        public IProgress<(long got, long total)>? Progress;
        public readonly TaskCompletionSource<bool> Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        _fs.Dispose();
        _tcp.Dispose();
        _cts.Dispose();
    }
}
