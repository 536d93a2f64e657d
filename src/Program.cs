/*
 * Runs from the command line in one of two ways. The first way optimizes the images under a folder
 * and then logs the run in that folder's history database. The second way, led by "history",
 * prints the most recent logged runs. Options are read from the arguments that follow the folder.
 * A bad value fails with exit code 1 before any work starts. Counting the files comes first, so
 * that the optimizer's progress can be shown as done/total.
 */
using ImageOptimizer.Models;
using ImageOptimizer.Services;
using ImageOptimizer.Services.FileCount;
using ImageOptimizer.Services.FileTagging;

if (args.Length == 0)
{
    Console.WriteLine("Usage: ImageOptimizer <folder> [--mode Minimal|Intermediary] [--extensions jpg,jpeg,png] [--max-files N] [--parallel N]");
    Console.WriteLine("       ImageOptimizer history <folder> [--limit N]");
    return 0;
}

// Only the very first argument selects the history command, so "rest" always starts with the
// folder in both modes.
var showHistory = args[0] == "history";
var rest = args[(showHistory ? 1 : 0)..];
if (rest.Length == 0) return Fail("No folder given.");
var folder = Path.GetFullPath(rest[0]);
if (!Directory.Exists(folder)) return Fail($"Folder not found: {folder}");

if (showHistory)
{
    // Without --limit, the 10 most recent runs are listed.
    if (!int.TryParse(Option("--limit") ?? "10", out var limit)) return Fail("--limit takes a number.");
    using var runHistory = new SqliteRunHistoryService(folder);
    foreach (var run in runHistory.GetRunHistory(limit))
        Console.WriteLine($"{run.StartedAt:yyyy-MM-dd HH:mm:ss}  {run.Mode}: processed {run.ProcessedFiles}, skipped {run.SkippedFiles}, already tagged {run.AlreadyTaggedFiles}, saved {run.SavedBytes} bytes");
    return 0;
}

// Enum.TryParse also accepts numeric strings such as "5", so IsDefined is needed to reject values
// that name no mode.
if (!Enum.TryParse<ReductionMode>(Option("--mode") ?? "Minimal", ignoreCase: true, out var mode) || !Enum.IsDefined(mode))
    return Fail("--mode takes Minimal or Intermediary.");
// A cap of 0, the default, means no cap, because the service only applies one when maxFiles > 0.
if (!int.TryParse(Option("--max-files") ?? "0", out var maxFiles)) return Fail("--max-files takes a number.");
if (!int.TryParse(Option("--parallel") ?? "10", out var parallel)) return Fail("--parallel takes a number.");
// The default list comes from the tag service's own supported extensions. A leading dot is
// trimmed, so ".jpg" and "jpg" match the same files.
var extensions = (Option("--extensions") ?? string.Join(',', LightweightFileTagService.SupportedExtensions))
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .Select(extension => extension.TrimStart('.'))
    .ToArray();

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel keeps the process alive on Ctrl+C, so the token can stop the run and end in
    // the "Run cancelled" branch with exit code 1.
    e.Cancel = true;
    cancellation.Cancel();
};

// This is taken before counting, so the logged start time includes the counting pass.
var startedAt = DateTime.Now;
OptimizationResult result;
try
{
    // The counter is chosen by platform.
    IFileCountService fileCounter = OperatingSystem.IsWindows() ? new WindowsFileCountService() : new LinuxFileCountService();
    var totalFiles = await fileCounter.CountFilesAsync(folder, extensions, cancellation.Token);
    var optimizer = new ImageOptimizationService(new LightweightFileTagService());
    result = await optimizer.ProcessFolderAsync(folder, extensions, mode, totalFiles,
        done => Console.WriteLine($"{done}/{totalFiles}"), Console.WriteLine, maxFiles, parallel, cancellation.Token);
}
catch (OperationCanceledException)
{
    Console.WriteLine("Run cancelled.");
    return 1;
}

Console.WriteLine($"Processed: {result.ProcessedFiles}, skipped: {result.SkippedFiles}, already tagged: {result.AlreadyTaggedFiles}, original bytes: {result.OriginalBytes}, saved bytes: {result.SavedBytes}");
// Files that failed are listed, but the run still returns 0 and is logged.
foreach (var (file, error) in result.Errors) Console.WriteLine($"{file}: {error}");

// The history is written only after a completed run. A cancelled run or a rejected argument
// returns earlier and logs nothing.
using var history = new SqliteRunHistoryService(folder);
history.LogRun(new RunHistoryEntry(startedAt, folder, mode.ToString(), result.ProcessedFiles, result.SkippedFiles, result.AlreadyTaggedFiles, result.SavedBytes));
return 0;

string? Option(string name)
{
    var index = Array.IndexOf(rest, name);
    // The index must be above 0 because rest[0] is the folder. The name must also be followed by a
    // value, otherwise null sends the caller to its default.
    return index > 0 && index + 1 < rest.Length ? rest[index + 1] : null;
}

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}
