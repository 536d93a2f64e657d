using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text;
using ExifLibrary;

namespace ImageOptimizer.Services.FileTagging;

/// <summary>Writes and reads a tag marker in JPEG (EXIF UserComment) and PNG (tEXt chunk) files so already-optimized files can be skipped on subsequent runs.</summary>
public sealed class LightweightFileTagService : IFileTagService
{
    /// <summary>File extensions that support embedded tagging.</summary>
    public static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png" };

    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly byte[] TextChunkType = "tEXt"u8.ToArray();
    private static readonly byte[] IdatChunkType = "IDAT"u8.ToArray();
    private static readonly string PngKeyword = "comment";

    /// <summary>Returns <c>true</c> when the given normalized extension is supported for tagging.</summary>
    public static bool IsSupported(string extension) => SupportedExtensions.Contains(extension.StartsWith('.') ? extension : "." + extension);

    /// <inheritdoc />
    public bool HasTag(string filePath, string expectedTag)
    {
        // Any read or parse failure counts as untagged, so a damaged or unreadable file is
        // reprocessed rather than stopping the run.
        try
        {
            // Only the extension decides the format; file contents are never sniffed here.
            return Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => HasJpegTag(filePath, expectedTag),
                ".png" => HasPngTag(filePath, expectedTag),
                _ => false
            };
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public void WriteTag(string filePath, string tag)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // Other extensions fall through silently with nothing written, matching HasTag returning
        // false for them.
        if (ext is ".jpg" or ".jpeg") WriteJpegTag(filePath, tag);
        else if (ext == ".png") WritePngTag(filePath, tag);
    }

    private static bool HasJpegTag(string filePath, string expectedTag)
    {
        var image = ImageFile.FromFile(filePath);
        var value = image.Properties.Get<ExifEncodedString>(ExifTag.UserComment)?.Value;
        // A file with no UserComment yields null, which never equals a non-null tag.
        return value == expectedTag;
    }

    private static void WriteJpegTag(string filePath, string tag)
    {
        var image = ImageFile.FromFile(filePath);
        image.Properties.Set(new ExifEncodedString(ExifTag.UserComment, tag, Encoding.ASCII));
        // Saves over the same path the image was loaded from, so the whole file is rewritten.
        image.Save(filePath);
    }

    /// <summary>Scans PNG chunks for a <c>tEXt</c> chunk whose keyword is <c>comment</c> and whose value exactly equals <paramref name="expectedTag"/>. Stops at the first <c>IDAT</c> chunk since metadata chunks always precede it.</summary>
    private static bool HasPngTag(string filePath, string expectedTag)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> signature = stackalloc byte[PngSignature.Length];
        // A short read or a different signature means the file is not treated as PNG and reads as
        // untagged.
        if (stream.Read(signature) != PngSignature.Length || !signature.SequenceEqual(PngSignature)) return false;

        Span<byte> header = stackalloc byte[8]; // 4-byte length + 4-byte chunk type
        // A partial header at end of file ends the scan.
        while (stream.Read(header) == 8)
        {
            // The length is read as a signed 32-bit value; a length with the top bit set comes out
            // negative.
            var length = BinaryPrimitives.ReadInt32BigEndian(header);
            var chunkType = header[4..];

            // Chunks after the first IDAT are never examined, so a tag placed later in the file is
            // not found.
            if (chunkType.SequenceEqual(IdatChunkType)) break;

            if (chunkType.SequenceEqual(TextChunkType))
            {
                var data = new byte[length];
                // A truncated chunk ends the scan instead of reading past it.
                if (stream.Read(data, 0, length) != length) break;

                var nullIndex = Array.IndexOf(data, (byte)0);
                // The keyword compare ignores case, but the value compare on the next line is
                // exact.
                if (nullIndex >= 0 && string.Equals(Encoding.Latin1.GetString(data, 0, nullIndex), PngKeyword, StringComparison.OrdinalIgnoreCase))
                    return Encoding.Latin1.GetString(data, nullIndex + 1, length - nullIndex - 1) == expectedTag;

                // Only a tEXt chunk with another keyword reaches this; its data is already
                // consumed, so just the 4-byte CRC remains.
                stream.Seek(4, SeekOrigin.Current); // skip CRC
            }
            else
            {
                // Data was not read, so both the data length and the 4-byte CRC must be skipped.
                stream.Seek(length + 4, SeekOrigin.Current); // Skipping data + CRC
            }
        }

        return false;
    }

    /// <summary>Removes any existing <c>tEXt comment</c> chunk and inserts a new one immediately before the first <c>IDAT</c> chunk (or at the end when there is none), then rewrites the file.</summary>
    private static void WritePngTag(string filePath, string tag)
    {
        var bytes = File.ReadAllBytes(filePath);
        // The extra 256 bytes leave room for the new tEXt chunk without regrowing the buffer.
        using var output = new MemoryStream(bytes.Length + 256);

        // The 8-byte signature is copied as-is and never checked.
        output.Write(bytes, 0, PngSignature.Length);
        var position = PngSignature.Length;
        var inserted = false;

        while (position + 8 <= bytes.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(position));
            var chunkType = bytes.AsSpan(position + 4, 4);
            var chunkSize = 8 + length + 4; // header + data + CRC
            // A chunk that runs past the end, and everything after it, is dropped from the output.
            if (position + chunkSize > bytes.Length) break;

            if (chunkType.SequenceEqual(TextChunkType))
            {
                var data = bytes.AsSpan(position + 8, length);
                var nullIndex = data.IndexOf((byte)0);
                if (nullIndex >= 0 && string.Equals(Encoding.Latin1.GetString(data[..nullIndex]), PngKeyword, StringComparison.OrdinalIgnoreCase))
                {
                    // Every existing comment chunk is removed, so after writing exactly one
                    // remains.
                    position += chunkSize; // drop the existing tag chunk
                    continue;
                }
            }

            // The new chunk goes before the first IDAT because HasPngTag stops scanning there.
            if (!inserted && chunkType.SequenceEqual(IdatChunkType))
            {
                WriteTextChunk(output, PngKeyword, tag);
                inserted = true;
            }

            output.Write(bytes, position, chunkSize);
            position += chunkSize;
        }

        // With no IDAT, or after a truncated chunk, the tag is appended at the end.
        if (!inserted) WriteTextChunk(output, PngKeyword, tag);

        // The file is overwritten in one call only after the full image is built in memory.
        File.WriteAllBytes(filePath, output.ToArray());
    }

    /// <summary>Writes a complete PNG <c>tEXt</c> chunk (length + type + keyword/null separator/value data + CRC computed over type and data) to <paramref name="output"/>. Keyword and value are encoded as Latin-1.</summary>
    private static void WriteTextChunk(Stream output, string keyword, string value)
    {
        var keywordBytes = Encoding.Latin1.GetBytes(keyword);
        var valueBytes = Encoding.Latin1.GetBytes(value);
        // E.g. keyword "comment" (7 bytes) and a 5-byte value give a data length of 13.
        var dataLength = keywordBytes.Length + 1 + valueBytes.Length; // keyword + null separator + value
        Span<byte> lengthBytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(lengthBytes, dataLength);
        output.Write(lengthBytes);

        output.Write(TextChunkType);
        output.Write(keywordBytes);
        output.WriteByte(0);
        output.Write(valueBytes);

        // The PNG CRC covers chunk type and data but not the length field.
        var crc = new Crc32();
        crc.Append(TextChunkType);
        crc.Append(keywordBytes);
        crc.Append([0]);
        crc.Append(valueBytes);
        Span<byte> crcBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBytes, crc.GetCurrentHashAsUInt32());
        output.Write(crcBytes);
    }
}
