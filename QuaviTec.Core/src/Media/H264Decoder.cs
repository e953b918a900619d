using System.Diagnostics;

namespace QuaviTec.Core.Media;

/// <summary>
/// H.264(Annex-B) 조각 → BGRA 프레임. ffmpeg 프로세스에 stdin 으로 넣고, stdout 의 rawvideo 를
/// 프레임 크기(width*height*4)씩 읽는다. Feed 는 네트워크 스레드, FrameDecoded 는 읽기 태스크에서 불린다.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    private readonly Process _proc;
    private readonly Stream _stdin;
    private readonly int _frameSize;
    private volatile bool _closed;

    /// <summary>디코딩된 프레임 하나(BGRA, width*height*4 바이트) — 읽기 태스크에서 불린다.</summary>
    public event Action<byte[]>? FrameDecoded;

    private H264Decoder(Process proc, int frameSize)
    {
        _proc = proc;
        _stdin = proc.StandardInput.BaseStream;
        _frameSize = frameSize;
        Task.Factory.StartNew(ReadLoop, TaskCreationOptions.LongRunning);
    }

    /// <summary>ffmpeg 이 없거나 시작하지 못하면 null — 사유는 message 로 알린다(호출자는 JPEG 로 돌아감).</summary>
    public static H264Decoder? TryCreate(int width, int height, Action<string> message) =>
        TryCreate(FfmpegLocator.ExePath, width, height, message);

    internal static H264Decoder? TryCreate(string? ffmpeg, int width, int height, Action<string> message)
    {
        if (ffmpeg == null)
        {
            message("ffmpeg 을 찾지 못했습니다 — JPEG 로 봅니다.");
            return null;
        }
        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // 저지연: 입력 분석 최소화, 디코더 지연 없음, 프레임마다 바로 내보냄.
        foreach (var a in new[] {
            "-hide_banner", "-loglevel", "error",
            "-flags", "low_delay", "-probesize", "32", "-analyzeduration", "0",
            "-f", "h264", "-i", "pipe:0",
            "-vsync", "passthrough", "-flush_packets", "1",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{width}x{height}", "pipe:1" })
            psi.ArgumentList.Add(a);
        try
        {
            return new H264Decoder(Process.Start(psi)!, width * height * 4);
        }
        catch (Exception ex)
        {
            message($"ffmpeg 을 시작하지 못했습니다 — JPEG 로 봅니다: {ex.Message}");
            return null;
        }
    }

    /// <summary>H.264 조각을 넣는다(조각 경계는 아무래도 됨). 프로세스가 죽었거나 닫혔으면 버린다.</summary>
    public void Feed(byte[] chunk)
    {
        if (_closed) return;
        try
        {
            _stdin.Write(chunk);
            _stdin.Flush();
        }
        catch { _closed = true; }                                         // ffmpeg 종료 — 이후 조각은 버림
    }

    private void ReadLoop()
    {
        var stdout = _proc.StandardOutput.BaseStream;
        try
        {
            while (!_closed)
            {
                var frame = new byte[_frameSize];
                stdout.ReadExactly(frame);                                // 끝나면 EndOfStreamException
                if (!_closed) FrameDecoded?.Invoke(frame);
            }
        }
        catch { /* ffmpeg 종료 또는 Dispose */ }
    }

    public void Dispose()
    {
        _closed = true;
        try { _proc.Kill(); } catch { /* 이미 종료 */ }
        try { _stdin.Dispose(); } catch { }
        _proc.Dispose();
    }
}
