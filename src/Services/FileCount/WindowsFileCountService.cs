using System.Diagnostics;

namespace ImageOptimizer.Services.FileCount;

/// <summary>Counts files on Windows by running <c>cmd /c dir /s /b</c> once per extension and counting the lines it prints.</summary>
public class WindowsFileCountService : IFileCountService
{
    public async Task<long> CountFilesAsync(string folderPath, string[] extensions, CancellationToken ct)
    {
        long total = 0;

        // The command line is parsed by cmd.exe, so every value stays inside one quoted token;
        // Windows paths and file names never contain a quotation mark.
        if (folderPath.Contains('"'))
            throw new ArgumentException("Folder path must not contain quotation marks.", nameof(folderPath));
        foreach (var ext in extensions)
        {
            if (ext.Contains('"'))
                throw new ArgumentException("Extensions must not contain quotation marks.", nameof(extensions));
        }

        // One dir process runs per extension, so a file matching two listed extensions is counted
        // twice.
        foreach (var ext in extensions)
        {
            ct.ThrowIfCancellationRequested();

            var psi = new ProcessStartInfo
            {
                FileName = "cmd",
                Arguments = $"/c dir /s /b \"{folderPath}\\*.{ext}\" 2>nul",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);

            long count = 0;
            // dir's wildcard matching ignores case, unlike the Linux find count.
            while (await process!.StandardOutput.ReadLineAsync(ct) != null)
            {
                count++;
            }
            await process.WaitForExitAsync(ct);
            total += count;
        }

        return total;
    }
}
