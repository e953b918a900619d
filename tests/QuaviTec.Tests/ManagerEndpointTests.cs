using QuaviTec.Core.Net;

namespace QuaviTec.Tests;

public class ManagerEndpointTests
{
    [Fact]
    public void ResolveKeepsUsableEntriesElseFallsBackToLegacy()
    {
        var host = new ManagerEndpoint { Host = "10.0.0.5" };
        var blank = new ManagerEndpoint();
        var relayWithoutHost = new ManagerEndpoint { UseRelay = true, Host = "10.0.0.6" };
        var legacy = new ManagerEndpoint { AutoDiscover = true };
        Assert.Equal([host], ManagerEndpoint.Resolve([blank, host, relayWithoutHost], legacy));
        Assert.Equal([legacy], ManagerEndpoint.Resolve([blank], legacy));
        Assert.Equal([legacy], ManagerEndpoint.Resolve(null, legacy));
        Assert.Empty(ManagerEndpoint.Resolve([blank], new ManagerEndpoint()));
    }

    [Theory]
    [InlineData("교실", true, true, "교실")]
    [InlineData("", true, true, "릴레이 r.example:48620")]
    [InlineData("", false, true, "자동 탐색(같은 네트워크)")]
    [InlineData(" ", false, false, "h:48610")]
    public void DisplayPrefersLabelThenRelayThenDiscoveryThenHostPort(string label, bool relay, bool auto, string expected)
    {
        var m = new ManagerEndpoint { Label = label, UseRelay = relay, AutoDiscover = auto, RelayHost = "r.example", Host = "h" };
        Assert.Equal(expected, m.Display);
    }
}
