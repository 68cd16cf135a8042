using JaldeZa.Models;
using Xunit;

namespace JaldeZa.Tests;

public class ConfigManagerTests : IDisposable
{
    private const string Sing = "{\"outbounds\":[{\"tag\":\"wg-ru\"}]}";
    private readonly string _dir = Directory.CreateTempSubdirectory("jz-cfg-").FullName;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SaveSuburlRefusesBadLinksAndClearsEveryCachedConfig()
    {
        var cfg = new ConfigManager(_dir);
        Assert.False(cfg.SaveSuburl("  ").ok);
        Assert.False(cfg.SaveSuburl("https://example.test/other/abc").ok);
        Assert.False(cfg.HasSuburl());

        foreach (var p in VpnProfile.All)
            foreach (var e in VpnExit.All)
                File.WriteAllText(cfg.CachedConfigPath(p, e), Sing);
        Assert.Equal((true, ""), cfg.SaveSuburl(" https://vpn.example.test/api/vpn/sub/tok?x=1 "));
        Assert.Equal("https://vpn.example.test/api/vpn/sub/tok", cfg.BaseUrl());
        Assert.Empty(Directory.GetFiles(_dir, "config-*-*.json"));
    }

    [Fact]
    public async Task SetActiveDownloadsPerProfileAndExitAndFallsBackToCache()
    {
        var answer = (200, Sing);
        using var srv = new LocalHttp(_ => answer);
        var cfg = new ConfigManager(_dir);
        cfg.SaveSuburl(srv.Base + "/api/vpn/sub/tok");

        Assert.Equal((true, ""), await cfg.SetActiveAsync(VpnProfile.NlAll, VpnExit.Second, _http));
        Assert.Equal("/api/vpn/sub/tok?profile=nl_all&exit=second", srv.Requests[^1]);
        Assert.Equal(Sing, File.ReadAllText(cfg.CachedConfigPath(VpnProfile.NlAll, VpnExit.Second)));
        Assert.Equal(Sing, File.ReadAllText(cfg.ActiveConfig));
        Assert.Equal((VpnProfile.NlAll, VpnExit.Second), cfg.LoadChoice());

        // Not a sing-box config: the cache stays and becomes the active config.
        answer = (200, "{\"error\":\"expired\"}");
        File.WriteAllText(cfg.ActiveConfig, "old");
        Assert.True((await cfg.SetActiveAsync(VpnProfile.NlAll, VpnExit.Second, _http)).ok);
        Assert.Equal(Sing, File.ReadAllText(cfg.ActiveConfig));

        // A failed download with no cache for that pair is an error, and the choice stays.
        answer = (500, "");
        var (ok, err) = await cfg.SetActiveAsync(VpnProfile.Smart, VpnExit.Primary, _http);
        Assert.False(ok);
        Assert.Contains("кэша нет", err);
        Assert.Equal("/api/vpn/sub/tok?profile=smart", srv.Requests[^1]);
        Assert.Equal((VpnProfile.NlAll, VpnExit.Second), cfg.LoadChoice());
    }

    [Fact]
    public void LoadChoiceFallsBackToSmartPrimary()
    {
        var cfg = new ConfigManager(_dir);
        Assert.Equal((VpnProfile.Smart, VpnExit.Primary), cfg.LoadChoice());
        File.WriteAllText(cfg.ChoiceFile, "{\"profile\":");
        Assert.Equal((VpnProfile.Smart, VpnExit.Primary), cfg.LoadChoice());
        File.WriteAllText(cfg.ChoiceFile, "{\"profile\":\"gone\",\"exit\":\"second\"}");
        Assert.Equal((VpnProfile.Smart, VpnExit.Second), cfg.LoadChoice());
    }
}
