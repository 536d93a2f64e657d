namespace ImageOptimizer.Models;

public enum ReductionMode
{
    Minimal,
    /// <summary>
    /// Only the name of the mode reaches run history, as the string Mode.
    /// </summary>
    Intermediary
}

/// <summary>A durable record of one optimization run, persisted to the run history store in the target folder.</summary>
public record RunHistoryEntry(
    DateTime StartedAt,
    string FolderPath,
    string Mode,
    int ProcessedFiles,
    int SkippedFiles,
    int AlreadyTaggedFiles,
    long SavedBytes
);

public record OptimizationResult(
    int ProcessedFiles,
    int SkippedFiles,
    int AlreadyTaggedFiles,
    long OriginalBytes,
    long SavedBytes,
    List<(string File, string Error)> Errors
);
