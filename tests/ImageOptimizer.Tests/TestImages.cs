using ImageMagick;

namespace ImageOptimizer.Tests;

/// <summary>Images made with Magick.NET for the tests: both can be made smaller by the optimizer.</summary>
internal static class TestImages
{
    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "image-optimizer-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A noisy JPEG saved at a high quality, with the given EXIF fields.</summary>
    public static void Jpeg(string path, IExifProfile? exif = null)
    {
        using var image = new MagickImage("plasma:", 64, 64);
        image.AddNoise(NoiseType.Gaussian);
        image.Quality = 98;
        if (exif != null) image.SetProfile(exif);
        image.Write(path, MagickFormat.Jpeg);
    }

    /// <summary>A PNG saved with little compression.</summary>
    public static void Png(string path)
    {
        using var image = new MagickImage("gradient:red-blue", 64, 64);
        image.Settings.SetDefine(MagickFormat.Png, "compression-level", "0");
        image.Write(path, MagickFormat.Png);
    }
}
