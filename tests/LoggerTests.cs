using JaldeZa.Models;
using Xunit;

namespace JaldeZa.Tests;

public class LoggerTests
{
    [Fact]
    public void SnapshotGivesLastEntriesInOrderAndInitWritesThemToFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "jz-log-" + Guid.NewGuid().ToString("N"));
        var tag = Guid.NewGuid().ToString("N");
        Logger.Instance.Ui(tag + " a");
        Logger.Instance.Init(dir);
        Logger.Instance.Vpn(tag + " b", LogLevel.Warn);
        Logger.Instance.Ui(tag + " c", LogLevel.Error);

        var mine = Logger.Instance.Snapshot(1000).Where(x => x.Message.StartsWith(tag)).ToList();
        Assert.Equal(new[] { tag + " a", tag + " b", tag + " c" }, mine.Select(x => x.Message));
        Assert.Equal(new[] { "UI", "VPN", "UI" }, mine.Select(x => x.Source));
        Assert.Single(Logger.Instance.Snapshot(1));

        var text = File.ReadAllText(Directory.GetFiles(dir).Single());
        Assert.Contains($"[Warn] [VPN] {tag} b", text);
        Assert.Contains($"[Error] [UI] {tag} c", text);
    }
}
