using QuaviTec.Core.Net;
using QuaviTec.Core.Protocol;

namespace QuaviTec.Tests;

public class FrameStreamTests
{
    [Fact]
    public async Task PreambleAndFrameRoundTrip()
    {
        var ms = new MemoryStream();
        var w = new FrameStream(ms);
        await w.WritePreambleAsync();
        await w.WriteFrameAsync(FrameType.Input, new byte[] { 1, 2, 3 });
        ms.Position = 0;
        var r = new FrameStream(ms);
        await r.ReadPreambleAsync();
        var f = await r.ReadFrameAsync();
        Assert.Equal(FrameType.Input, f!.Value.Type);
        Assert.Equal(new byte[] { 1, 2, 3 }, f.Value.Payload);
        Assert.Null(await r.ReadFrameAsync());
    }
}
