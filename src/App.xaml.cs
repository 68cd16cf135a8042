/*
 * Runs a single-instance WPF app: a named system-wide mutex admits one process, and a second one
 * shows a notice and quits. The first instance initialises logging, builds the shared services
 * exposed as static properties, and forces the VPN off. If no subscription link exists yet, it
 * shows a setup dialog before the main window and tray icon appear. On exit it stops the VPN,
 * removes the tray icon and releases the mutex.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows;
using JaldeZa.Models;

namespace JaldeZa;

/// <summary>galtatro VPN 1.0.51 — single-instance UI-агент. Папка приложения = папка, где лежит exe.</summary>
public partial class App : Application
{
    /// <summary>
    /// Owned for the whole process lifetime by the instance that created it.
    /// </summary>
    private static Mutex? _mtx;

    /// <summary>Корень приложения — папка exe.</summary>
    public static string AppDir { get; } = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    /// <summary>
    /// ToString(3) keeps three parts, e.g. 1.0.51; "0.0.0" if the assembly carries no version.
    /// </summary>
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Общий HttpClient на всё приложение (короткий таймаут — UI не висит).</summary>
    public static HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Assigned in OnStartup; null before that or when startup quits early.
    /// </summary>
    public static VpnService Vpn { get; private set; } = null!;
    public static ConfigManager Cfg { get; private set; } = null!;
    public static DiagnosticsService Diag { get; private set; } = null!;
    public static TrayManager Tray { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The Global\ prefix shares the name across user sessions; created is false when another
        // process already holds it.
        _mtx = new Mutex(true, @"Global\galtatro-vpn-singleton-mtx", out bool created);
        if (!created)
        {
            System.Windows.MessageBox.Show("galtatro VPN уже запущен — иконка в трее рядом с часами.", "galtatro VPN", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            // Shutdown only queues the exit, so return stops the rest of startup.
            return;
        }

        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "galtatroVPN", "logs");
        Logger.Instance.Init(logDir);
        Logger.Instance.Ui($"== galtatro VPN v{Version} старт; AppDir={AppDir}; logs={logDir} ==");
        Vpn  = new VpnService(AppDir);
        Cfg  = new ConfigManager(AppDir);
        Diag = new DiagnosticsService(Http);

        // При старте UI VPN всегда выключен.
        Vpn.ForceStopOnStartup();
        Logger.Instance.Vpn("принудительный stop при старте UI (политика: при открытии VPN выключен)");

        if (!Cfg.HasSuburl())
        {
            Logger.Instance.Ui("suburl.txt нет — показываю экран первого запуска");
            var setup = new SetupWindow(Cfg);
            // Anything but true (cancel or close) quits before MainWindow and Tray exist.
            if (setup.ShowDialog() != true) { Logger.Instance.Ui("ссылка не введена — выход"); Shutdown(); return; }
        }

        var win = new MainWindow();
        Tray = new TrayManager(win);
        win.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Separate try blocks keep one failure from skipping the rest; ReleaseMutex throws in an
        // instance that never owned the mutex.
        try { Vpn?.ForceStopOnStartup(); } catch { }
        try { Tray?.Dispose(); } catch { }
        try { _mtx?.ReleaseMutex(); _mtx?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
