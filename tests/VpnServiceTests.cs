using JaldeZa.Models;
using Xunit;

namespace JaldeZa.Tests;

/// <summary>The engine and Clash API jobs with the sing-box stand-in from stubs/.</summary>
public class VpnServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jz-vpn-").FullName;
    private readonly VpnService _vpn;

    public VpnServiceTests() => _vpn = new VpnService(_dir);

    public void Dispose()
    {
        _vpn.ForceStopOnStartup();
        Directory.Delete(_dir, true);
    }

    // File.Copy keeps the stand-in's execute bit.
    private void InstallStub() => File.Copy(Path.Combine(AppContext.BaseDirectory, "sing-box.exe"), _vpn.SingBoxExe);

    [Fact]
    public async Task StartReportsMissingFilesAndConfigWithoutOutbounds()
    {
        Assert.Contains("sing-box.exe не найден", (await _vpn.StartAsync()).err);
        InstallStub();
        Assert.Contains("config.json не найден", (await _vpn.StartAsync()).err);

        File.WriteAllText(_vpn.ConfigJson, "{\"log\":{}}");
        var (ok, err) = await _vpn.StartAsync();
        Assert.False(ok);
        Assert.StartsWith("sing-box завершился сразу (код 1)", err);
        Assert.False(_vpn.IsRunning());
    }

    [Fact]
    public async Task StartStopAndClashApiThroughTheStandIn()
    {
        using var probe = new LocalHttp(_ => (200, "probe body"));
        var port = LocalHttp.FreePort();
        InstallStub();
        File.WriteAllText(_vpn.ConfigJson,
            "{\"outbounds\":[{\"tag\":\"wg-ru\"},{\"tag\":\"nl-xray\"}]," +
            $"\"experimental\":{{\"clash_api\":{{\"external_controller\":\"127.0.0.1:{port}\"}}}}}}");
        var diag = new DiagnosticsService(new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
        {
            ClashApi = $"http://127.0.0.1:{port}",
            ProbeUrls = new[] { probe.Base + "/generate_204", $"http://127.0.0.1:{LocalHttp.FreePort()}/" },
            IpServices = new[] { probe.Base + "/ip" },
        };

        Assert.Equal((true, ""), await _vpn.StartAsync());
        Assert.True(_vpn.IsRunning());

        var before = await diag.ClashTotalsAsync();
        Assert.NotNull(await diag.ClashDelayAsync("wg-ru"));
        Assert.Null(await diag.ClashDelayAsync("no-such"));
        var after = await diag.ClashTotalsAsync();
        Assert.True(after!.Value.down > before!.Value.down && after.Value.up > before.Value.up);
        Assert.Contains("/generate_204", probe.Requests);

        var report = await diag.RunServerTestsAsync();
        Assert.Contains("wg-ru:", report);
        Assert.Contains("nl-xray:", report);
        Assert.Contains("нет ответа", report);
        Assert.Contains("exit-IP: не удалось определить", report);

        Assert.Equal((true, ""), await _vpn.StopAsync());
        Assert.False(_vpn.IsRunning());
        Assert.Null(await diag.ClashDelayAsync("wg-ru"));
        Assert.Null(await diag.ClashTotalsAsync());
    }
}
