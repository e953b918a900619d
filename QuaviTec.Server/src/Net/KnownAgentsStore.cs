using System.IO;
using System.Text.Json;
using QuaviTec.Core;

namespace QuaviTec.Server.Net;

/// <summary>
/// 알려진 PC 목록 — 통계를 보낸 PC 마다 한 줄(마지막 보고가 이김). WOL 창이 MAC 주소를 여기서 찾는다.
/// 데이터 폴더의 quavitec-known-agents.json.
/// </summary>
public static class KnownAgentsStore
{
    private static readonly Lock Gate = new();
    private static string FilePath => QuaviTecPaths.DataFile("quavitec-known-agents.json");

    public sealed class Item
    {
        public string AgentId { get; set; } = "";
        public int Slot { get; set; }
        public string Name { get; set; } = "";
        public string Mac { get; set; } = "";
        public string Endpoint { get; set; } = "";
        public string LastSeen { get; set; } = "";
    }

    public static void Update(string agentId, int slot, string name, string? mac, string endpoint)
    {
        lock (Gate)
        {
            var items = All().Where(a => a.AgentId != agentId).ToList();
            items.Add(new Item
            {
                AgentId = agentId, Slot = slot, Name = name, Mac = mac ?? "", Endpoint = endpoint,
                LastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            });
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(items)); } catch { /* best effort */ }
        }
    }

    /// <summary>슬롯 순서의 목록 — 파일이 없거나 손상되었으면 빈 목록.</summary>
    public static List<Item> All()
    {
        lock (Gate)
        {
            try { return JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(FilePath))!.OrderBy(a => a.Slot).ToList(); }
            catch { return []; }
        }
    }
}
