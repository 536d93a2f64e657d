/*
 * Invokes the program's entry point in-process with the given arguments and checks its exit codes
 * and the run history it leaves behind.
 */
using ImageOptimizer.Services;
using ImageOptimizer.Services.FileTagging;

namespace ImageOptimizer.Tests;

public class ProgramTests
{
    private static int Run(params string[] args) => (int)typeof(ImageOptimizationService).Assembly.EntryPoint!.Invoke(null, [args])!;

    [Fact]
    public void OptimizesAndLogsTheRun_RefusesABadModeWithoutARun()
    {
        var folder = TestImages.TempFolder();
        TestImages.Png(Path.Combine(folder, "a.png"));

        Assert.Equal(1, Run(folder, "--mode", "Maximal"));
        // A rejected mode returns before the history database is opened, so no database file is
        // created in the folder.
        Assert.False(File.Exists(Path.Combine(folder, ".image-optimizer.db")));

        // The mode is parsed case-insensitively, and the history stores its canonical name,
        // "Intermediary".
        Assert.Equal(0, Run(folder, "--mode", "intermediary"));
        using var history = new SqliteRunHistoryService(folder);
        var run = Assert.Single(history.GetRunHistory());
        Assert.Equal((folder, "Intermediary", 1), (run.FolderPath, run.Mode, run.ProcessedFiles));
    }
}
