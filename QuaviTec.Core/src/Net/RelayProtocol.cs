/*
 * 릴레이 프로토콜 — 외부망에서 콘솔(매니저)과 PC(에이전트)를 이어 주는 릴레이 서버와의 약속.
 * 릴레이로 가는 연결은 모두 처음에 JSON 한 줄('\n' 끝)로 역할을 밝힌다. 짝이 지어지면 릴레이는
 * "paired" 한 줄을 보낸 뒤 두 연결을 바이트 그대로 잇고, 그 위로 TLS 와 페어링 핸드셰이크가 지나간다
 * (릴레이는 페어링 키를 모른다 — 방 ID 는 키의 해시다).
 *  - manager : 방(Room) + 자리(Seat = 관제 번호)의 제어 링크. "registered" 를 받는다(TakeOver = 같은 자리의
 *              이전 링크를 밀어냈는지). 밀려난 이전 링크는 "evicted" 를 받고 끊긴다. 기다리는 PC 마다 "waiting"(Ticket).
 *  - accept  : 매니저가 Ticket 하나마다 새 연결로 보내 그 PC 와 짝을 짓는다.
 *  - agent   : 방 + 자리로 매니저를 기다린다. 자리 "0" 은 그 방에 지금 등록된 가장 낮은 관제 번호로 간다
 *              (등록된 자리가 없으면 처음 등록되는 자리로).
 *  - support-host / support-viewer : 9자리 지원 번호(Code)가 같은 두 연결을 짓는다.
 * 잘못된 요청에는 "error"(Error) 한 줄을 보내고 끊는다.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaviTec.Core.Net;

public static class RelayProtocol
{
    public const string Manager = "manager", Accept = "accept", Agent = "agent",
        SupportHost = "support-host", SupportViewer = "support-viewer",
        Registered = "registered", Waiting = "waiting", Paired = "paired", Evicted = "evicted", Error = "error";

    /// <summary>역할 줄의 길이 상한.</summary>
    public const int MaxLine = 4096;

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault };

    /// <summary>페어링 키에서 유도한 32바이트 방 ID — 키 자체는 드러나지 않는다.</summary>
    public static byte[] RoomId(string pairingKey) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("quavitec-room:" + pairingKey));

    /// <summary>릴레이에 보내는 방 ID 글자(소문자 16진).</summary>
    public static string RoomHex(string pairingKey) => Convert.ToHexString(RoomId(pairingKey)).ToLowerInvariant();

    public static async Task WriteAsync(Stream stream, RelayMessage msg, CancellationToken ct = default)
    {
        var line = JsonSerializer.SerializeToUtf8Bytes(msg, Json);
        await stream.WriteAsync(line.Append((byte)'\n').ToArray(), ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 한 줄을 읽는다 — 줄 뒤의 바이트(짝지은 뒤의 TLS)를 먹지 않게 한 바이트씩 읽는다. 연결이 닫히면 null.
    /// </summary>
    public static async Task<RelayMessage?> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        var buf = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0) return null;
            if (one[0] == (byte)'\n') break;
            if (buf.Count >= MaxLine) throw new InvalidDataException("릴레이 줄이 너무 깁니다.");
            buf.Add(one[0]);
        }
        return JsonSerializer.Deserialize<RelayMessage>(buf.ToArray(), Json)
               ?? throw new InvalidDataException("릴레이 메시지를 해석하지 못했습니다.");
    }
}

/// <summary>릴레이와 주고받는 한 줄.</summary>
public sealed class RelayMessage
{
    public string Type { get; init; } = "";
    public string? Room { get; init; }
    public string? Seat { get; init; }
    public string? Ticket { get; init; }
    public string? Code { get; init; }
    public bool TakeOver { get; init; }
    public string? Error { get; init; }
}
