/*
 * Records a login outcome: HTTP status, optional error code and message, and tokens and account on
 * success.
 */
namespace QuaviTec.Core.Licensing;

public sealed record LoginResult(
    int Status,
    string? Code,
    string? Message,
    string? AccessToken,
    string? RefreshToken,
    PassAccount? Account)
{
    public bool Ok => Status is >= 200 and < 300;

    /// <summary>
    /// A server message wins; otherwise the status picks the text, with 0 meaning no response.
    /// </summary>
    public string DisplayMessage => Message ?? Status switch
    {
        0 => "서버에 연결하지 못했습니다.",
        401 => "아이디 또는 비밀번호가 올바르지 않습니다.",
        402 => "구독 기간이 만료되었거나 잔액이 부족합니다.",
        403 => "정지된 계정입니다.",
        409 => "다른 기기에서 로그인되어 있습니다.",
        429 => "잠시 후 다시 시도해 주세요.",
        _ => $"로그인 실패 (HTTP {Status})",
    };
}
