using System.Buffers.Binary;
using System.Text;

namespace CalreTra.App.ClientBuild;

/// <summary>
/// The files on a data disc, read from its file system (ECMA-119). The Joliet
/// names are used where the disc has a Joliet volume, otherwise the primary
/// volume's names.
/// </summary>
internal sealed class IsoImage
{
    private const int SectorSize = 2048;

    /// <summary>The disc image's path.</summary>
    public string Path { get; }

    /// <summary>Every file on the disc, at the path it has with backslashes as the one separator.</summary>
    private readonly Dictionary<string, (long Offset, long Length)> _files = new(StringComparer.OrdinalIgnoreCase);

    public IsoImage(string path)
    {
        Path = path;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var descriptor = new byte[SectorSize];
        bool joliet = false;
        (long Extent, int Size)? root = null;
        // Volume descriptors start at sector 16; 0xFF ends the set and a missing CD001 tag means
        // no more descriptors.
        for (int sector = 16; sector < 64; sector++)
        {
            stream.Position = sector * (long)SectorSize;
            stream.ReadExactly(descriptor);
            if (descriptor[0] == 0xFF || !descriptor.AsSpan(1, 5).SequenceEqual("CD001"u8))
                break;
            // Type 2 with escape "%/" marks a Joliet supplementary volume; a Joliet root overrides
            // the primary one, while only the first primary root is taken.
            bool isJoliet = descriptor[0] == 2 && descriptor[88] == '%' && descriptor[89] == '/';
            if ((descriptor[0] == 1 && root is null) || isJoliet)
            {
                // The root directory record sits at byte 156; its extent is at 158 and its data
                // length at 166, read from the little-endian halves.
                root = (BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(158)),
                        BinaryPrimitives.ReadInt32LittleEndian(descriptor.AsSpan(166)));
                joliet = isJoliet;
            }
        }
        if (root is null) throw new InvalidDataException("The disc image has no ISO 9660 file system.");
        Walk(stream, root.Value.Extent, root.Value.Size, "", joliet, 0);
    }

    /// <summary>Where the named file is on the disc and how long it runs.</summary>
    public (long Offset, long Length) Find(string path) =>
        _files.TryGetValue(path.Replace('/', '\\'), out var file)
            ? file
            : throw new FileNotFoundException(path + " is missing on the disc image.");

    /// <summary>Whether the disc has the named file.</summary>
    public bool Contains(string path) => _files.ContainsKey(path.Replace('/', '\\'));

    private void Walk(FileStream stream, long extent, int size, string prefix, bool joliet, int depth)
    {
        // Caps recursion so a directory pointing back to itself cannot run forever.
        if (depth > 16) throw new InvalidDataException("The disc image directory tree is too deep.");
        var directory = new byte[size];
        stream.Position = extent * SectorSize;
        stream.ReadExactly(directory);
        int offset = 0;
        while (offset < directory.Length)
        {
            int length = directory[offset];
            if (length == 0)
            {
                // Records never cross a sector, so a zero length byte means padding up to the next
                // 2048 boundary.
                offset = offset / SectorSize * SectorSize + SectorSize;
                continue;
            }
            if (offset + length > directory.Length || length < 34)
                throw new InvalidDataException("The disc image directory is damaged.");
            long recordExtent = BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(offset + 2));
            uint recordSize = BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(offset + 10));
            byte flags = directory[offset + 25];
            int nameLength = directory[offset + 32];
            var name = directory.AsSpan(offset + 33, nameLength);
            offset += length;
            // Names 0 and 1 are the self and parent entries.
            if (nameLength == 1 && name[0] <= 1) continue;
            string text = joliet ? Encoding.BigEndianUnicode.GetString(name) : Encoding.Latin1.GetString(name);
            int semicolon = text.IndexOf(';');
            if (semicolon >= 0) text = text[..semicolon];
            // Primary-volume names may end in a dot when they have no extension, as in
            // "README.;1".
            if (!joliet) text = text.TrimEnd('.');
            string child = prefix + text;
            if ((flags & 0x02) != 0)
            {
                Walk(stream, recordExtent, (int)recordSize, child + "\\", joliet, depth + 1);
            }
            else if (_files.TryGetValue(child, out var existing))
            {
                // Multi-extent files come as several records with one name; they are joined only
                // when each piece starts where the last ended.
                if (existing.Offset + existing.Length != recordExtent * SectorSize)
                    throw new InvalidDataException(child + " is fragmented on the disc image.");
                _files[child] = (existing.Offset, existing.Length + recordSize);
            }
            else
            {
                _files[child] = (recordExtent * SectorSize, recordSize);
            }
        }
    }
}
