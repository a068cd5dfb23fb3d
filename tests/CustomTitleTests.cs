/*
 * Checks that the custom-title rules file watcher raises Changed when its file is written or moved
 * and when its folder is renamed, not for another file in the folder, and not at all after Stop.
 */
using System;
using System.IO;
using System.Threading;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    [Fact]
    public void RulesFileWatcherRaisesChangedForTheRulesFileAlone()
    {
        var folder = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"), "rules");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "CustomTitleRules.txt");
        var watcher = new CustomTitleFileWatcher(file);
        var changes = new SemaphoreSlim(0);
        watcher.Changed += (_, _) => changes.Release();
        watcher.Start();

        // Waits up to the limit for one Changed, then sleeps 300 ms and drains any further
        // releases so a burst from one action doesn't count for the next; returns whether one
        // came.
        bool Raised(Action action, int waitMilliseconds = 5000)
        {
            action();
            var raised = changes.Wait(waitMilliseconds);
            Thread.Sleep(300);
            while (changes.Wait(0)) { }
            return raised;
        }

        Assert.False(Raised(() => File.WriteAllText(Path.Combine(folder, "other.txt"), "x"), 1000));
        Assert.True(Raised(() => File.WriteAllText(file, "notepad\t(.*)")));
        Assert.True(Raised(() => File.Move(file, file + ".old")));
        // Moving the file back restores it for the next steps; whether this raises is not checked.
        Raised(() => File.Move(file + ".old", file));
        Assert.True(Raised(() => Directory.Move(folder, folder + "-renamed")));
        Raised(() => Directory.Move(folder + "-renamed", folder));

        watcher.Stop();
        Assert.False(Raised(() => File.WriteAllText(file, "changed"), 1000));
    }
}
