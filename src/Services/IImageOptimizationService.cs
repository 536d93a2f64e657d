using ImageOptimizer.Models;

namespace ImageOptimizer.Services;

/// <summary>Optimizes the images in a folder.</summary>
public interface IImageOptimizationService
{
    /// <summary>Recursively optimizes all matching images under <paramref name="folderPath"/>, reporting progress via <paramref name="onFileProcessed"/> / <paramref name="onFileStarted"/>.</summary>
    Task<OptimizationResult> ProcessFolderAsync(
        string folderPath,
        string[] extensions,
        ReductionMode mode,
        long totalFiles,
        Action<long> onFileProcessed,
        Action<string>? onFileStarted = null,
        int maxFiles = 0,
        int maxDegreeOfParallelism = 10,
        CancellationToken cancellationToken = default);
}
