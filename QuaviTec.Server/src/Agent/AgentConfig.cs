using System.IO;
using System.Text.Json;
using QuaviTec.Core;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Server.Agent;

/// <summary>클라이언트 역할 설정 — 데이터 폴더의 quavitec-agent.json. AgentId 는 한 번 만들어 계속 쓴다.</summary>
public sealed class AgentConfig
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string FilePath => QuaviTecPaths.DataFile("quavitec-agent.json");

    public string AgentId { get; set; } = "";
    public string PairingKey { get; set; } = "";
    /// <summary>콘솔에 보일 이름 — 비면 컴퓨터 이름.</summary>
    public string ConfigName { get; set; } = "";
    public string AccountUsername { get; set; } = "";
    /// <summary>원하는 접속 번호(0=아무 번호).</summary>
    public int RequestedSlot { get; set; }
    public List<ManagerEndpoint> Managers { get; set; } = [];
    /// <summary>예전 단일 설정 — Managers 가 비었을 때 쓴다(주소가 없으면 자동 탐색).</summary>
    public string ServerHost { get; set; } = "";
    public int ControlPort { get; set; } = QuaviTecProtocol.DefaultControlPort;
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; } = 48620;
    /// <summary>자동 탐색 질의를 보낼 주소(기본은 같은 네트워크 전체).</summary>
    public string DiscoveryAddress { get; set; } = "255.255.255.255";

    public static AgentConfig Load()
    {
        AgentConfig? cfg = null;
        try
        {
            if (File.Exists(FilePath))
                cfg = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath), Json);
        }
        catch { /* 손상된 설정 — 기본값으로 */ }
        cfg ??= new AgentConfig();
        if (string.IsNullOrWhiteSpace(cfg.AgentId))
        {
            cfg.AgentId = Guid.NewGuid().ToString("N");
            cfg.Save();
        }
        return cfg;
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); } catch { /* best effort */ }
    }
}
