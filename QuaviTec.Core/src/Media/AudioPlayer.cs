using System.Diagnostics;
using NAudio.Wave;

namespace QuaviTec.Core.Media;

/// <summary>
/// 원격 PC 소리 재생 — 16비트 리틀엔디언 인터리브 PCM. Start 는 UI 스레드, Feed 는 네트워크 스레드.
/// 오디오 장치를 열지 못하면 소리 없이 지나간다(Feed 는 아무것도 안 함).
/// </summary>
public sealed class AudioPlayer : IDisposable
{
    private WaveOutEvent? _out;
    private volatile BufferedWaveProvider? _buffer;

    /// <summary>형식(AudioStartMessage)이 올 때마다 새로 연다.</summary>
    public void Start(int sampleRate, int channels)
    {
        Dispose();                                                        // 이전 출력 정리
        var buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, channels))
        {
            DiscardOnBufferOverflow = true,                               // 밀리면 버림 — 지연이 쌓이지 않게
        };
        var output = new WaveOutEvent();
        try
        {
            output.Init(buffer);
            output.Play();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"오디오 장치를 열지 못했습니다 — 소리 없이 계속: {ex.Message}");
            try { output.Dispose(); } catch { }
            return;
        }
        _out = output;
        _buffer = buffer;
    }

    public void Feed(byte[] pcm) => _buffer?.AddSamples(pcm, 0, pcm.Length);

    public void Dispose()
    {
        _buffer = null;
        try { _out?.Dispose(); } catch { }
        _out = null;
    }
}
