using System.Diagnostics;
using QuaviTec.Core.Media;

namespace QuaviTec.Tests;

public class MediaTests
{
    [Fact]
    public void H264ChunksDecodeToBgraFrames()
    {
        // 에이전트가 보내는 것과 같은 실시간 H.264(Annex-B) 스트림 — 빨간 64x48 화면 5프레임.
        var psi = new ProcessStartInfo(FfmpegLocator.ExePath!) { RedirectStandardOutput = true };
        foreach (var a in "-hide_banner -loglevel error -f lavfi -i color=c=red:s=64x48:d=1 -frames:v 5 -c:v libx264 -tune zerolatency -pix_fmt yuv420p -f h264 -".Split(' '))
            psi.ArgumentList.Add(a);
        using var gen = Process.Start(psi)!;
        var ms = new MemoryStream();
        gen.StandardOutput.BaseStream.CopyTo(ms);
        var stream = ms.ToArray();

        var frames = new List<byte[]>();
        using var got = new SemaphoreSlim(0);
        var dec = H264Decoder.TryCreate(64, 48, _ => { })!;
        dec.FrameDecoded += f => { lock (frames) frames.Add(f); got.Release(); };
        for (int i = 0; i < stream.Length; i += 37)                      // 조각 경계는 NAL 과 무관
            dec.Feed(stream[i..Math.Min(i + 37, stream.Length)]);
        Assert.True(got.Wait(TimeSpan.FromSeconds(10)));

        var f = frames[0];
        Assert.Equal(64 * 48 * 4, f.Length);
        Assert.True(f[0] < 40 && f[1] < 40 && f[2] > 200 && f[3] == 255, $"BGRA {f[0]},{f[1]},{f[2]},{f[3]}");

        dec.Dispose();
        dec.Feed(stream);                                                 // 닫힌 뒤에 와도 던지지 않는다
    }

    [Fact]
    public void TryCreateWithoutFfmpegReturnsNull()
    {
        var messages = new List<string>();
        Assert.Null(H264Decoder.TryCreate(null, 64, 48, messages.Add));
        Assert.Null(H264Decoder.TryCreate(Path.Combine(Path.GetTempPath(), "없는-ffmpeg"), 64, 48, messages.Add));
        Assert.Equal(2, messages.Count);
    }

    [Fact]
    public void AudioPlayerWithoutDeviceStaysSilent()
    {
        // 이 리눅스 머신엔 오디오 장치가 없다 — Start 는 조용히 실패하고 Feed 는 아무것도 안 한다.
        using var player = new AudioPlayer();
        player.Feed(new byte[4]);
        player.Start(48000, 2);
        player.Feed(new byte[4]);
    }
}
