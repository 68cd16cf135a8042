/*
 * Drives an external sing-box process from the application folder. The constructor fixes the paths
 * to the executable and the config. StartAsync and StopAsync run their blocking work on the thread
 * pool and return an ok flag with a message instead of throwing, while ForceStopOnStartup clears
 * leftovers silently. Each of these three first ends the scheduled task named by TaskName through
 * schtasks, then kills every process named sing-box, so any copy is stopped, not only one started
 * here. Running state is judged by process name alone, never by a stored handle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace JaldeZa.Models;

public enum VpnState { Off, Connecting, Connected, Error }

public enum LogLevel { Info, Warn, Error }

/// <summary>Управление sing-box: запуск/остановка/статус.</summary>
public class VpnService
{
    /// <summary>
    /// Scheduled task name passed to schtasks /End, which each of the three public actions runs
    /// before killing processes.
    /// </summary>
    private const string TaskName = "galtatroVPN";
    public string AppDir { get; }
    public string SingBoxExe { get; }
    public string ConfigJson { get; }

    public VpnService(string appDir)
    {
        AppDir = appDir;
        SingBoxExe = Path.Combine(appDir, "sing-box.exe");
        ConfigJson = Path.Combine(appDir, "config.json");
    }

    public bool IsRunning()
    {
        // True when any process named sing-box exists, including one not started by this class; an
        // error while listing processes counts as not running.
        try { return Process.GetProcessesByName("sing-box").Length > 0; }
        catch { return false; }
    }

    public async Task<(bool ok, string err)> StartAsync()
    {
        return await Task.Run(() =>
        {
            // Missing files come back as messages rather than exceptions; the config check tells
            // the user to refresh the subscription.
            if (!File.Exists(SingBoxExe)) return (false, "sing-box.exe не найден в " + AppDir);
            if (!File.Exists(ConfigJson)) return (false, "config.json не найден — обнови подписку");

            // остановить задачу и killнуть зомби
            try { RunSchtasks("/End /TN \"" + TaskName + "\""); } catch { }
            // Kill(true) also ends child processes; a failed kill or wait is ignored, and each
            // handle is disposed either way.
            foreach (var p in Process.GetProcessesByName("sing-box"))
            {
                try { p.Kill(true); p.WaitForExit(2000); } catch { }
                p.Dispose();
            }

            var psi = new ProcessStartInfo(SingBoxExe)
            {
                WorkingDirectory = AppDir,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            // The arguments become: run -c <config> -D <appDir>. ArgumentList quotes each item, so
            // paths containing spaces stay intact.
            psi.ArgumentList.Add("run");
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(ConfigJson);
            psi.ArgumentList.Add("-D");
            psi.ArgumentList.Add(AppDir);

            var sbErr = new StringBuilder();
            Process proc;
            try
            {
                proc = new Process { StartInfo = psi };
                // Both streams feed one buffer under a lock because the handlers can run on
                // different threads; null data marks the end of a stream and is skipped.
                proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sbErr) sbErr.AppendLine(e.Data); };
                proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sbErr) sbErr.AppendLine(e.Data); };
                proc.Start();
                proc.BeginErrorReadLine();
                proc.BeginOutputReadLine();
            }
            catch (Exception ex) { return (false, "не удалось запустить sing-box: " + ex.Message); }

            // sing-box живёт как долгий процесс; если жив через ~3с — ок
            if (proc.WaitForExit(3000))
            {
                // The helper is a long-running process, so exiting within 3 seconds counts as a
                // failed start whatever the exit code. The timed wait does not wait for the output
                // events, so the untimed one lets them finish before the text is read.
                proc.WaitForExit();
                var code = proc.ExitCode;
                string err;
                lock (sbErr) err = sbErr.ToString().Trim();
                // When the process printed nothing, the last 10 lines of sing-box.log in AppDir
                // are used as the error text instead.
                if (string.IsNullOrWhiteSpace(err)) err = TailLog(10);
                proc.Dispose();
                return (false, $"sing-box завершился сразу (код {code}). {err}");
            }
            // On success proc is neither disposed nor awaited, so the process keeps running after
            // the task returns.
            Logger.Instance.Vpn($"sing-box запущен (PID {proc.Id})", LogLevel.Info);
            return (true, "");
        });
    }

    public async Task<(bool ok, string err)> StopAsync()
    {
        return await Task.Run(() =>
        {
            try
            {
                // 1) остановить задачу
                try { RunSchtasks("/End /TN \"" + TaskName + "\""); } catch { }
                // 2) Kill sing-box
                foreach (var p in Process.GetProcessesByName("sing-box"))
                {
                    try { p.Kill(true); p.WaitForExit(3000); } catch { }
                    p.Dispose();
                }
                // 3) проверяем
                for (int i = 0; i < 10; i++)
                {
                    if (Process.GetProcessesByName("sing-box").Length == 0) return (true, "");
                    Thread.Sleep(500);
                }
                // 4) taskkill — fallback (если Kill не сработал)
                try
                {
                    // taskkill /F /IM is a last attempt by image name; a 1 second pause follows
                    // before the final check.
                    var psi = new ProcessStartInfo("taskkill.exe", "/F /IM sing-box.exe") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true };
                    using var p = Process.Start(psi);
                    p?.WaitForExit(3000);
                }
                catch { }
                Thread.Sleep(1000);
                if (Process.GetProcessesByName("sing-box").Length > 0)
                    return (false, "sing-box не завершился (другой VPN держит wintun? нужны права админа?)");
                return (true, "");
            }
            catch (Exception ex) { return (false, ex.Message); }
        });
    }

    /// <summary>При старте GUI: остановить задачу galtatroVPN + убить sing-box.</summary>
    public void ForceStopOnStartup()
    {
        try
        {
            try { RunSchtasks("/End /TN \"" + TaskName + "\""); } catch { }
            foreach (var p in Process.GetProcessesByName("sing-box"))
            {
                // Unlike the kill loops in StartAsync and StopAsync, this one does not wait for
                // the process to exit.
                try { p.Kill(true); } catch { }
                p.Dispose();
            }
        }
        catch { }
    }

    private string TailLog(int n)
    {
        try
        {
            var logPath = Path.Combine(AppDir, "sing-box.log");
            if (!File.Exists(logPath)) return "(sing-box.log пуст/нет)";
            var lines = File.ReadAllLines(logPath);
            var take = Math.Min(n, lines.Length);
            return "лог: " + string.Join(" | ", lines.Skip(lines.Length - take));
        }
        catch { return "(не прочитать sing-box.log)"; }
    }

    private static (int exit, string stdout, string stderr) RunSchtasks(string args)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // Stdout is read to the end before stderr, and the exit code is read after a wait of up to
        // 5 seconds. Every caller wraps this call in an empty catch, so any exception here is
        // dropped.
        var o = p.StandardOutput.ReadToEnd();
        var e = p.StandardError.ReadToEnd();
        p.WaitForExit(5000);
        return (p.ExitCode, o, e);
    }
}
