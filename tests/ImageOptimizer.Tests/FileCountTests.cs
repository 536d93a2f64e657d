/*
 * Checks that the Linux counter descends into subfolders and matches by name only. Of five empty
 * files, a.jpg, sub/b.png and sub/c.jpg are the three counted.
 */
using ImageOptimizer.Services.FileCount;

namespace ImageOptimizer.Tests;

public class FileCountTests
{
    [Fact]
    public async Task CountsMatchingFilesInSubfolders()
    {
        var folder = TestImages.TempFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        foreach (var name in new[] { "a.jpg", "sub/b.png", "sub/c.jpg", "d.txt", "sub/e.gif" })
            File.WriteAllText(Path.Combine(folder, name), "");

        Assert.Equal(3, await new LinuxFileCountService().CountFilesAsync(folder, ["jpg", "png"], CancellationToken.None));
    }
}
