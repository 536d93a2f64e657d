/*
 * Counts files under a folder whose names end in any of the given extensions by starting find and
 * counting the lines it prints to standard output. The interface lets a caller pick a
 * platform-specific counter behind one method.
 */
using System.Diagnostics;

namespace ImageOptimizer.Services.FileCount;

public interface IFileCountService
{
    /// <summary>Recursively counts files in <paramref name="folderPath"/> matching any of <paramref name="extensions"/>.</summary>
    Task<long> CountFilesAsync(string folderPath, string[] extensions, CancellationToken ct);
}

/// <summary>Counts files on Linux by running <c>find</c> and counting the lines it prints.</summary>
public class LinuxFileCountService : IFileCountService
{
    public async Task<long> CountFilesAsync(string folderPath, string[] extensions, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "find",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add(folderPath);
        startInfo.ArgumentList.Add("-type");
        startInfo.ArgumentList.Add("f");
        // The parentheses group the -o alternatives so that -type f applies to every name test.
        // For example, ["jpg", "png"] yields find folder -type f ( -name *.jpg -o -name *.png ).
        // ArgumentList hands each token to find directly, so no shell expands the parentheses or
        // the asterisk.
        startInfo.ArgumentList.Add("(");
        for (var i = 0; i < extensions.Length; i++)
        {
            if (i > 0) startInfo.ArgumentList.Add("-o");
            startInfo.ArgumentList.Add("-name");
            startInfo.ArgumentList.Add($"*.{extensions[i]}");
        }
        startInfo.ArgumentList.Add(")");

        using var process = Process.Start(startInfo);

        long count = 0;
        while (await process!.StandardOutput.ReadLineAsync(ct) != null)
        {
            count++;
        }
        // Standard output is read to the end before waiting, so find never blocks on a full pipe.
        await process.WaitForExitAsync(ct);

        return count;
    }
}
