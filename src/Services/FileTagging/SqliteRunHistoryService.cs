/*
 * Keeps a log of optimization runs in a SQLite file stored in the target folder itself. The
 * constructor opens one connection, sets journal options and creates the table when it is absent.
 * After that, LogRun and GetRunHistory can be called in any order on that shared connection until
 * Dispose closes it. LogRun writes one row per entry, and GetRunHistory maps rows back into
 * entries using the same column order.
 */
using System.Globalization;
using ImageOptimizer.Models;
using Microsoft.Data.Sqlite;

namespace ImageOptimizer.Services.FileTagging;

/// <summary>Records each optimization run as a single row in a <c>run_history</c> table inside a <c>.image-optimizer.db</c> SQLite file placed directly in the target folder, and reads the most recent rows back.</summary>
public sealed class SqliteRunHistoryService : IRunHistoryService, IDisposable
{
    private readonly SqliteConnection _connection;

    public SqliteRunHistoryService(string folderPath)
    {
        var databasePath = Path.Combine(folderPath, ".image-optimizer.db");
        _connection = new SqliteConnection($"Data Source={databasePath}");
        _connection.Open(); // Creates the database file if it doesn't exist.

        using var pragmaCommand = _connection.CreateCommand();
        // WAL journaling keeps readers and the writer from blocking each other. Synchronous NORMAL
        // syncs to disk less often than the default FULL mode.
        pragmaCommand.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
        pragmaCommand.ExecuteNonQuery();

        using var tableCommand = _connection.CreateCommand();
        // IF NOT EXISTS lets every run on the same folder reuse the existing table and keep its
        // earlier rows.
        tableCommand.CommandText = """
            CREATE TABLE IF NOT EXISTS run_history (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                started_at TEXT NOT NULL,
                folder_path TEXT NOT NULL,
                mode TEXT NOT NULL,
                processed_files INTEGER NOT NULL,
                skipped_files INTEGER NOT NULL,
                already_tagged_files INTEGER NOT NULL,
                saved_bytes INTEGER NOT NULL
            );
            """;
        tableCommand.ExecuteNonQuery();
    }

    public void LogRun(RunHistoryEntry entry)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            INSERT INTO run_history (started_at, folder_path, mode, processed_files, skipped_files, already_tagged_files, saved_bytes)
            VALUES (@startedAt, @folderPath, @mode, @processedFiles, @skippedFiles, @alreadyTaggedFiles, @savedBytes);
            """;
        // The round-trip "o" format keeps the full date, time and offset as text, which
        // DateTime.Parse in GetRunHistory reads back with the invariant culture.
        command.Parameters.AddWithValue("@startedAt", entry.StartedAt.ToString("o", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@folderPath", entry.FolderPath);
        command.Parameters.AddWithValue("@mode", entry.Mode);
        command.Parameters.AddWithValue("@processedFiles", entry.ProcessedFiles);
        command.Parameters.AddWithValue("@skippedFiles", entry.SkippedFiles);
        command.Parameters.AddWithValue("@alreadyTaggedFiles", entry.AlreadyTaggedFiles);
        command.Parameters.AddWithValue("@savedBytes", entry.SavedBytes);
        command.ExecuteNonQuery();
    }

    public List<RunHistoryEntry> GetRunHistory(int limit = 10)
    {
        using var command = _connection.CreateCommand();
        // AUTOINCREMENT ids only grow, so descending id puts the most recent insert first. LIMIT
        // caps the row count: zero returns an empty list, and SQLite treats a negative limit as no
        // cap.
        command.CommandText = "SELECT started_at, folder_path, mode, processed_files, skipped_files, already_tagged_files, saved_bytes FROM run_history ORDER BY id DESC LIMIT @limit";
        command.Parameters.AddWithValue("@limit", limit);

        var entries = new List<RunHistoryEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The column indexes here must match the SELECT order above, and the counts are read
            // as 32-bit values to fit the int fields of the record.
            entries.Add(new RunHistoryEntry(
                DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt32(3),
                reader.GetInt32(4),
                reader.GetInt32(5),
                reader.GetInt64(6)));
        }

        return entries;
    }

    /// <summary>
    /// Closing the connection ends use of this instance, so LogRun and GetRunHistory cannot be
    /// called after it.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
