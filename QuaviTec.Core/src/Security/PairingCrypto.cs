/*
 * Generates random pairing keys and nonces, and computes and checks the HMAC-SHA256 handshake
 * responses. Both sides call ComputeMac with the same key, label and nonces, then compare results
 * with VerifyMac.
 */
using System.Security.Cryptography;
using System.Text;

namespace QuaviTec.Core.Security;

/// <summary>
/// 페어링 키 기반 챌린지-응답 인증.
/// 응답: HMAC-SHA256(key, label || agentNonce || serverNonce)
///   - serverMac: 에이전트가 서버를 인증하기 위해 보냄(label = "server")
///   - agentMac : 서버가 에이전트를 인증하기 위해 보냄(label = "agent")
/// </summary>
public static class PairingCrypto {
    private const int KeySize = 32;
    private const int NonceSize = 16;

    /// <summary>
    /// 32 random bytes encode to a 44-character Base64 key.
    /// </summary>
    public static string GenerateKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(KeySize));

    /// <summary>
    /// 16 random bytes encode to 24 Base64 characters.
    /// </summary>
    public static string GenerateNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(NonceSize));

    public static string ComputeMac(string keyBase64, string label, string agentNonceBase64, string serverNonceBase64) {
        var key = KeyBytes(keyBase64);
        var prefix = Encoding.UTF8.GetBytes(label);
        // Nonces that are not valid Base64 make this method throw FormatException.
        var agentBytes = Convert.FromBase64String(agentNonceBase64);
        var serverBytes = Convert.FromBase64String(serverNonceBase64);

        // The parts are joined without separators; "server" plus two 16-byte nonces gives a
        // 38-byte message.
        var message = new byte[prefix.Length + agentBytes.Length + serverBytes.Length];
        int o = 0;
        prefix.CopyTo(message.AsSpan(o)); o += prefix.Length;
        agentBytes.CopyTo(message.AsSpan(o)); o += agentBytes.Length;
        serverBytes.CopyTo(message.AsSpan(o)); o += serverBytes.Length;

        return Convert.ToBase64String(HMACSHA256.HashData(key, message));
    }

    // Base64 키는 디코딩해서, 그렇지 않은 문장은 UTF-8 바이트로 사용(양쪽이 같은 키면 일치)
    private static byte[] KeyBytes(string key) {
        try { return Convert.FromBase64String(key); }
        catch (FormatException) { return Encoding.UTF8.GetBytes(key); }
    }

    /// <summary>상수 시간 비교(타이밍 공격 방지)</summary>
    public static bool VerifyMac(string expectedBase64, string actualBase64) {
        try {
            var expected = Convert.FromBase64String(expectedBase64);
            var actual = Convert.FromBase64String(actualBase64);
            // FixedTimeEquals returns false for arrays of different length, and malformed Base64
            // on either side also yields false instead of throwing.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        } catch (FormatException) {
            return false;
        }
    }
}
