namespace QuaviTec.Server;

/// <summary>시작 역할 — 콘솔(매니저) 또는 PC(클라이언트). None 은 고르지 않고 닫은 것.</summary>
public enum StartMode
{
    None,
    Server,
    Client,
}
