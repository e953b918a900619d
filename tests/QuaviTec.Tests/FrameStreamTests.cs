using System.Buffers.Binary;
using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Tests;

public class FrameStreamTests
{
    [Fact]
    public async Task PreambleAndFramesRoundTripThenCleanEof()
    {
        var ms = new MemoryStream();
        var w = new FrameStream(ms);
        await w.WritePreambleAsync();
        await w.WriteFrameAsync(FrameType.Input, new byte[] { 1, 2, 3 });
        await w.WriteFrameAsync(FrameType.Control, ReadOnlyMemory<byte>.Empty);
        ms.Position = 0;
        var r = new FrameStream(ms);
        await r.ReadPreambleAsync();
        var f = await r.ReadFrameAsync();
        Assert.Equal(FrameType.Input, f!.Value.Type);
        Assert.Equal(new byte[] { 1, 2, 3 }, f.Value.Payload);
        var empty = await r.ReadFrameAsync();
        Assert.Equal(FrameType.Control, empty!.Value.Type);
        Assert.Empty(empty.Value.Payload);
        Assert.Null(await r.ReadFrameAsync());
    }

    [Theory]
    [InlineData("MOAX", 1)]
    [InlineData("MOAD", 2)]
    public async Task BadPreambleIsRefused(string magic, int version)
    {
        var b = new byte[8];
        System.Text.Encoding.ASCII.GetBytes(magic).CopyTo(b, 0);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(4), version);
        await Assert.ThrowsAsync<InvalidDataException>(() => new FrameStream(new MemoryStream(b)).ReadPreambleAsync());
    }

    [Fact]
    public async Task OverLongLengthIsRefusedBothWays()
    {
        var header = new byte[5];
        header[0] = (byte)FrameType.Video;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), QuaviTecProtocol.MaxFramePayload + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => new FrameStream(new MemoryStream(header)).ReadFrameAsync());
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new FrameStream(new MemoryStream())
            .WriteFrameAsync(FrameType.Video, new byte[QuaviTecProtocol.MaxFramePayload + 1]));
    }

    [Theory]
    [InlineData(new byte[] { 1, 0, 0 })]              // 헤더 도중
    [InlineData(new byte[] { 1, 0, 0, 0, 3, 9 })]     // 페이로드 도중
    public async Task EofMidFrameThrows(byte[] data)
    {
        await Assert.ThrowsAsync<EndOfStreamException>(() => new FrameStream(new MemoryStream(data)).ReadFrameAsync());
    }
}
