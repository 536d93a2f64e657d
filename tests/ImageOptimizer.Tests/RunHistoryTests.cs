/*
 * Logs three runs, reopens the folder's history and checks that a limited query returns the newest
 * runs first.
 */
using ImageOptimizer.Models;
using ImageOptimizer.Services.FileTagging;

namespace ImageOptimizer.Tests;

public class RunHistoryTests
{
    [Fact]
    public void RunsComeBackNewestFirst_CappedByLimit()
    {
        var folder = TestImages.TempFolder();
        var runs = Enumerable.Range(1, 3)
            .Select(i => new RunHistoryEntry(DateTime.Now.AddMinutes(i), folder, "Minimal", i, 2 * i, 3 * i, 1000L * i))
            .ToList();
        // The first service is disposed before the history is reopened, so the check reads back
        // what was written to the database.
        using (var history = new SqliteRunHistoryService(folder))
        {
            runs.ForEach(history.LogRun);
        }

        using var reopened = new SqliteRunHistoryService(folder);
        // Each run starts one minute later than the previous one, so a limit of 2 yields the third
        // run, then the second.
        Assert.Equal([runs[2], runs[1]], reopened.GetRunHistory(2));
    }
}
