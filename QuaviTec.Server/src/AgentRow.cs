using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using QuaviTec.Core.Protocol;
using QuaviTec.Server.Net;

namespace QuaviTec.Server;

/// <summary>
/// 자리 한 칸 — 번호는 고정이고, 접속한 PC 의 세션이 붙었다 떨어진다.
/// 메인 리스트·모니터링 타일·업데이트 배포가 같은 행을 본다(UI 스레드에서만 바꾼다).
/// </summary>
public sealed class AgentRow : INotifyPropertyChanged
{
    public AgentRow(int slot) => Slot = slot;

    public int Slot { get; }

    private AgentSession? _session;
    public AgentSession? Session { get => _session; private set => Set(ref _session, value); }

    private bool _online;
    public bool Online { get => _online; private set => Set(ref _online, value); }

    private string _configName = "";
    /// <summary>PC 이름(에이전트 설정 이름, 없으면 컴퓨터 이름).</summary>
    public string ConfigName { get => _configName; private set => Set(ref _configName, value); }

    private string _machineName = "";
    public string MachineName { get => _machineName; private set => Set(ref _machineName, value); }

    private string _version = "";
    /// <summary>에이전트가 보고한 버전 — 모르면 빈 글자.</summary>
    public string Version { get => _version; private set => Set(ref _version, value); }

    private BitmapImage? _thumbnail;
    public BitmapImage? Thumbnail { get => _thumbnail; private set => Set(ref _thumbnail, value); }

    public void Attach(AgentSession session)
    {
        Session = session;
        Online = true;
        MachineName = session.MachineName;
        ConfigName = session.MachineName;
        Version = "";
        if (session.LatestStats is { } stats) Update(stats);
    }

    /// <summary>PC 가 떠났다 — 자리는 남기고 세션과 화면만 지운다.</summary>
    public void Detach()
    {
        Session = null;
        Online = false;
        Thumbnail = null;
    }

    public void Update(SystemStatsMessage stats)
    {
        if (!string.IsNullOrWhiteSpace(stats.ConfigName)) ConfigName = stats.ConfigName;
        Version = stats.AppVersion ?? "";
    }

    public void UpdateThumbnail(byte[] jpeg)
    {
        if (!Online) return;   // 끊긴 뒤 늦게 온 그림
        try
        {
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(jpeg);
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            Thumbnail = bmp;
        }
        catch { /* 손상된 그림 — 다음 그림을 기다린다 */ }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
