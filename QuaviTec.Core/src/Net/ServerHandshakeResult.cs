using QuaviTec.Core.Protocol;

namespace QuaviTec.Core.Net;

/// <summary>매니저 쪽 핸드셰이크 결과 — 수락 여부, 에이전트의 헬로, 배정한 슬롯(거절이면 0).</summary>
public sealed record ServerHandshakeResult(bool Ok, HelloMessage Hello, int Slot);
