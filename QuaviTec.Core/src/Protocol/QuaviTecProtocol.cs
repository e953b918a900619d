namespace QuaviTec.Core.Protocol;

/// <summary>원격 제어 프로토콜 상수.</summary>
public static class QuaviTecProtocol
{
    /// <summary>프로토콜 버전 — 프리앰블에서 양쪽이 확인한다.</summary>
    public const int Version = 1;

    /// <summary>제어 채널 기본 포트(TCP).</summary>
    public const int DefaultControlPort = 48610;

    /// <summary>미디어 채널 기본 포트(UDP) — 영상.</summary>
    public const int DefaultMediaPort = 48611;

    /// <summary>자동 탐색 UDP 포트.</summary>
    public const int DefaultDiscoveryPort = 48612;

    /// <summary>내장 웹 UI 기본 포트(TCP).</summary>
    public const int DefaultWebPort = 48613;

    /// <summary>프레임 페이로드 상한 — 실수로 거대한 길이를 읽는 것(메모리 폭주)을 막는다.</summary>
    public const int MaxFramePayload = 16 * 1024 * 1024;

    /// <summary>하트비트 주기(초).</summary>
    public const int HeartbeatSeconds = 5;

    /// <summary>연결 시 가장 먼저 보내는 매직 — "MOAD".</summary>
    public static ReadOnlySpan<byte> Magic => "MOAD"u8;
}
