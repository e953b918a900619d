using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Server.Agent;

/// <summary>
/// 이 PC 의 장치 — 모니터·화면 캡처·입력·클립보드·전원·CPU/메모리. 윈도우 전용이라 다른 OS 에서는 예외가 난다
/// (부르는 쪽이 잡아서 기록한다).
/// </summary>
internal static class AgentDevice
{
    public static List<Rectangle> Monitors()
    {
        var list = new List<Rectangle>();
        if (!EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr _, IntPtr _, ref Rect r, IntPtr _) =>
            { list.Add(Rectangle.FromLTRB(r.L, r.T, r.R, r.B)); return true; }, IntPtr.Zero) || list.Count == 0)
            throw new Win32Exception();
        return list;
    }

    private static Rectangle Monitor(int index)
    {
        var all = Monitors();
        return all[Math.Clamp(index, 0, all.Count - 1)];
    }

    /// <summary>모니터 하나를 JPEG 로 — maxWidth 가 0 보다 크면 그 너비로 줄인다.</summary>
    public static byte[] CaptureJpeg(int monitor, int quality, int maxWidth)
    {
        var r = Monitor(monitor);
        using var bmp = new Bitmap(r.Width, r.Height);
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size);
        var img = maxWidth > 0 && r.Width > maxWidth ? new Bitmap(bmp, maxWidth, r.Height * maxWidth / r.Width) : bmp;
        try
        {
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var p = new EncoderParameters(1);
            p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            var ms = new MemoryStream();
            img.Save(ms, jpeg, p);
            return ms.ToArray();
        }
        finally { if (img != bmp) img.Dispose(); }
    }

    /// <summary>콘솔의 입력 — 좌표는 고른 모니터 안의 0~65535 비율.</summary>
    public static void Inject(InputEvent e, int monitor)
    {
        if (e.Kind == InputKind.Key)
        {
            Send(new Input { Type = 1, U = { Ki = { Vk = e.KeyCode, Flags = e.Down ? 0 : 2 } } }); // KEYEVENTF_KEYUP
            return;
        }
        var r = Monitor(monitor);
        if (!SetCursorPos(r.Left + e.X * (r.Width - 1) / 65535, r.Top + e.Y * (r.Height - 1) / 65535)) throw new Win32Exception();
        var flags = e.Kind switch
        {
            InputKind.MouseButton => e.Button switch
            {
                MouseButtonId.Right => e.Down ? 0x08 : 0x10,
                MouseButtonId.Middle => e.Down ? 0x20 : 0x40,
                _ => e.Down ? 0x02 : 0x04,
            },
            InputKind.MouseWheel => 0x0800,
            _ => 0,
        };
        if (flags != 0) Send(new Input { Type = 0, U = { Mi = { Flags = flags, Data = e.Wheel } } });
    }

    private static void Send(Input input)
    {
        if (SendInput(1, [input], Marshal.SizeOf<Input>()) != 1) throw new Win32Exception();
    }

    public static void SetClipboard(string text)
    {
        if (!OpenClipboard(IntPtr.Zero)) throw new Win32Exception();
        try
        {
            EmptyClipboard();
            var mem = Marshal.StringToHGlobalUni(text);
            if (SetClipboardData(13, mem) == IntPtr.Zero) // CF_UNICODETEXT
            {
                Marshal.FreeHGlobal(mem);
                throw new Win32Exception();
            }
        }
        finally { CloseClipboard(); }
    }

    public static void Power(string command) =>
        Process.Start("shutdown.exe", command switch
        {
            "reboot" => "/r /t 0",
            "shutdown" => "/s /t 0",
            _ => throw new NotSupportedException("알 수 없는 시스템 명령: " + command),
        }).Dispose();

    private static readonly Lock CpuGate = new();
    private static long _lastIdle, _lastTotal;

    /// <summary>지난 읽기 이후의 CPU 사용률과 사용 중/전체 메모리.</summary>
    public static (double Cpu, long Used, long Total) CpuRam()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) throw new Win32Exception();
        var m = new MemStatus { Length = Marshal.SizeOf<MemStatus>() };
        if (!GlobalMemoryStatusEx(ref m)) throw new Win32Exception();
        lock (CpuGate)
        {
            long dIdle = idle - _lastIdle, dTotal = kernel + user - _lastTotal; // kernel 에 idle 이 들어 있다
            _lastIdle = idle;
            _lastTotal = kernel + user;
            return (dTotal > 0 ? 100.0 * (dTotal - dIdle) / dTotal : 0, m.TotalPhys - m.AvailPhys, m.TotalPhys);
        }
    }

#pragma warning disable CS0649 // 윈도우 구조체에서 쓰지 않는 칸
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int L, T, R, B; }
    private delegate bool MonitorProc(IntPtr monitor, IntPtr hdc, ref Rect rect, IntPtr data);
    private struct Input { public int Type; public InputUnion U; }
    [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public MouseInput Mi; [FieldOffset(0)] public KeyInput Ki; }
    private struct MouseInput { public int Dx, Dy, Data, Flags, Time; public IntPtr Extra; }
    private struct KeyInput { public ushort Vk, Scan; public int Flags, Time; public IntPtr Extra; }
    private struct MemStatus { public int Length, Load; public long TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual, AvailExtended; }
#pragma warning restore CS0649

    [DllImport("user32.dll", SetLastError = true)] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorProc proc, IntPtr data);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetClipboardData(uint format, IntPtr mem);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MemStatus m);
}

/// <summary>스피커로 나가는 소리(WASAPI 루프백)를 16비트 PCM 으로 바꿔 넘긴다.</summary>
internal sealed class AgentAudio : IDisposable
{
    private readonly WasapiLoopbackCapture _capture = new();
    public int Rate => _capture.WaveFormat.SampleRate;
    public int Channels => _capture.WaveFormat.Channels;

    public void Start(Action<byte[]> onPcm)
    {
        _capture.DataAvailable += (_, e) => onPcm(ToPcm16(e.Buffer, e.BytesRecorded));
        _capture.StartRecording();
    }

    /// <summary>공유 모드 믹스 형식은 32비트 float — 16비트면 그대로.</summary>
    private byte[] ToPcm16(byte[] buf, int count)
    {
        if (_capture.WaveFormat.BitsPerSample == 16) return buf[..count];
        var pcm = new byte[count / 4 * 2];
        for (int i = 0; i < count / 4; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2),
                (short)(Math.Clamp(BitConverter.ToSingle(buf, i * 4), -1f, 1f) * short.MaxValue));
        return pcm;
    }

    public void Dispose()
    {
        try { _capture.StopRecording(); } catch { }
        _capture.Dispose();
    }
}
