/*
 * Builds and parses RFC 6455 WebSocket frames for browser connections over an already-open stream.
 * Encode writes each message as a single final, unmasked frame. SendAsync encodes the frame before
 * taking the caller's semaphore and holds the semaphore only around the write and flush, so
 * senders that share a stream never interleave frame bytes. ReadAsync pulls the header, extended
 * length, mask and body through ReadExactAsync, and it returns null whenever the stream ends
 * mid-frame or the declared length is out of range.
 */
using System.Buffers.Binary;
using System.IO;
using System.Threading;

namespace QuaviTec.Server.Web;

/// <summary>WebSocket(RFC 6455) 프레이밍 — 브라우저 접속용.</summary>
internal static class WebSocketFraming
{
    public const byte OpText = 0x1, OpBinary = 0x2, OpClose = 0x8, OpPing = 0x9, OpPong = 0xA;
    /// <summary>수신 메시지의 상한(바이트).</summary>
    public const int MaxIncoming = 1024 * 1024;
    public static byte[] Encode(byte opcode, ReadOnlySpan<byte> payload)
    {
        // The header size depends on the payload length: a 100-byte payload needs 2 bytes, 1000
        // bytes needs 4 (the 126 marker plus a 16-bit length), and 70000 bytes needs 10 (the 127
        // marker plus a 64-bit length).
        int headerLen = payload.Length < 126 ? 2 : payload.Length <= 0xFFFF ? 4 : 10;
        var frame = new byte[headerLen + payload.Length];
        frame[0] = (byte)(0x80 | opcode); // FIN + opcode — 1프레임 = 1메시지
        if (payload.Length < 126) frame[1] = (byte)payload.Length;
        else if (payload.Length <= 0xFFFF) { frame[1] = 126; BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), (ushort)payload.Length); }
        else { frame[1] = 127; BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(2), payload.Length); }
        payload.CopyTo(frame.AsSpan(headerLen)); // 서버 → 클라이언트는 마스킹하지 않는다
        return frame;
    }

    public static async Task SendAsync(Stream stream, SemaphoreSlim gate, byte opcode, byte[] payload, CancellationToken ct)
    {
        byte[] frame = Encode(opcode, payload);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { await stream.WriteAsync(frame, ct).ConfigureAwait(false); await stream.FlushAsync(ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>프레임 하나를 읽는다(클라이언트 마스킹 해제). 소켓이 닫히면 null.</summary>
    public static async Task<(byte Opcode, byte[] Payload)?> ReadAsync(Stream stream, CancellationToken ct)
    {
        byte[]? head = await ReadExactAsync(stream, 2, ct).ConfigureAwait(false);
        if (head is null) return null;
        byte opcode = (byte)(head[0] & 0x0F);
        bool masked = (head[1] & 0x80) != 0;
        // The low seven bits hold either the length itself or the 126/127 markers that select an
        // extended length field.
        long length = head[1] & 0x7F;
        if (length == 126)
        {
            byte[]? ext = await ReadExactAsync(stream, 2, ct).ConfigureAwait(false);
            if (ext is null) return null;
            length = BinaryPrimitives.ReadUInt16BigEndian(ext);
        }
        else if (length == 127)
        {
            byte[]? ext = await ReadExactAsync(stream, 8, ct).ConfigureAwait(false);
            if (ext is null) return null;
            length = BinaryPrimitives.ReadInt64BigEndian(ext);
        }
        // This check runs before any body buffer is allocated. A 64-bit length with its top bit
        // set reads as negative and is rejected here, which also keeps the int cast below in
        // range.
        if (length < 0 || length > MaxIncoming) return null; // 비정상 — 끊는다
        byte[] mask = Array.Empty<byte>();
        if (masked)
        {
            byte[]? m = await ReadExactAsync(stream, 4, ct).ConfigureAwait(false);
            // If the stream closes during the mask, the mask becomes empty, so the length check
            // that follows rejects the frame.
            mask = m ?? Array.Empty<byte>();
            if (mask.Length != 4) return null;
        }
        byte[] payload = Array.Empty<byte>();
        if (length > 0)
        {
            byte[]? body = await ReadExactAsync(stream, (int)length, ct).ConfigureAwait(false);
            if (body is null) return null;
            payload = body;
        }
        // The four mask bytes repeat across the payload, and i & 3 selects index i mod 4.
        if (masked) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i & 3];
        return (opcode, payload);
    }
    private static async Task<byte[]?> ReadExactAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count]; int read = 0;
        while (read < count)
        {
            int r = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            // A zero-byte read means the peer closed the stream, and any partially read bytes are
            // discarded.
            if (r == 0) return null;
            read += r;
        }
        return buffer;
    }
}
