using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace JaldeZa.Models;

/// <summary>Диагностика: публичный IP, TUN-адаптер, туннель, пинги и счётчики через Clash API sing-box.</summary>
public class DiagnosticsService
{
    private readonly HttpClient _http;

    /// <summary>Services that answer with the caller's address as plain text, asked in order.</summary>
    public string[] IpServices { get; set; } = { "https://api.ipify.org", "https://icanhazip.com", "https://ifconfig.me/ip" };
    /// <summary>Country lookup answering a two-letter code as plain text; {ip} is replaced.</summary>
    public string CountryUrl { get; set; } = "https://ipinfo.io/{ip}/country";
    /// <summary>sing-box experimental.clash_api.external_controller.</summary>
    public string ClashApi { get; set; } = "http://127.0.0.1:9090";
    /// <summary>URLs the outbounds are timed against; the first one is the tiles' ping probe.</summary>
    public string[] ProbeUrls { get; set; } = { "https://www.gstatic.com/generate_204", "https://cp.cloudflare.com/generate_204" };

    public DiagnosticsService(HttpClient http) => _http = http;

    /// <summary>The first answer that is an IP address, with the host that gave it; (null, null) when none.</summary>
    public async Task<(string? ip, string? source)> GetPublicIpAsync()
    {
        foreach (var url in IpServices)
        {
            try
            {
                var text = (await _http.GetStringAsync(url)).Trim();
                // IPv4 must round-trip, so a bare number such as "12345" is not taken for 0.0.48.57.
                if (IPAddress.TryParse(text, out var a) &&
                    (a.AddressFamily == AddressFamily.InterNetworkV6 || a.ToString() == text))
                    return (text, new Uri(url).Host);
                Logger.Instance.Vpn($"{url}: ответ не похож на IP", LogLevel.Warn);
            }
            catch (Exception ex) { Logger.Instance.Vpn($"{url}: {ex.Message}", LogLevel.Warn); }
        }
        return (null, null);
    }

    /// <summary>An interface that is up and is the engine's wintun adapter.</summary>
    public bool TunAdapterUp()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                (n.Name.Contains("wintun", StringComparison.OrdinalIgnoreCase) ||
                 n.Description.Contains("wintun", StringComparison.OrdinalIgnoreCase)));
        }
        catch { return false; }
    }

    /// <summary>
    /// The tunnel counts as alive when the exit IP can be read through it; NL is asked only in
    /// the profiles that use nl-xray.
    /// </summary>
    public async Task<DiagResult> RunAsync(string? baselineIp, string profileKey)
    {
        bool tun = TunAdapterUp();
        var (ip, _) = await GetPublicIpAsync();
        var country = ip != null ? await CountryAsync(ip) ?? "" : "";
        bool isNl = country == "NL";
        bool changed = baselineIp != null && ip != null && !string.Equals(ip, baselineIp, StringComparison.OrdinalIgnoreCase);
        bool nlUsed = profileKey != "direct_all";
        int? nl = nlUsed ? await ClashDelayAsync("nl-xray") : null;

        var problems = new List<string>();
        if (!tun) problems.Add("TUN-адаптер не поднят");
        if (ip == null) problems.Add("трафик не идёт: exit-IP не прочитать");
        else if (profileKey == "nl_all" && !isNl) problems.Add($"выход не в NL ({(country == "" ? "страна неизвестна" : country)})");
        if (nlUsed && nl == null) problems.Add("NL-сервер не отвечает");
        var error = string.Join("; ", problems);

        var summary = ip == null ? "Туннель не работает: " + error
            : $"Выход {ip} ({(country == "" ? "?" : country)})" + (nl != null ? $" · NL {nl} мс" : "") +
              (error == "" ? "" : " — " + error);
        Logger.Instance.Vpn("диагностика: " + summary);
        return new DiagResult(ip != null, nl != null, tun, ip ?? "", country, isNl, changed, summary, error);
    }

    /// <summary>Delay of an outbound to the ping probe through the Clash API; null on any failure.</summary>
    public Task<int?> ClashDelayAsync(string outbound) => DelayAsync(outbound, ProbeUrls[0]);

    /// <summary>Upload and download byte totals of sing-box; null on any failure.</summary>
    public async Task<(long up, long down)?> ClashTotalsAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await _http.GetStringAsync($"{ClashApi}/connections"));
            return (doc.RootElement.GetProperty("uploadTotal").GetInt64(), doc.RootElement.GetProperty("downloadTotal").GetInt64());
        }
        catch { return null; }
    }

    /// <summary>Report of "Тест серверов": each outbound against each probe, then the exit IP.</summary>
    public async Task<string> RunServerTestsAsync()
    {
        var sb = new StringBuilder();
        foreach (var outbound in new[] { "wg-ru", "nl-xray" })
        {
            sb.AppendLine($"{outbound}:");
            foreach (var url in ProbeUrls)
            {
                var d = await DelayAsync(outbound, url);
                sb.AppendLine(d != null ? $"  {url} — {d} мс" : $"  {url} — нет ответа");
            }
        }
        var (ip, src) = await GetPublicIpAsync();
        sb.AppendLine(ip != null ? $"exit-IP: {ip} ({await CountryAsync(ip) ?? "?"}, {src})" : "exit-IP: не удалось определить");
        return sb.ToString();
    }

    private async Task<int?> DelayAsync(string outbound, string url)
    {
        try
        {
            var q = $"{ClashApi}/proxies/{Uri.EscapeDataString(outbound)}/delay?timeout=5000&url={Uri.EscapeDataString(url)}";
            using var resp = await _http.GetAsync(q);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            return doc.RootElement.GetProperty("delay").GetInt32();
        }
        catch { return null; }
    }

    private async Task<string?> CountryAsync(string ip)
    {
        try
        {
            var cc = (await _http.GetStringAsync(CountryUrl.Replace("{ip}", ip))).Trim().ToUpperInvariant();
            return cc.Length == 2 ? cc : null;
        }
        catch { return null; }
    }
}
