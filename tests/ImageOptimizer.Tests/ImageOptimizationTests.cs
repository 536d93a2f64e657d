/*
 * Runs the optimizer on temporary folders of generated images. It covers tagging and passing files
 * by across runs and modes, the file cap, and damaged input. The fixture's separate tag service
 * reads the tags back independently of the one inside the optimizer.
 */
using ImageOptimizer.Models;
using ImageOptimizer.Services;
using ImageOptimizer.Services.FileTagging;

namespace ImageOptimizer.Tests;

public class ImageOptimizationTests
{
    private readonly LightweightFileTagService _tags = new();
    private readonly ImageOptimizationService _service = new(new LightweightFileTagService());
    private readonly string _folder = TestImages.TempFolder();

    /// <summary>
    /// Progress is discarded and the total passed is 0, because these tests check only the returned
    /// result.
    /// </summary>
    private Task<OptimizationResult> Run(ReductionMode mode, int maxFiles = 0) =>
        _service.ProcessFolderAsync(_folder, ["jpg", "png"], mode, 0, _ => { }, maxFiles: maxFiles);

    [Fact]
    public async Task OptimizesAndTags_ThenPassesTaggedFilesBy_UntilAnotherMode()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "sub"));
        var jpeg = Path.Combine(_folder, "a.jpg");
        var png = Path.Combine(_folder, "sub", "b.png");
        TestImages.Jpeg(jpeg);
        TestImages.Png(png);
        // c.txt has no listed extension, so it must appear in no counter.
        File.WriteAllText(Path.Combine(_folder, "c.txt"), "not an image");
        var sizeBefore = new FileInfo(jpeg).Length + new FileInfo(png).Length;
        var started = new List<string>();
        var progress = new List<long>();

        var first = await _service.ProcessFolderAsync(_folder, ["jpg", "png"], ReductionMode.Intermediary, 2, progress.Add, started.Add);

        Assert.Equal((2, 0, 0, sizeBefore), (first.ProcessedFiles, first.SkippedFiles, first.AlreadyTaggedFiles, first.OriginalBytes));
        Assert.True(first.SavedBytes > 0);
        Assert.Empty(first.Errors);
        // Files start in parallel, so their order is not fixed. They are sorted before comparing.
        Assert.Equal([jpeg, png], started.Order());
        // Progress comes from one atomic counter, so it reports each count from 1 to 2 once, in
        // that order.
        Assert.Equal([1L, 2L], progress);
        Assert.True(_tags.HasTag(jpeg, "ImageOptimizer:Intermediary"));
        Assert.True(_tags.HasTag(png, "ImageOptimizer:Intermediary"));

        var bytes = File.ReadAllBytes(jpeg).Concat(File.ReadAllBytes(png)).ToArray();
        var second = await Run(ReductionMode.Intermediary);
        Assert.Equal((0, 0, 2), (second.ProcessedFiles, second.SkippedFiles, second.AlreadyTaggedFiles));
        // The bytes are unchanged because tagged files are passed by without being opened by the
        // optimizer.
        Assert.Equal(bytes, File.ReadAllBytes(jpeg).Concat(File.ReadAllBytes(png)));

        var minimal = await Run(ReductionMode.Minimal);
        // After the lossy pass, a lossless one may not shrink a file, so processed and skipped are
        // summed. Each file is still optimized once and tagged Minimal.
        Assert.Equal((2, 0), (minimal.ProcessedFiles + minimal.SkippedFiles, minimal.AlreadyTaggedFiles));
        Assert.True(_tags.HasTag(jpeg, "ImageOptimizer:Minimal"));
    }

    [Fact]
    public async Task MaxFiles_CapsOptimizedFiles_NotAlreadyTaggedOnes()
    {
        for (var i = 0; i < 3; i++) TestImages.Png(Path.Combine(_folder, $"{i}.png"));

        var first = await Run(ReductionMode.Minimal, maxFiles: 2);
        var second = await Run(ReductionMode.Minimal, maxFiles: 2);

        Assert.Equal((2, 0), (first.ProcessedFiles, first.AlreadyTaggedFiles));
        // The first run optimizes two of the three PNGs and leaves one untagged. On the second
        // run, the two tagged files do not use up the cap, so the third is processed.
        Assert.Equal((1, 2), (second.ProcessedFiles, second.AlreadyTaggedFiles));
    }

    [Fact]
    public async Task DamagedFile_GoesIntoErrors_OtherFilesAreStillDone()
    {
        var damaged = Path.Combine(_folder, "damaged.jpg");
        // This is a JPEG start marker followed by a truncated segment. Magick.NET fails on it,
        // while good.jpg in the same run is still optimized.
        File.WriteAllBytes(damaged, [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3]);
        TestImages.Jpeg(Path.Combine(_folder, "good.jpg"));

        var result = await Run(ReductionMode.Intermediary);

        Assert.Equal(damaged, Assert.Single(result.Errors).File);
        Assert.Equal(1, result.ProcessedFiles);
    }
}
