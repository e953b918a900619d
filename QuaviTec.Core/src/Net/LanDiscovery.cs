/*
 * Builds and checks UDP datagrams for finding a manager on the local network. A probe carries
 * magic, a type byte, a room ID derived from the pairing key and a 16-byte nonce. A reply repeats
 * that header and adds a big-endian control port and an HMAC-SHA256, keyed by the pairing key,
 * over the nonce and port. The asking side sends BuildProbe with NewNonce, and the answering side
 * matches it with TryReadProbe and responds with BuildReply. The asking side takes the port only
 * when TryReadReply finds the same room ID, its own nonce and a matching MAC.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace QuaviTec.Core.Net;

/// <summary>
/// LAN 자동 탐색 — MDSC 매직 UDP. 방 ID(페어링 키에서 유도)와 16바이트 난수로 요청하고,
/// 응답은 제어 포트와 페어링 키 기반 HMAC으로 확인한다.
/// </summary>
public static class LanDiscovery
{
    public const byte ProbeType = 1;
    public const byte ReplyType = 2;

    private const int RoomIdBytes = 32;
    private const int NonceBytes = 16;
    private const int MacBytes = 32;

    // probe: 매직4 + 종류1 + 룸ID32 + 난수16 = 53바이트
    // reply: 매직4 + 종류1 + 룸ID32 + 난수16 + 제어포트2 + 확인MAC32 = 87바이트
    public const int ProbeSize = 4 + 1 + RoomIdBytes + NonceBytes;
    /// <summary>
    /// 53 + 2 + 32 = 87 bytes. The port starts at offset 53 and the MAC at offset 55.
    /// </summary>
    public const int ReplySize = ProbeSize + 2 + MacBytes;

    public static ReadOnlySpan<byte> Magic => "MDSC"u8;

    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(NonceBytes);

    public static byte[] BuildProbe(string pairingKey, ReadOnlySpan<byte> nonce)
    {
        var probe = new byte[ProbeSize];
        WriteHeader(probe, ProbeType, pairingKey, nonce);
        return probe;
    }

    public static bool TryReadProbe(ReadOnlySpan<byte> datagram, string pairingKey, out byte[] nonce)
    {
        nonce = [];
        if (datagram.Length < ProbeSize || !HeaderMatches(datagram, ProbeType, pairingKey)) return false;
        // Offset 37 is 4 magic + 1 type + 32 room ID. The nonce is copied out so it outlives the
        // datagram span.
        nonce = datagram.Slice(37, NonceBytes).ToArray();
        return true;
    }

    /// <summary>probe에 답하는 응답을 만든다.</summary>
    public static byte[] BuildReply(string pairingKey, ReadOnlySpan<byte> nonce, int controlPort)
    {
        var reply = new byte[ReplySize];
        WriteHeader(reply, ReplyType, pairingKey, nonce);
        var offset = ProbeSize;
        // The cast keeps only the low 16 bits. ComputeMac applies the same cast, so the MAC covers
        // the port value as written.
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(offset), (ushort)controlPort);
        ComputeMac(pairingKey, nonce, controlPort).CopyTo(reply.AsSpan(offset + 2));
        return reply;
    }

    public static bool TryReadReply(ReadOnlySpan<byte> datagram, string pairingKey,
        ReadOnlySpan<byte> expectedNonce, out int controlPort)
    {
        controlPort = 0;
        if (datagram.Length < ReplySize || !HeaderMatches(datagram, ReplyType, pairingKey)) return false;
        var nonce = datagram.Slice(37, NonceBytes);
        // A reply must echo the nonce from this side's own probe, so replies to other or earlier
        // probes are dropped.
        if (!CryptographicOperations.FixedTimeEquals(nonce, expectedNonce)) return false;
        var offset = ProbeSize;
        var port = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(offset, 2));
        // The port is unsigned, so this rejects only port 0, and it does so before the MAC is
        // computed.
        if (port <= 0) return false;
        // The MAC is recomputed from the received nonce and port and compared in constant time, so
        // any change to either makes the comparison fail.
        if (!CryptographicOperations.FixedTimeEquals(datagram.Slice(offset + 2, MacBytes), ComputeMac(pairingKey, nonce, port)))
            return false;
        controlPort = port;
        return true;
    }

    private static void WriteHeader(byte[] datagram, byte type, string pairingKey, ReadOnlySpan<byte> nonce)
    {
        // Both builders pass through here, so a nonce of the wrong length throws instead of
        // producing a misaligned datagram.
        if (nonce.Length != NonceBytes) throw new ArgumentException($"난수는 {NonceBytes}바이트여야 합니다.", nameof(nonce));
        Magic.CopyTo(datagram);
        datagram[4] = type;
        RelayProtocol.RoomId(pairingKey).CopyTo(datagram.AsSpan(5));
        nonce.CopyTo(datagram.AsSpan(37));
    }

    private static bool HeaderMatches(ReadOnlySpan<byte> datagram, byte type, string pairingKey)
    {
        if (!datagram[..4].SequenceEqual(Magic) || datagram[4] != type) return false;
        // The cheap magic and type checks run first. The room ID is derived and compared only for
        // datagrams that match both.
        return CryptographicOperations.FixedTimeEquals(datagram.Slice(5, RoomIdBytes), RelayProtocol.RoomId(pairingKey));
    }

    /// <summary>확인 MAC — 페어링 키로 난수 + 제어 포트를 HMAC-SHA256.</summary>
    private static byte[] ComputeMac(string pairingKey, ReadOnlySpan<byte> nonce, int controlPort)
    {
        Span<byte> data = stackalloc byte[NonceBytes + 2];
        nonce.CopyTo(data);
        BinaryPrimitives.WriteUInt16BigEndian(data[NonceBytes..], (ushort)controlPort);
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(pairingKey), data);
    }
}
