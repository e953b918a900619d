using System.IO;
using System.Text.Json;
using QuaviTec.Core;
using QuaviTec.Core.Protocol;
using QuaviTec.Core.Security;

namespace QuaviTec.Server;

/// <summary>콘솔 설정 — 데이터 폴더의 quavitec-server.json.</summary>
public sealed class ServerConfig
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string FilePath => QuaviTecPaths.DataFile("quavitec-server.json");

    /// <summary>에이전트와 같은 키여야 접속된다 — 없으면 새로 만든다.</summary>
    public string PairingKey { get; set; } = "";
    public int ControlPort { get; set; } = QuaviTecProtocol.DefaultControlPort;
    public int WebPort { get; set; } = QuaviTecProtocol.DefaultWebPort;
    /// <summary>관제 번호(1~8) — 릴레이의 자리.</summary>
    public int ManagerNo { get; set; } = 1;
    /// <summary>계약 대수 — 0 이면 제한 없음.</summary>
    public int Entitlement { get; set; }
    public int ManagerSessions { get; set; }
    public bool SaveLoginId { get; set; }
    public string AccountUsername { get; set; } = "";
    /// <summary>패스 서버 주소 — 기본은 이 PC 의 패스 서버 대역(stubs/PassServer).</summary>
    public string PassUrl { get; set; } = "http://127.0.0.1:48630";
    public int ThumbIntervalMs { get; set; } = 500;
    public int ThumbQuality { get; set; } = 60;
    public bool UseRelay { get; set; }
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; } = 48620;
    /// <summary>WOL 매직 패킷을 보낼 주소와 포트 — 기본은 브로드캐스트, 시험에서는 127.0.0.1.</summary>
    public string WolAddress { get; set; } = "255.255.255.255";
    public int WolPort { get; set; } = 9;

    public static ServerConfig Load()
    {
        ServerConfig? cfg = null;
        try
        {
            if (File.Exists(FilePath))
                cfg = JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(FilePath), Json);
        }
        catch { /* 손상된 설정 — 기본값으로 */ }
        cfg ??= new ServerConfig();
        if (string.IsNullOrWhiteSpace(cfg.PairingKey))
        {
            cfg.PairingKey = PairingCrypto.GenerateKey();
            cfg.Save();
        }
        return cfg;
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); } catch { /* best effort */ }
    }
}
