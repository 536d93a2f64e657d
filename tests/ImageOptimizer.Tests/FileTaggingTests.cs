/*
 * Checks that the tag service can write, read and replace a mode tag in both PNG and JPEG files.
 * For JPEG it also checks that the other EXIF fields survive the rewrite, using Magick.NET as an
 * independent reader of the result.
 */
using ImageMagick;
using ImageOptimizer.Services.FileTagging;

namespace ImageOptimizer.Tests;

public class FileTaggingTests
{
    private readonly LightweightFileTagService _tags = new();

    [Fact]
    public void Png_TagIsWrittenReadAndReplaced()
    {
        var path = Path.Combine(TestImages.TempFolder(), "a.png");
        TestImages.Png(path);

        AssertTagging(path);
    }

    [Fact]
    public void Jpeg_TagIsWrittenReadAndReplaced_KeepingOtherExifFields()
    {
        var path = Path.Combine(TestImages.TempFolder(), "a.jpg");
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.Make, "TestMake");
        exif.SetValue(ExifTag.Model, "TestModel");
        exif.SetValue(ExifTag.DateTimeOriginal, "2026:01:02 03:04:05");
        TestImages.Jpeg(path, exif);
        // The fields are captured before tagging so that they can be compared with the same fields
        // after two tag writes.
        var fieldsBefore = ExifFields(path);

        AssertTagging(path);

        Assert.Contains("Make=TestMake", fieldsBefore);
        Assert.Contains("DateTimeOriginal=2026:01:02 03:04:05", fieldsBefore);
        Assert.Equal(fieldsBefore, ExifFields(path));
        using var image = new MagickImage(path);
        // The last tag written is Intermediary. It must be stored as the UserComment, led by the
        // 8-byte ASCII character code.
        Assert.Equal("ASCII\0\0\0ImageOptimizer:Intermediary"u8.ToArray(), image.GetExifProfile()!.GetValue(ExifTag.UserComment)!.Value);
        // The image still decodes at its original width after the segment rewrite.
        Assert.Equal(64u, image.Width);
    }

    /// <summary>Every EXIF field but UserComment, as a real reader sees it.</summary>
    private static List<string> ExifFields(string path)
    {
        using var image = new MagickImage(path);
        return image.GetExifProfile()!.Values.Where(v => v.Tag != ExifTag.UserComment).Select(v => $"{v.Tag}={v}").ToList();
    }

    /// <summary>
    /// Runs the sequence absent, written, then replaced by the other mode's tag. A file holds one
    /// tag at a time, so the first tag must stop matching.
    /// </summary>
    private void AssertTagging(string path)
    {
        Assert.False(_tags.HasTag(path, "ImageOptimizer:Minimal"));

        _tags.WriteTag(path, "ImageOptimizer:Minimal");
        Assert.True(_tags.HasTag(path, "ImageOptimizer:Minimal"));
        Assert.False(_tags.HasTag(path, "ImageOptimizer:Intermediary"));

        _tags.WriteTag(path, "ImageOptimizer:Intermediary");
        Assert.True(_tags.HasTag(path, "ImageOptimizer:Intermediary"));
        Assert.False(_tags.HasTag(path, "ImageOptimizer:Minimal"));
    }
}
