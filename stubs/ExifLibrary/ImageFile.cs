// Stand-in for the ExifLibNet package (namespace ExifLibrary), which the NuGet registry here does not serve.
// It holds only what LightweightFileTagService calls: the EXIF UserComment of a JPEG file, read and written
// in the file's own bytes, so the image data, the other segments and every other EXIF field stay as they were.
using System.Buffers.Binary;
using System.Text;

namespace ExifLibrary;

public enum ExifTag : ushort
{
    UserComment = 0x9286
}

/// <summary>A text value led by an 8-byte character code, as the UserComment is read back.</summary>
public sealed class ExifEncodedString(ExifTag tag, string value, Encoding encoding)
{
    public ExifTag Tag { get; } = tag;
    public string Value { get; } = value;
    public Encoding Encoding { get; } = encoding;
}

public sealed class ExifPropertyCollection
{
    // A string set by tag is written as a plain ASCII field; an ExifEncodedString with its character code.
    internal readonly Dictionary<ExifTag, object> Values = [];

    public T? Get<T>(ExifTag tag) where T : class => Values.TryGetValue(tag, out var value) ? value as T : null;

    public void Set(ExifTag tag, string value) => Values[tag] = value;

    public void Set(ExifEncodedString property) => Values[property.Tag] = property;
}

/// <summary>A JPEG file whose Exif APP1 segment holds a TIFF block: a header, IFD0, and the Exif IFD that IFD0's entry 0x8769 points to.</summary>
public sealed class ImageFile
{
    private const ushort ExifIfdPointer = 0x8769;
    private static readonly byte[] ExifHeader = "Exif\0\0"u8.ToArray();
    private static readonly byte[] AsciiCode = "ASCII\0\0\0"u8.ToArray();
    private static readonly byte[] UnicodeCode = "UNICODE\0"u8.ToArray();

    private readonly byte[] _file;
    // Where the Exif segment stands (right after SOI when there is none yet) and its length with the marker.
    private readonly int _segmentStart = 2;
    private readonly int _segmentLength;
    // A file without Exif starts from a little-endian header with no IFD0.
    private readonly byte[] _tiff = [(byte)'I', (byte)'I', 42, 0, 0, 0, 0, 0];
    private readonly bool _littleEndian;

    public ExifPropertyCollection Properties { get; } = new();

    private ImageFile(byte[] file)
    {
        if (file.Length < 4 || file[0] != 0xFF || file[1] != 0xD8) throw new NotSupportedException("Not a JPEG file.");
        _file = file;

        // Marker segments run up to the start of scan (DA) or the end of image (D9).
        var position = 2;
        while (position + 4 <= file.Length && file[position] == 0xFF && file[position + 1] is not (0xDA or 0xD9))
        {
            var length = BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(position + 2));
            if (file[position + 1] == 0xE1 && file.AsSpan(position + 4).StartsWith(ExifHeader))
            {
                _segmentStart = position;
                _segmentLength = 2 + length;
                _tiff = file[(position + 4 + ExifHeader.Length)..(position + 2 + length)];
                break;
            }
            position += 2 + length;
        }

        _littleEndian = _tiff[0] == 'I';
        var pointer = FindEntry(ReadUInt32(_tiff, 4), ExifIfdPointer);
        var comment = pointer < 0 ? -1 : FindEntry(ReadUInt32(_tiff, pointer + 8), (ushort)ExifTag.UserComment);
        if (comment >= 0) Properties.Values[ExifTag.UserComment] = ReadComment(comment);
    }

    public static ImageFile FromFile(string path) => new(File.ReadAllBytes(path));

    /// <summary>Writes the file with the current UserComment: the old TIFF block stays as it is, so every old offset stays valid, and a new Exif IFD with the comment is appended to it.</summary>
    public void Save(string path)
    {
        if (!Properties.Values.TryGetValue(ExifTag.UserComment, out var property))
        {
            File.WriteAllBytes(path, _file);
            return;
        }

        var block = new MemoryStream();
        block.Write(_tiff);
        if (property is ExifEncodedString { Encoding: not ASCIIEncoding }) throw new NotSupportedException("Only an ASCII UserComment is written.");
        var (type, value) = property is ExifEncodedString encoded
            ? ((ushort)7, AsciiCode.Concat(Encoding.ASCII.GetBytes(encoded.Value)).ToArray())
            : ((ushort)2, Encoding.ASCII.GetBytes((string)property + "\0"));
        var valueOffset = Align(block);
        block.Write(value);

        var ifd0 = ReadUInt32(_tiff, 4);
        var pointer = FindEntry(ifd0, ExifIfdPointer);
        var exifEntries = Entries(pointer < 0 ? 0 : ReadUInt32(_tiff, pointer + 8))
            .Where(entry => ReadUInt16(entry, 0) != (ushort)ExifTag.UserComment)
            .Append(Entry((ushort)ExifTag.UserComment, type, (uint)value.Length, valueOffset));
        var exifOffset = WriteIfd(block, exifEntries, 0);

        if (pointer >= 0)
        {
            block.Position = pointer + 8;
            block.Write(UInt32Bytes(exifOffset));
        }
        else
        {
            // IFD0 has no pointer to an Exif IFD: a new IFD0 with one takes its place, keeping its link to IFD1.
            var next = ifd0 == 0 ? 0 : ReadUInt32(_tiff, (int)ifd0 + 2 + 12 * ReadUInt16(_tiff, (int)ifd0));
            var ifd0Entries = Entries(ifd0).Append(Entry(ExifIfdPointer, 4, 1, exifOffset));
            var newIfd0 = WriteIfd(block, ifd0Entries, next);
            block.Position = 4;
            block.Write(UInt32Bytes(newIfd0));
        }

        var segmentLength = 2 + ExifHeader.Length + block.Length;
        if (segmentLength > ushort.MaxValue) throw new InvalidOperationException("The Exif data does not fit in one APP1 segment.");
        using var output = new MemoryStream(_file.Length + (int)segmentLength);
        output.Write(_file, 0, _segmentStart);
        output.Write([0xFF, 0xE1, (byte)(segmentLength >> 8), (byte)segmentLength]);
        output.Write(ExifHeader);
        output.Write(block.ToArray());
        output.Write(_file.AsSpan(_segmentStart + _segmentLength));
        File.WriteAllBytes(path, output.ToArray());
    }

    /// <summary>Returns the offset of the entry with <paramref name="tag"/> in the IFD at <paramref name="ifd"/>, or -1.</summary>
    private int FindEntry(uint ifd, ushort tag)
    {
        if (ifd == 0) return -1;
        for (var i = 0; i < ReadUInt16(_tiff, (int)ifd); i++)
        {
            var entry = (int)ifd + 2 + 12 * i;
            if (ReadUInt16(_tiff, entry) == tag) return entry;
        }
        return -1;
    }

    private IEnumerable<byte[]> Entries(uint ifd) => ifd == 0
        ? []
        : Enumerable.Range(0, ReadUInt16(_tiff, (int)ifd)).Select(i => _tiff[((int)ifd + 2 + 12 * i)..((int)ifd + 14 + 12 * i)]).ToList();

    /// <summary>Reads the UserComment as an encoded string: its first 8 bytes are taken for the character code.</summary>
    private ExifEncodedString ReadComment(int entry)
    {
        var count = (int)ReadUInt32(_tiff, entry + 4);
        var data = _tiff.AsSpan(count <= 4 ? entry + 8 : (int)ReadUInt32(_tiff, entry + 8), count);
        var encoding = data.StartsWith(UnicodeCode) ? (_littleEndian ? Encoding.Unicode : Encoding.BigEndianUnicode) : Encoding.ASCII;
        return new ExifEncodedString(ExifTag.UserComment, count < 8 ? "" : encoding.GetString(data[8..]).TrimEnd('\0'), encoding);
    }

    /// <summary>Appends an IFD with the entries sorted by tag and returns its offset.</summary>
    private uint WriteIfd(MemoryStream block, IEnumerable<byte[]> entries, uint next)
    {
        var sorted = entries.OrderBy(entry => ReadUInt16(entry, 0)).ToList();
        var offset = Align(block);
        var count = new byte[2];
        WriteUInt16(count, (ushort)sorted.Count);
        block.Write(count);
        foreach (var entry in sorted) block.Write(entry);
        block.Write(UInt32Bytes(next));
        return offset;
    }

    private byte[] UInt32Bytes(uint value)
    {
        var bytes = new byte[4];
        WriteUInt32(bytes, value);
        return bytes;
    }

    private byte[] Entry(ushort tag, ushort type, uint count, uint value)
    {
        var entry = new byte[12];
        WriteUInt16(entry, tag);
        WriteUInt16(entry.AsSpan(2), type);
        WriteUInt32(entry.AsSpan(4), count);
        WriteUInt32(entry.AsSpan(8), value);
        return entry;
    }

    /// <summary>IFDs and values start on an even offset.</summary>
    private static uint Align(MemoryStream block)
    {
        if (block.Length % 2 == 1) block.WriteByte(0);
        return (uint)block.Length;
    }

    private ushort ReadUInt16(byte[] bytes, int offset) => _littleEndian
        ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset))
        : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset));

    private uint ReadUInt32(byte[] bytes, int offset) => _littleEndian
        ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset))
        : BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset));

    private void WriteUInt16(Span<byte> bytes, ushort value)
    {
        if (_littleEndian) BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        else BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
    }

    private void WriteUInt32(Span<byte> bytes, uint value)
    {
        if (_littleEndian) BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        else BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
    }
}
