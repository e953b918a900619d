/*
 * Splits a byte stream into typed frames. Each frame is a 1-byte type, a 4-byte big-endian payload
 * length and the payload, and each connection starts with one 8-byte preamble of magic plus
 * version. All writers share one semaphore, so a frame's header and payload reach the stream
 * together. Reads go through ReadExactlyAsync, which loops until the requested count arrives and
 * treats a close at a frame boundary differently from a close in the middle of a frame.
 */
using System.Buffers.Binary;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Core.Net;

/// <summary>
/// 스트림 위의 프레임 코덱 — 쓰기는 전송 잠금으로 직렬화(1바이트라도 섞이면 스트림 전체가 깨짐).
/// 읽기는 단일 소비자 전제(채널별 수신 루프 1개).
/// </summary>
public sealed class FrameStream : IDisposable
{
    private readonly Stream _inner;
    /// <summary>
    /// Allows one writer at a time. The header, payload and flush all run under it, so concurrent
    /// WriteFrameAsync calls cannot interleave bytes.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public FrameStream(Stream inner) => _inner = inner;

    /// <summary>
    /// 연결 직후 스트림 시작 프리앰블 — 매직 4바이트 + 버전 4바이트.
    /// </summary>
    public async Task WritePreambleAsync(CancellationToken ct = default)
    {
        var b = new byte[8];
        QuaviTecProtocol.Magic.CopyTo(b);
        // Bytes 0..3 hold the magic and bytes 4..7 the version. Writing at offset 4 relies on the
        // magic being exactly 4 bytes.
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(4), QuaviTecProtocol.Version);
        await _inner.WriteAsync(b, ct).ConfigureAwait(false);
        await _inner.FlushAsync(ct).ConfigureAwait(false);
    }

    public async Task ReadPreambleAsync(CancellationToken ct = default)
    {
        var b = await ReadExactlyAsync(8, ct).ConfigureAwait(false);
        // The magic is checked before the version, so a connection speaking another protocol is
        // reported as such and not as a version mismatch.
        if (!b.AsSpan(0, 4).SequenceEqual(QuaviTecProtocol.Magic))
            throw new InvalidDataException("QuaviTec 프레임 매직이 아닙니다. 잘못된 연결일 수 있습니다.");
        var version = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(4));
        if (version != QuaviTecProtocol.Version)
            throw new InvalidDataException($"프로토콜 버전 불일치: 상대 {version}, 내 {QuaviTecProtocol.Version}. 양쪽을 같은 버전으로 업데이트하세요.");
    }

    public async Task WriteFrameAsync(FrameType type, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        if (payload.Length > QuaviTecProtocol.MaxFramePayload)
            throw new ArgumentOutOfRangeException(nameof(payload), $"프레임 페이로드가 상한({QuaviTecProtocol.MaxFramePayload}바이트)을 넘었습니다.");
        // Byte 0 is the type and bytes 1..4 are the big-endian length. For example, a 300-byte
        // payload gives length bytes 00 00 01 2C.
        var header = new byte[5];
        header[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _inner.WriteAsync(header, ct).ConfigureAwait(false);
            if (!payload.IsEmpty)
                await _inner.WriteAsync(payload, ct).ConfigureAwait(false);
            await _inner.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>다음 프레임. 상대가 정상 종료(프레임 경계에서 연결 종료)했으면 null.</summary>
    public async Task<Frame?> ReadFrameAsync(CancellationToken ct = default)
    {
        var header = await ReadExactlyAsync(5, ct, allowEof: true).ConfigureAwait(false);
        if (header is null) return null; // 프레임 경계에서의 정상 종료
        var type = (FrameType)header[0];
        var len = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
        // The length is checked before any payload buffer is allocated, so a corrupt header cannot
        // request a huge or negative allocation.
        if (len < 0 || len > QuaviTecProtocol.MaxFramePayload)
            throw new InvalidDataException($"프레임 길이가 비정상입니다: {len}");
        var payload = len == 0 ? Array.Empty<byte>() : await ReadExactlyAsync(len, ct).ConfigureAwait(false);
        return new Frame(type, payload);
    }

    private async Task<byte[]?> ReadExactlyAsync(int count, CancellationToken ct, bool allowEof = false)
    {
        var buf = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await _inner.ReadAsync(buf.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // A zero-byte read counts as a normal close only before the first header byte. End
                // of stream after a partial read always throws.
                if (read == 0 && allowEof) return null;
                throw new EndOfStreamException("상대가 프레임 도중에 연결을 끊었습니다.");
            }
            read += n;
        }
        return buf;
    }

    public void Dispose()
    {
        _writeLock.Dispose();
        _inner.Dispose();
    }
}

/// <summary>수신 프레임(스냅샷 값).</summary>
public readonly record struct Frame(FrameType Type, byte[] Payload);
