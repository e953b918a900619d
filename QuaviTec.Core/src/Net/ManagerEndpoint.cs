using QuaviTec.Core.Protocol;

namespace QuaviTec.Core.Net;

/// <summary>
/// 접속할 매니저 목록의 한 항목.
/// </summary>
public sealed class ManagerEndpoint
{
    /// <summary>표시 이름. 비면 host:port로 표시.</summary>
    public string Label { get; set; } = "";
    /// <summary>직결 모드일 때의 매니저 host(port 기본 48610).</summary>
    public string Host { get; set; } = "";
    public int Port { get; set; } = QuaviTecProtocol.DefaultControlPort;
    /// <summary>릴레이 모드 여부.</summary>
    public bool UseRelay { get; set; }
    /// <summary>자동 탐색 — 같은 LAN의 매니저를 찾는다(UseRelay가 참이면 릴레이가 우선).</summary>
    public bool AutoDiscover { get; set; }
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; } = 48620;
    public string ManagerId { get; set; } = "";

    /// <summary>화면 표시 문자열 — 비어 있으면 host:port.</summary>
    public string Display
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Label)) return Label;
            if (UseRelay && !string.IsNullOrWhiteSpace(RelayHost))
                return $"릴레이 {RelayHost}:{RelayPort}";
            if (AutoDiscover)
                return "자동 탐색(같은 네트워크)";
            return $"{Host}:{Port}";
        }
    }

    /// <summary>통째로 비지 않은 항목만 목록에 남긴다(입력 오류로 생긴 빈 줄 방지).</summary>
    public bool IsUsable =>
        UseRelay
            ? !string.IsNullOrWhiteSpace(RelayHost)
            : AutoDiscover || !string.IsNullOrWhiteSpace(Host);

    /// <summary>
    /// 쓸 수 있는 항목만 고른 목록. 하나도 없으면 단일 설정(<paramref name="legacy"/>)으로 대신한다.
    /// </summary>
    public static IReadOnlyList<ManagerEndpoint> Resolve(IEnumerable<ManagerEndpoint>? managers, ManagerEndpoint legacy)
    {
        var list = managers?.Where(m => m.IsUsable).ToList() ?? [];
        if (list.Count > 0) return list;
        return legacy.IsUsable ? [legacy] : [];
    }
}
