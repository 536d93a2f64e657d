/*
 * Walks every file under a folder whose name ends in one of the given extensions, working on
 * several files at once. Each file not yet tagged for the current mode is compressed: losslessly
 * in Minimal mode, lossily otherwise. The file is then tagged so later runs in that mode leave it
 * alone. Shared counters are updated atomically and returned as one result, together with the
 * per-file errors.
 */
using ImageOptimizer.Models;
using ImageOptimizer.Services.FileTagging;

namespace ImageOptimizer.Services;

/// <summary>Optimizes the images of a folder in place with Magick.NET and tags each file it has been through, so the next run in the same mode passes it by.</summary>
public sealed class ImageOptimizationService(IFileTagService tagService) : IImageOptimizationService
{
    public async Task<OptimizationResult> ProcessFolderAsync(
        string folderPath,
        string[] extensions,
        ReductionMode mode,
        long totalFiles,
        Action<long> onFileProcessed,
        Action<string>? onFileStarted = null,
        int maxFiles = 0,
        int maxDegreeOfParallelism = 10,
        CancellationToken cancellationToken = default)
    {
        // The tag names the mode, so a file tagged in one mode is optimized again when run in the
        // other.
        var tag = $"ImageOptimizer:{mode}";
        var files = Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
            .Where(file => extensions.Any(ext => file.EndsWith("." + ext, StringComparison.Ordinal)));
        int processed = 0, skipped = 0, alreadyTagged = 0, optimized = 0;
        long originalBytes = 0, savedBytes = 0, done = 0;
        var errors = new List<(string File, string Error)>();

        var options = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism, CancellationToken = cancellationToken };
        // The body runs synchronously. Cancelling the token stops new files from starting, and
        // ForEachAsync then throws OperationCanceledException to the caller.
        await Parallel.ForEachAsync(files, options, (file, _) =>
        {
            var tagged = tagService.HasTag(file, tag);
            // Already-tagged files don't count toward the cap; files over it are left for the next run.
            if (!tagged && maxFiles > 0 && Interlocked.Increment(ref optimized) > maxFiles) return ValueTask.CompletedTask;

            onFileStarted?.Invoke(file);
            if (tagged)
            {
                Interlocked.Increment(ref alreadyTagged);
            }
            else
            {
                try
                {
                    // The size is read before compressing, because the compressor rewrites the
                    // file in place.
                    var before = new FileInfo(file).Length;
                    var optimizer = new ImageMagick.ImageOptimizer { IgnoreUnsupportedFormats = true };
                    // The optimizer only overwrites the file when it got smaller.
                    if (mode == ReductionMode.Minimal ? optimizer.LosslessCompress(file) : optimizer.Compress(file))
                    {
                        Interlocked.Increment(ref processed);
                        Interlocked.Add(ref originalBytes, before);
                        // Saved bytes are measured from the rewritten file. Skipped files add
                        // nothing to either total.
                        Interlocked.Add(ref savedBytes, before - new FileInfo(file).Length);
                    }
                    else
                    {
                        Interlocked.Increment(ref skipped);
                    }
                    // The tag is written even when nothing shrank, so files that cannot be made
                    // smaller are not retried in this mode.
                    tagService.WriteTag(file, tag);
                }
                catch (Exception ex)
                {
                    // The list is shared across threads, so it is locked. A file that failed is
                    // not tagged and is tried again next run, yet it still counts in the progress.
                    lock (errors) errors.Add((file, ex.Message));
                }
            }
            onFileProcessed(Interlocked.Increment(ref done));
            return ValueTask.CompletedTask;
        });

        return new OptimizationResult(processed, skipped, alreadyTagged, originalBytes, savedBytes, errors);
    }
}
