/*
 * Keeps a subscription link in suburl.txt, builds download URLs from it for each profile and exit
 * pair, and keeps one cached config file per pair in the app directory. SetActiveAsync tries to
 * download a fresh config and writes it to that pair's cache only when the JSON has an "outbounds"
 * property. It then copies the cache over config.json and records the pair in choice.json. Saving
 * a new link deletes the cached files so configs from the old link are not reused. LoadChoice
 * reads the saved pair back and falls back to Smart/Primary.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace JaldeZa.Models;

public record VpnProfile(string Key, string Label)
{
    public static readonly VpnProfile Smart = new("smart", "Маршрутизация (рекомендуется)");
    public static readonly VpnProfile NlAll = new("nl_all", "Всё через VPN");
    public static readonly VpnProfile DirectAll = new("direct_all", "Только torvitro");
    /// <summary>
    /// SaveSuburl loops over this array to clear caches, and LoadChoice searches it by Key, so a
    /// profile left out is neither cleared nor restorable.
    /// </summary>
    public static readonly VpnProfile[] All = { Smart, NlAll, DirectAll };
}

public record VpnExit(string Key, string Label)
{
    public static readonly VpnExit Primary = new("primary", "Основной IP");
    public static readonly VpnExit Second = new("second", "Запасной IP");
    /// <summary>
    /// LoadChoice searches this array by Key, and SaveSuburl uses it when clearing caches.
    /// </summary>
    public static readonly VpnExit[] All = { Primary, Second };
}

public class ConfigManager
{
    public string AppDir { get; }
    public string SuburlFile { get; }
    public string ActiveConfig { get; }
    public string ChoiceFile { get; }

    public ConfigManager(string appDir)
    {
        AppDir = appDir;
        SuburlFile = Path.Combine(appDir, "suburl.txt");
        ActiveConfig = Path.Combine(appDir, "config.json");
        ChoiceFile = Path.Combine(appDir, "choice.json");
    }

    public bool HasSuburl() => File.Exists(SuburlFile);

    public string? ReadSuburl()
    {
        // Any read failure, including a missing file, returns null, which BaseUrl treats as having
        // no link.
        try { return File.ReadAllText(SuburlFile).Trim(); }
        catch { return null; }
    }

    public static bool LooksLikeSuburl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        url = url.Trim();
        return (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) &&
               url.Contains("/api/vpn/sub/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Сохранить ссылку-подписку (http(s) и содержит /api/vpn/sub/).</summary>
    public (bool ok, string err) SaveSuburl(string url)
    {
        try
        {
            url = (url ?? "").Trim();
            if (!LooksLikeSuburl(url))
                return (false, "Ссылка должна начинаться с https:// и содержать /api/vpn/sub/");
            File.WriteAllText(SuburlFile, url);
            // Covers all 3×2 = 6 cache files, and each delete failure is swallowed separately so
            // one locked file does not stop the rest.
            foreach (var p in VpnProfile.All)
                foreach (var e in VpnExit.All)
                    try { File.Delete(CachedConfigPath(p, e)); } catch { }   // старый домен — старый кэш долой
            Logger.Instance.Vpn("ссылка-подписка сохранена, кэш конфигов очищен", LogLevel.Info);
            return (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Базовый URL без параметров.</summary>
    public string? BaseUrl()
    {
        var raw = ReadSuburl();
        if (string.IsNullOrEmpty(raw)) return null;
        var idx = raw.IndexOf('?');
        return idx >= 0 ? raw[..idx] : raw;
    }

    public string BuildUrl(VpnProfile p, VpnExit e)
    {
        // If there is no link, SetActiveAsync's inner catch handles this exception and falls back
        // to the cache.
        var baseUrl = BaseUrl() ?? throw new InvalidOperationException("Нет URL подписки (suburl.txt)");
        var q = $"{baseUrl}?profile={p.Key}";
        // Example: Smart with Second gives "base?profile=smart&exit=second", while Primary adds no
        // exit parameter.
        if (e.Key == "second") q += "&exit=second";
        return q;
    }

    public string CachedConfigPath(VpnProfile p, VpnExit e)
        => Path.Combine(AppDir, $"config-{p.Key}-{e.Key}.json");

    /// <summary>Скачать свежий конфиг (кэш обновляется) и положить как активный config.json.
    /// Если скачать не вышло — берётся кэш. Возвращает (ok, err).</summary>
    public async Task<(bool ok, string err)> SetActiveAsync(VpnProfile p, VpnExit e, HttpClient http)
    {
        try
        {
            var cache = CachedConfigPath(p, e);
            string? fresh = null;
            try
            {
                var target = BuildUrl(p, e);
                Logger.Instance.Vpn($"качаю свежий конфиг {p.Key}/{e.Key}: {target}", LogLevel.Info);
                using var resp = await http.GetAsync(target);
                if (resp.IsSuccessStatusCode)
                {
                    var json = await resp.Content.ReadAsStringAsync();
                    // Invalid JSON throws here, and the inner catch turns that into a fallback to
                    // the cache.
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("outbounds", out _))
                    {
                        await File.WriteAllTextAsync(cache, json);          // обновили кэш
                        fresh = json;
                    }
                    else Logger.Instance.Vpn("ответ не похож на sing-box конфиг — пробую кэш", LogLevel.Warn);
                }
                else Logger.Instance.Vpn($"HTTP {(int)resp.StatusCode} при скачивании — пробую кэш", LogLevel.Warn);
            }
            catch (Exception ex) { Logger.Instance.Vpn($"скачать не вышло ({ex.Message}) — пробую кэш", LogLevel.Warn); }

            // A non-null fresh means the cache was just rewritten, so copying the cache below
            // installs the fresh config or the older cached one.
            if (fresh == null && !File.Exists(cache))
                return (false, "Не удалось скачать конфиг и кэша нет — проверь интернет и ссылку-подписку.");

            File.Copy(cache, ActiveConfig, overwrite: true);
            // The choice is recorded only after config.json has been replaced successfully.
            SaveChoice(p, e);
            Logger.Instance.Vpn($"активный профиль: {p.Key}/{e.Key}" + (fresh != null ? " (свежий)" : " (из кэша)"), LogLevel.Info);
            return (true, "");
        }
        catch (UnauthorizedAccessException ex)
        {
            return (false, $"Нет прав записи в {AppDir} — запусти от админа. ({ex.Message})");
        }
        catch (Exception ex) { return (false, ex.GetType().Name + ": " + ex.Message); }
    }

    public void SaveChoice(VpnProfile p, VpnExit e)
    {
        // The keys are inserted into the JSON text unescaped, and a failed write is ignored, so
        // the choice can fail to persist without any sign.
        try { File.WriteAllText(ChoiceFile, $"{{\"profile\":\"{p.Key}\",\"exit\":\"{e.Key}\"}}"); }
        catch { }
    }

    public (VpnProfile Profile, VpnExit Exit) LoadChoice()
    {
        try
        {
            if (!File.Exists(ChoiceFile)) return (VpnProfile.Smart, VpnExit.Primary);
            using var doc = JsonDocument.Parse(File.ReadAllText(ChoiceFile));
            // A missing property makes GetProperty throw, and the outer catch then returns the
            // defaults.
            var pk = doc.RootElement.GetProperty("profile").GetString() ?? "smart";
            var ek = doc.RootElement.GetProperty("exit").GetString() ?? "primary";
            // An unknown key falls back on its own, so a valid exit is kept even when the profile
            // key is unrecognised.
            var p = Array.Find(VpnProfile.All, x => x.Key == pk) ?? VpnProfile.Smart;
            var e = Array.Find(VpnExit.All, x => x.Key == ek) ?? VpnExit.Primary;
            return (p, e);
        }
        catch { return (VpnProfile.Smart, VpnExit.Primary); }
    }
}
