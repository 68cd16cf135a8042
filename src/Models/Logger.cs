using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JaldeZa.Models;

public record LogEntry(DateTime Ts, LogLevel Level, string Source, string Message);

/// <summary>Общий лог UI и VPN: последние записи в памяти + файл в папке логов.</summary>
public sealed class Logger
{
    public static Logger Instance { get; } = new();

    /// <summary>
    /// Bound of the in-memory list; the diagnostics copy needs only the last 100.
    /// </summary>
    private const int MaxEntries = 1000;
    private readonly object _lock = new();
    private readonly Queue<LogEntry> _entries = new();
    private string? _file;

    /// <summary>Raised for each entry on the thread that logged it.</summary>
    public event Action<LogEntry>? OnEntry;

    private Logger() { }

    /// <summary>
    /// Creates the folder and starts appending to a daily file there; entries logged before the
    /// first Init are written to it too.
    /// </summary>
    public void Init(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"galtatro-{DateTime.Now:yyyyMMdd}.log");
            lock (_lock)
            {
                if (_file == null) File.AppendAllLines(file, _entries.Select(Format));
                _file = file;
            }
        }
        catch { }
    }

    public void Ui(string msg, LogLevel level = LogLevel.Info) => Write(level, "UI", msg);
    public void Vpn(string msg, LogLevel level = LogLevel.Info) => Write(level, "VPN", msg);

    /// <summary>The last n entries, oldest first.</summary>
    public List<LogEntry> Snapshot(int n)
    {
        lock (_lock) return _entries.Skip(Math.Max(0, _entries.Count - n)).ToList();
    }

    private void Write(LogLevel level, string source, string msg)
    {
        var entry = new LogEntry(DateTime.Now, level, source, msg);
        lock (_lock)
        {
            _entries.Enqueue(entry);
            if (_entries.Count > MaxEntries) _entries.Dequeue();
            // A log that cannot be written (disk full, file locked) must not break the caller.
            try { if (_file != null) File.AppendAllText(_file, Format(entry) + Environment.NewLine); }
            catch { }
        }
        try { OnEntry?.Invoke(entry); } catch { }
    }

    private static string Format(LogEntry x) => $"{x.Ts:yyyy-MM-dd HH:mm:ss} [{x.Level}] [{x.Source}] {x.Message}";
}
