/*
 * Both flags are derived from the stored values, and they can never both be true.
 */
namespace QuaviTec.Core.Licensing;

public sealed record PairingResult(int Status, string? Code, string? Message, PairingInfo? Info)
{
    /// <summary>
    /// A 2xx status with null Info is still false.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300 && Info != null;
    public bool NotSupported => Status is 404 or 405;
}
