using QuaviTec.Core.Net;
using QuaviTec.Core.Security;

namespace QuaviTec.Tests;

public class LanDiscoveryTests
{
    private static readonly string Key = PairingCrypto.GenerateKey();

    [Fact]
    public void ProbeAndReplyWithTheRightKeyGiveThePort()
    {
        var nonce = LanDiscovery.NewNonce();
        Assert.True(LanDiscovery.TryReadProbe(LanDiscovery.BuildProbe(Key, nonce), Key, out var got));
        Assert.Equal(nonce, got);
        Assert.True(LanDiscovery.TryReadReply(LanDiscovery.BuildReply(Key, got, 48610), Key, nonce, out var port));
        Assert.Equal(48610, port);
    }

    [Fact]
    public void WrongKeyNonceOrTamperedPortIsRejected()
    {
        var other = PairingCrypto.GenerateKey();
        var nonce = LanDiscovery.NewNonce();
        Assert.False(LanDiscovery.TryReadProbe(LanDiscovery.BuildProbe(other, nonce), Key, out _));
        Assert.False(LanDiscovery.TryReadReply(LanDiscovery.BuildReply(other, nonce, 48610), Key, nonce, out _));
        Assert.False(LanDiscovery.TryReadReply(LanDiscovery.BuildReply(Key, nonce, 48610), Key, LanDiscovery.NewNonce(), out _));
        var tampered = LanDiscovery.BuildReply(Key, nonce, 48610);
        tampered[LanDiscovery.ProbeSize + 1] ^= 1; // 포트 하위 바이트
        Assert.False(LanDiscovery.TryReadReply(tampered, Key, nonce, out var port));
        Assert.Equal(0, port);
    }
}
