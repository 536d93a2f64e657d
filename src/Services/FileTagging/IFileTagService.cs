namespace ImageOptimizer.Services.FileTagging;

public interface IFileTagService
{
    /// <summary>Returns <c>true</c> when the file already contains a tag marker (JPEG UserComment or PNG tEXt comment) holding exactly <paramref name="expectedTag"/>.</summary>
    bool HasTag(string filePath, string expectedTag);

    /// <summary>Writes a tag marker into an already-optimized file so subsequent runs can skip reprocessing it.</summary>
    void WriteTag(string filePath, string tag);
}

/// <summary>Persists a record of each optimization run and reads recent runs back.</summary>
public interface IRunHistoryService
{
    void LogRun(Models.RunHistoryEntry entry);

    /// <summary>Returns the most recent runs first, capped at <paramref name="limit"/>.</summary>
    List<Models.RunHistoryEntry> GetRunHistory(int limit = 10);
}
