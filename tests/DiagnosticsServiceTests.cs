using JaldeZa.Models;
using Xunit;

namespace JaldeZa.Tests;

public class DiagnosticsServiceTests
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    [Fact]
    public async Task PublicIpFallsThroughFailedAndGarbageServices()
    {
        using var srv = new LocalHttp(r => r.Url!.AbsolutePath switch
        {
            "/down" => (500, "oops"),
            "/garbage" => (200, "<html>12345</html>"),
            "/number" => (200, "12345"),
            _ => (200, "203.0.113.7\n"),
        });
        var diag = new DiagnosticsService(Http)
        {
            IpServices = new[] { srv.Base + "/down", srv.Base + "/garbage", srv.Base + "/number", srv.Base + "/ip" },
        };
        Assert.Equal(("203.0.113.7", "127.0.0.1"), await diag.GetPublicIpAsync());

        diag.IpServices = new[] { srv.Base + "/down", $"http://127.0.0.1:{LocalHttp.FreePort()}/" };
        Assert.Equal((null, null), await diag.GetPublicIpAsync());
    }

    [Fact]
    public async Task RunAsyncJudgesTheExitAndTheTunnel()
    {
        var country = "nl\n";
        using var srv = new LocalHttp(r => r.Url!.AbsolutePath switch
        {
            "/ip" => (200, "198.51.100.20"),
            "/country/198.51.100.20" => (200, country),
            _ => (404, ""),
        });
        var diag = new DiagnosticsService(Http)
        {
            IpServices = new[] { srv.Base + "/ip" },
            CountryUrl = srv.Base + "/country/{ip}",
            ClashApi = $"http://127.0.0.1:{LocalHttp.FreePort()}",
        };

        var r = await diag.RunAsync("192.0.2.1", "nl_all");
        Assert.True(r.TunnelAlive);
        Assert.True(r.ExitIpIsNl);
        Assert.True(r.ExitIpChanged);
        Assert.Equal(("198.51.100.20", "NL"), (r.ExitIp, r.ExitCountry));
        Assert.False(r.NlReachable);
        Assert.Contains("198.51.100.20 (NL)", r.Summary);
        Assert.DoesNotContain("выход не в NL", r.Error);

        // In nl_all an exit outside NL is the problem named.
        country = "RU";
        r = await diag.RunAsync("198.51.100.20", "nl_all");
        Assert.True(r.TunnelAlive);
        Assert.False(r.ExitIpChanged);
        Assert.Contains("выход не в NL (RU)", r.Summary);

        diag.IpServices = new[] { srv.Base + "/none" };
        r = await diag.RunAsync("192.0.2.1", "direct_all");
        Assert.False(r.TunnelAlive);
        Assert.False(r.ExitIpChanged);
        Assert.StartsWith("Туннель не работает", r.Summary);
        Assert.Contains("exit-IP не прочитать", r.Error);
        Assert.DoesNotContain("NL", r.Error);
    }
}
