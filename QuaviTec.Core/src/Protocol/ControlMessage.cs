/*
 * Defines the JSON control-channel messages exchanged between agent and server, with one
 * serializer that reads and writes them through the abstract base. The "kind" tag from each
 * JsonDerivedType attribute selects the concrete class, so a new message needs both a subclass and
 * an attribute with a unique tag. Pairing runs hello, challenge, auth, result, carrying the nonces
 * and MACs that PairingCrypto computes. File list, download and operation messages share a
 * RequestId field.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaviTec.Core.Protocol;

/// <summary>
/// 제어 채널 JSON 메시지.
/// 다형성은 "kind" 판별자로 구분.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(HelloMessage), "hello")]
[JsonDerivedType(typeof(ChallengeMessage), "challenge")]
[JsonDerivedType(typeof(AuthResponseMessage), "auth")]
[JsonDerivedType(typeof(AuthResultMessage), "result")]
[JsonDerivedType(typeof(HeartbeatMessage), "ping")]
[JsonDerivedType(typeof(SystemStatsMessage), "stats")]
[JsonDerivedType(typeof(ClipboardMessage), "clip")]
[JsonDerivedType(typeof(FileStartMessage), "fstart")]
[JsonDerivedType(typeof(FileEndMessage), "fend")]
[JsonDerivedType(typeof(FileListRequestMessage), "flsreq")]
[JsonDerivedType(typeof(FileListResponseMessage), "flsres")]
[JsonDerivedType(typeof(FileDownloadRequestMessage), "fdlreq")]
[JsonDerivedType(typeof(FileDownStartMessage), "fdlstart")]
[JsonDerivedType(typeof(FileDownEndMessage), "fdlend")]
[JsonDerivedType(typeof(FileOpRequestMessage), "fopreq")]
[JsonDerivedType(typeof(FileOpResultMessage), "fopres")]
[JsonDerivedType(typeof(ScreenModeMessage), "smode")]
[JsonDerivedType(typeof(SystemCommandMessage), "syscmd")]
[JsonDerivedType(typeof(SelectMonitorMessage), "mon")]
[JsonDerivedType(typeof(AudioModeMessage), "amode")]
[JsonDerivedType(typeof(AudioStartMessage), "astart")]
[JsonDerivedType(typeof(UpdateOfferMessage), "uoffer")]
[JsonDerivedType(typeof(UpdateApplyMessage), "uapply")]
[JsonDerivedType(typeof(UpdateCancelMessage), "ucancel")]
[JsonDerivedType(typeof(UpdateStatusMessage), "ustat")]
[JsonDerivedType(typeof(VideoStartMessage), "vstart")]
[JsonDerivedType(typeof(VideoCodecMessage), "vcodec")]
[JsonDerivedType(typeof(ThumbParamsMessage), "thumbp")]
public abstract class ControlMessage {
    // Null properties are left out when writing; names stay PascalCase and are matched
    // case-sensitively when reading.
    private static readonly JsonSerializerOptions Options = new() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Serializing through the base type writes "kind" as the first property, e.g. a heartbeat
    // becomes {"kind":"ping","UnixMs":...}.
    public byte[] ToUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    // By default "kind" must come before the other properties. Malformed JSON, a missing required
    // property or an unknown kind throws, and the literal null becomes InvalidDataException.
    public static ControlMessage Parse(ReadOnlySpan<byte> utf8) =>
        JsonSerializer.Deserialize<ControlMessage>(utf8, Options)
        ?? throw new InvalidDataException("제어 메시지를 해석하지 못했습니다.");

    // Returns null for the literal null, for malformed or incomplete JSON (JsonException) and for
    // a message whose type cannot be built (NotSupportedException); other exceptions still
    // propagate.
    public static ControlMessage? TryParse(ReadOnlySpan<byte> utf8) {
        try { return JsonSerializer.Deserialize<ControlMessage>(utf8, Options); }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }
}

// 에이전트 -> 서버: 접속 시작
public sealed class HelloMessage : ControlMessage {
    /// <summary>
    /// AgentId and MachineName are required, so a hello without them fails to parse.
    /// </summary>
    public required string AgentId { get; init; }
    public required string MachineName { get; init; }
    /// <summary>
    /// Both sides pass this value as the agent nonce to PairingCrypto.ComputeMac.
    /// </summary>
    public required string AgentNonce { get; init; } // Base64, 16바이트
    public int RequestedSlot { get; init; } // 기존 세션 재접속 시 유지할 슬롯(0=신규)
}

// 서버 -> 에이전트: 챌린지 응답
public sealed class ChallengeMessage : ControlMessage {
    /// <summary>
    /// Together with AgentNonce it forms the message both MACs cover, so each side's MAC binds both
    /// nonces.
    /// </summary>
    public required string ServerNonce { get; init; } // Base64, 16바이트
    public required string ServerMac { get; init; }   // HMAC("server" || agentNonce || serverNonce)
}

// 에이전트 -> 서버: 에이전트 응답 (+서버 MAC 검증은 에이전트가 수행)
public sealed class AuthResponseMessage : ControlMessage {
    public required string AgentMac { get; init; }    // HMAC("agent" || agentNonce || serverNonce)
}

// 서버 -> 에이전트: 인증 결과
public sealed class AuthResultMessage : ControlMessage {
    /// <summary>
    /// Ok is required even though it is a bool, so a result without it is rejected rather than read
    /// as false.
    /// </summary>
    public required bool Ok { get; init; }
    public int AssignedSlot { get; init; }
    /// <summary>
    /// Left out of the JSON when null, like every nullable property here.
    /// </summary>
    public string? Reason { get; init; }
}

// 양방향: 생존 확인
public sealed class HeartbeatMessage : ControlMessage {
    /// <summary>
    /// Stamped with the sender's clock when the object is built; when reading, the received value
    /// replaces it.
    /// </summary>
    public long UnixMs { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

// 에이전트 -> 서버: 시스템 상태
public sealed class SystemStatsMessage : ControlMessage {
    public string? ConfigName { get; init; }
    public double CpuPercent { get; init; }       // CPU 사용률 0~100
    public long RamUsedBytes { get; init; }       // 사용 중인 메모리
    public long RamTotalBytes { get; init; }      // 전체 메모리
    public long DiskFreeBytes { get; init; }      // 디스크 여유 공간
    /// <summary>
    /// Stays 1 when the sender omits the property.
    /// </summary>
    public int MonitorCount { get; init; } = 1;   // 모니터 대수
    public int ScreenWidth { get; init; }         // 화면 해상도
    public int ScreenHeight { get; init; }
    public long UptimeSeconds { get; init; }      // 부팅 후 경과
    public string? ExternalIp { get; init; }      // 공인 IP
    public string? Mac { get; init; }             // 네트워크 어댑터 MAC
    public string? AppVersion { get; init; }      // 에이전트 버전
    public bool CanH264 { get; init; }             // H.264 인코딩 가능 여부
}

// 양방향: 클립보드 텍스트 전송
public sealed class ClipboardMessage : ControlMessage {
    /// <summary>
    /// Required, though an empty string is still accepted.
    /// </summary>
    public required string Text { get; init; }
}

// 서버 -> 에이전트: 파일 전송 시작
public sealed class FileStartMessage : ControlMessage {
    public required string Name { get; init; }
    public long Size { get; init; }
    public string? Dir { get; init; } // 저장할 폴더(선택)
}

// 서버 -> 에이전트: 파일 전송 끝
public sealed class FileEndMessage : ControlMessage {
    public required string Name { get; init; }
}

/// <summary>파일 탐색기의 한 줄(폴더 또는 파일)</summary>
public sealed class FileEntry {
    public required string Name { get; init; }
    public bool IsDir { get; init; }
    public long Size { get; init; }
    public long ModifiedUnixMs { get; init; }
}

// 서버 -> 에이전트: 원격 폴더 목록 요청
public sealed class FileListRequestMessage : ControlMessage {
    public int RequestId { get; init; }
    public string? Path { get; init; }
}

// 에이전트 -> 서버: 폴더 목록 응답
public sealed class FileListResponseMessage : ControlMessage {
    public int RequestId { get; init; }
    public bool Ok { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// These defaults keep Path and Entries non-null when the sender omits them, e.g. on an error
    /// reply.
    /// </summary>
    public string Path { get; init; } = ""; // 처리된 실제 폴더
    public List<FileEntry> Entries { get; init; } = new();
}

// 서버 -> 에이전트: 원격 파일 받기 요청
public sealed class FileDownloadRequestMessage : ControlMessage {
    public int RequestId { get; init; }
    public required string Path { get; init; }
}

// 에이전트 -> 서버: 파일 보내기 시작(Ok거나 Error)
public sealed class FileDownStartMessage : ControlMessage {
    public int RequestId { get; init; }
    public bool Ok { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Name and Size default to empty and zero, so a failed start with Ok false and an Error need
    /// send neither.
    /// </summary>
    public string Name { get; init; } = "";
    public long Size { get; init; }
}

// 에이전트 -> 서버: 파일 보내기 끝
public sealed class FileDownEndMessage : ControlMessage {
    public int RequestId { get; init; }
    public bool Ok { get; init; }
    public string? Error { get; init; }
}

// 서버 -> 에이전트: 원격 탐색기 파일/폴더 작업(이름 바꾸기/삭제/새 폴더)
public sealed class FileOpRequestMessage : ControlMessage {
    public int RequestId { get; init; }
    /// <summary>
    /// Op is a plain string, so deserialization does not reject an unexpected value.
    /// </summary>
    public required string Op { get; init; }      // rename | delete | newfolder
    public required string Path { get; init; }    // 작업 대상 경로
    public string? NewName { get; init; }         // 새 이름
}

// 에이전트 -> 서버: 파일/폴더 작업 결과
public sealed class FileOpResultMessage : ControlMessage {
    public int RequestId { get; init; }
    public bool Ok { get; init; }
    public string? Error { get; init; }
}

// 서버 -> 에이전트: 화면 보내기 방식(Full=원본, 아니면 화면 절약)
public sealed class ScreenModeMessage : ControlMessage {
    /// <summary>
    /// A missing Full reads as false, the saving mode.
    /// </summary>
    public bool Full { get; init; }
}

// 서버 -> 에이전트: 시스템 동작 요청
public sealed class SystemCommandMessage : ControlMessage {
    public required string Command { get; init; }
}

// 서버 -> 에이전트: 보여줄 모니터 선택
public sealed class SelectMonitorMessage : ControlMessage {
    /// <summary>
    /// Index is not range-checked here.
    /// </summary>
    public int Index { get; init; }
}

// 서버 -> 에이전트: 소리 전송 켜기/끄기
public sealed class AudioModeMessage : ControlMessage {
    public bool On { get; init; }
}

// 에이전트 -> 서버: 소리 형식(샘플레이트·채널 수)
public sealed class AudioStartMessage : ControlMessage {
    public int SampleRate { get; init; }
    public int Channels { get; init; }
}

// 자동 업데이트: 서버 -> 에이전트 (버전 + 무결성 해시)
public sealed class UpdateOfferMessage : ControlMessage {
    public required string Version { get; init; }
    /// <summary>
    /// UpdatePackage.Sha256 produces this form: 64 lowercase hex characters.
    /// </summary>
    public required string Sha256 { get; init; }   // ZIP의 SHA-256(무결성 검증)
    public long Size { get; init; }
    public bool Force { get; init; }               // 강제 적용 여부
}

// 서버 -> 에이전트: 지금 바로 적용
public sealed class UpdateApplyMessage : ControlMessage { }

// 서버 -> 에이전트: 준비된 업데이트 취소
public sealed class UpdateCancelMessage : ControlMessage {
    public string? Reason { get; init; }
}

// 에이전트 -> 서버: 업데이트 상태 보고
public sealed class UpdateStatusMessage : ControlMessage {
    /// <summary>
    /// State is free text rather than an enum, so both sides must use the same spellings.
    /// </summary>
    public required string State { get; init; }
    public long ReceivedBytes { get; init; }
    public long TotalBytes { get; init; }
    public string? Message { get; init; }
    /// <summary>에이전트가 실행 중인 현재 버전</summary>
    public string? CurrentVersion { get; init; }
}

// 영상 스트림 시작
public sealed class VideoStartMessage : ControlMessage {
    /// <summary>
    /// Codec and Encoder are free-form names; VideoCodecMessage uses the same kind of string to
    /// request a switch.
    /// </summary>
    public required string Codec { get; init; }     // 코덱 이름
    public int Width { get; init; }
    public int Height { get; init; }
    public int Fps { get; init; }
    public string? Encoder { get; init; }           // 인코더 이름
}

// 서버 -> 에이전트: 영상 코덱 전환
public sealed class VideoCodecMessage : ControlMessage {
    public required string Codec { get; init; }
}

// 서버 -> 에이전트: 미리보기 이미지 설정(간격 + 화질)
public sealed class ThumbParamsMessage : ControlMessage {
    /// <summary>
    /// Plain integers with no range enforced during deserialization.
    /// </summary>
    public int IntervalMs { get; init; }
    public int Quality { get; init; }
}
