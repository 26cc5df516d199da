using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CalreTra.App.ClientBuild;

/// <summary>
/// Reads a Hash + Block archive with a first- or second-generation header: the
/// game's packs, the installer tomes on the disc and the archives appended to
/// the update programs.
/// </summary>
/// <remarks>
/// Members may be encrypted and stored whole or in sectors, each sector compressed
/// with zlib, bzip2 or LZMA; any other compression is refused with
/// NotSupportedException. Offsets are 64-bit throughout, so an archive may sit
/// past 4 GB inside a disc image.
/// </remarks>
internal sealed class MpqArchive : IDisposable
{
    internal const uint Compressed = 0x00000200;
    internal const uint Encrypted = 0x00010000;
    internal const uint SingleUnit = 0x01000000;
    internal const uint Exists = 0x80000000;
    private const uint FixKey = 0x00020000;
    private const uint Imploded = 0x00000100;
    private const uint PatchFile = 0x00100000;
    private const uint DeleteMarker = 0x02000000;
    private const uint SectorCrc = 0x04000000;
    private const int HeaderStep = 512;

    private static readonly uint[] CryptTable = BuildCryptTable();

    private readonly SafeFileHandle _file;
    private readonly string _path;
    private readonly int _sectorSize;
    private readonly long _start;
    private readonly uint[] _hashTable;
    private readonly (long Offset, uint Size, uint FileSize, uint Flags)[] _blocks;
    private IReadOnlyList<string>? _names;

    /// <summary>The archive in the file at <paramref name="path"/>, found at the first 512-byte step that holds a header.</summary>
    public MpqArchive(string path) : this(path, 0, -1) { }

    /// <summary>
    /// The archive inside <paramref name="length"/> bytes of the file from
    /// <paramref name="offset"/> on, as IsoImage.Find gives them for a file on a disc.
    /// </summary>
    public MpqArchive(string path, long offset, long length)
    {
        _path = path;
        _file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            long end = length < 0 ? RandomAccess.GetLength(_file) : Math.Min(offset + length, RandomAccess.GetLength(_file));
            byte[] header = FindHeader(offset, end, out _start)
                ?? throw new InvalidDataException(Path.GetFileName(path) + " holds no archive.");
            // Only the first two header generations are read; the later ones move the tables
            // this class looks for.
            ushort version = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(12));
            if (version > 1)
                throw new NotSupportedException($"{Path.GetFileName(path)} is an archive of format {version + 1}, which is not read.");
            ushort shift = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(14));
            if (shift > 16)
                throw new InvalidDataException(Path.GetFileName(path) + " has a damaged archive header.");
            _sectorSize = 512 << shift;
            long hashOffset = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
            long blockOffset = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
            int hashCount = CheckedCount(BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24)), path);
            int blockCount = CheckedCount(BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(28)), path);
            long highOffset = 0;
            if (version == 1)
            {
                // The second generation adds the upper 16 bits of every table offset and of
                // every member's offset.
                highOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(32));
                hashOffset |= (long)BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(40)) << 32;
                blockOffset |= (long)BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(42)) << 32;
            }

            var hashBytes = ReadAt(_start + hashOffset, hashCount * 16, path);
            Decrypt(hashBytes, Hash("(hash table)", 3));
            _hashTable = new uint[hashCount * 4];
            for (int i = 0; i < _hashTable.Length; i++)
                _hashTable[i] = BinaryPrimitives.ReadUInt32LittleEndian(hashBytes.AsSpan(i * 4));

            var blockBytes = ReadAt(_start + blockOffset, blockCount * 16, path);
            Decrypt(blockBytes, Hash("(block table)", 3));
            byte[]? high = highOffset != 0 ? ReadAt(_start + highOffset, blockCount * 2, path) : null;
            _blocks = new (long, uint, uint, uint)[blockCount];
            for (int i = 0; i < blockCount; i++)
            {
                var row = blockBytes.AsSpan(i * 16);
                long position = BinaryPrimitives.ReadUInt32LittleEndian(row);
                if (high is not null) position |= (long)BinaryPrimitives.ReadUInt16LittleEndian(high.AsSpan(i * 2)) << 32;
                _blocks[i] = (position, BinaryPrimitives.ReadUInt32LittleEndian(row[4..]),
                    BinaryPrimitives.ReadUInt32LittleEndian(row[8..]), BinaryPrimitives.ReadUInt32LittleEndian(row[12..]));
            }
        }
        catch
        {
            _file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The names "(listfile)" gives that are in the archive, each once, without the
    /// archive's own "(listfile)", "(attributes)" and "(signature)".
    /// </summary>
    public IReadOnlyList<string> Names => _names ??= ReadNames();

    /// <summary>The named member's content, or null when the archive has no such member.</summary>
    public byte[]? Read(string name)
    {
        int index = Find(name);
        return index < 0 ? null : Unpack(index, name);
    }

    /// <summary>
    /// The named member as stored, for writing into another archive as it is, or null
    /// when absent. A member whose stored form would not read back there (a key fixed
    /// to its offset, or sectors of another size) is packed anew from its content.
    /// </summary>
    public MpqBlock? ReadBlock(string name)
    {
        int index = Find(name);
        if (index < 0) return null;
        var (offset, size, fileSize, flags) = _blocks[index];
        bool sectored = (flags & SingleUnit) == 0 && (flags & (Compressed | Encrypted)) != 0;
        if ((flags & (FixKey | SectorCrc)) != 0 || (sectored && _sectorSize != MpqBlock.SectorSize))
            return MpqBlock.Compress(Unpack(index, name));
        return new MpqBlock(ReadAt(_start + offset, (int)size, _path), fileSize, flags);
    }

    /// <summary>The bytes the named member takes up in the archive, or 0 when absent.</summary>
    public long StoredSize(string name)
    {
        int index = Find(name);
        return index < 0 ? 0 : _blocks[index].Size;
    }

    /// <summary>
    /// The hash of <paramref name="name"/> of the given type: 0 places a name in the hash
    /// table, 1 and 2 identify it there, 3 makes encryption keys. Letters are taken
    /// as capitals and / as \.
    /// </summary>
    public static uint Hash(string name, uint hashType)
    {
        uint seed1 = 0x7FED7FED, seed2 = 0xEEEEEEEE;
        foreach (byte raw in Encoding.UTF8.GetBytes(name))
        {
            uint ch = raw is >= (byte)'a' and <= (byte)'z' ? raw - 32u : raw == '/' ? '\\' : raw;
            seed1 = CryptTable[(hashType << 8) + ch] ^ (seed1 + seed2);
            seed2 = ch + seed1 + seed2 + (seed2 << 5) + 3;
        }
        return seed1;
    }

    /// <summary>Encrypts <paramref name="data"/> in place, four bytes at a time; a tail shorter than four bytes is left as it is.</summary>
    public static void Encrypt(byte[] data, uint key) => Crypt(data, key, encrypt: true);

    public void Dispose() => _file.Dispose();

    private static void Decrypt(Span<byte> data, uint key) => Crypt(data, key, encrypt: false);

    private static void Crypt(Span<byte> data, uint key, bool encrypt)
    {
        uint seed = 0xEEEEEEEE;
        for (int i = 0; i + 4 <= data.Length; i += 4)
        {
            seed += CryptTable[0x400 + (key & 0xFF)];
            uint value = BinaryPrimitives.ReadUInt32LittleEndian(data[i..]);
            uint result = value ^ (key + seed);
            // The seed moves on with the plain value, so the two directions differ only in which
            // side that is.
            uint plain = encrypt ? value : result;
            BinaryPrimitives.WriteUInt32LittleEndian(data[i..], result);
            key = ((~key << 0x15) + 0x11111111) | (key >> 0x0B);
            seed = plain + seed + (seed << 5) + 3;
        }
    }

    private static uint[] BuildCryptTable()
    {
        var table = new uint[0x500];
        uint seed = 0x00100001;
        for (int first = 0; first < 0x100; first++)
        {
            for (int index = first, round = 0; round < 5; round++, index += 0x100)
            {
                seed = (seed * 125 + 3) % 0x2AAAAB;
                uint high = (seed & 0xFFFF) << 16;
                seed = (seed * 125 + 3) % 0x2AAAAB;
                table[index] = high | (seed & 0xFFFF);
            }
        }
        return table;
    }

    private static int CheckedCount(uint count, string path) =>
        count <= 1 << 24 ? (int)count : throw new InvalidDataException(Path.GetFileName(path) + " has a damaged archive header.");

    /// <summary>The first header at a 512-byte step from <paramref name="from"/>; a user-data header points on to the real one.</summary>
    private byte[]? FindHeader(long from, long end, out long start)
    {
        var chunk = new byte[1 << 16];
        for (long position = from; position + 32 <= end; position += chunk.Length)
        {
            int read = RandomAccess.Read(_file, chunk, position);
            for (int at = 0; at + 32 <= read; at += HeaderStep)
            {
                if (!chunk.AsSpan(at, 3).SequenceEqual("MPQ"u8)) continue;
                long here = position + at;
                if (chunk[at + 3] == 0x1B)
                    here += BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(at + 8));
                else if (chunk[at + 3] != 0x1A)
                    continue;
                var header = new byte[44];
                if (here + 32 > end || RandomAccess.Read(_file, header, here) < 32 || !header.AsSpan(0, 4).SequenceEqual("MPQ\x1A"u8))
                    continue;
                // A header whose tables lie outside the file is taken as a chance match inside
                // the program in front of the archive.
                long hash = here + BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
                if (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)) < 32 || hash > end) continue;
                start = here;
                return header;
            }
        }
        start = 0;
        return null;
    }

    private byte[] ReadAt(long position, int count, string path)
    {
        var buffer = new byte[count];
        if (count > 0 && RandomAccess.Read(_file, buffer, position) != count)
            throw new InvalidDataException(Path.GetFileName(path) + " is cut short.");
        return buffer;
    }

    /// <summary>The block index of the named member, preferring the neutral locale; -1 when absent.</summary>
    private int Find(string name)
    {
        int count = _hashTable.Length / 4;
        if (count == 0) return -1;
        uint hashA = Hash(name, 1), hashB = Hash(name, 2);
        int found = -1;
        int slot = (int)(Hash(name, 0) % (uint)count);
        for (int step = 0; step < count; step++, slot = (slot + 1) % count)
        {
            uint block = _hashTable[slot * 4 + 3];
            // An empty slot ends the chain; a deleted one is passed over.
            if (block == uint.MaxValue) break;
            if (block == 0xFFFFFFFE || _hashTable[slot * 4] != hashA || _hashTable[slot * 4 + 1] != hashB) continue;
            if (block >= _blocks.Length) continue;
            uint flags = _blocks[block].Flags;
            if ((flags & Exists) == 0 || (flags & DeleteMarker) != 0) continue;
            if ((_hashTable[slot * 4 + 2] & 0xFFFF) == 0) return (int)block;
            if (found < 0) found = (int)block;
        }
        return found;
    }

    private byte[] Unpack(int index, string name)
    {
        var (offset, size, fileSize, flags) = _blocks[index];
        if ((flags & (Imploded | PatchFile)) != 0)
            throw new NotSupportedException(name + " is stored in a way that is not read.");
        if (fileSize > int.MaxValue || size > int.MaxValue)
            throw new InvalidDataException(name + " is too large.");
        if (fileSize == 0) return [];
        long position = _start + offset;
        uint key = 0;
        if ((flags & Encrypted) != 0)
        {
            // The key comes from the bare file name, and is moved by the member's place when so
            // flagged.
            key = Hash(name[(name.LastIndexOfAny(['\\', '/']) + 1)..], 3);
            if ((flags & FixKey) != 0) key = (key + (uint)offset) ^ fileSize;
        }

        if ((flags & SingleUnit) != 0)
        {
            var whole = ReadAt(position, (int)size, _path);
            if ((flags & Encrypted) != 0) Decrypt(whole, key);
            return (flags & Compressed) != 0 && size < fileSize ? Decompress(whole, (int)fileSize, name) : whole;
        }

        int sectors = (int)((fileSize + (uint)_sectorSize - 1) / (uint)_sectorSize);
        var output = new byte[fileSize];
        if ((flags & Compressed) == 0)
        {
            // Plain sectors lie one after the other; only encryption treats them one by one.
            var raw = ReadAt(position, (int)Math.Min(size, fileSize), _path);
            if (raw.Length < fileSize) throw new InvalidDataException(name + " is cut short.");
            if ((flags & Encrypted) != 0)
                for (int i = 0; i < sectors; i++)
                    Decrypt(raw.AsSpan(i * _sectorSize, (int)Math.Min(_sectorSize, fileSize - (long)i * _sectorSize)), key + (uint)i);
            return raw;
        }

        // The sector table gives sectors + 1 offsets from the block's start, with one more when
        // the sectors carry checksums.
        int entries = sectors + 1 + ((flags & SectorCrc) != 0 ? 1 : 0);
        var table = ReadAt(position, entries * 4, _path);
        if ((flags & Encrypted) != 0) Decrypt(table, key - 1);
        var block = ReadAt(position, (int)size, _path);
        for (int i = 0; i < sectors; i++)
        {
            uint from = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * 4));
            uint to = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * 4 + 4));
            int expected = (int)Math.Min(_sectorSize, fileSize - (long)i * _sectorSize);
            if (to < from || to > size || to - from > _sectorSize)
                throw new InvalidDataException(name + " has a damaged sector table.");
            var sector = block.AsSpan((int)from, (int)(to - from)).ToArray();
            if ((flags & Encrypted) != 0) Decrypt(sector, key + (uint)i);
            var plain = sector.Length < expected ? Decompress(sector, expected, name) : sector;
            if (plain.Length != expected) throw new InvalidDataException(name + " has a damaged sector.");
            plain.CopyTo(output, (long)i * _sectorSize);
        }
        return output;
    }

    /// <summary>One compressed unit: its first byte names the compression, the rest is the packed data.</summary>
    private static byte[] Decompress(byte[] data, int size, string name)
    {
        if (data.Length == 0) throw new InvalidDataException(name + " has an empty sector.");
        switch (data[0])
        {
            case 0x02:
                using (var zlib = new ZLibStream(new MemoryStream(data, 1, data.Length - 1), CompressionMode.Decompress))
                {
                    var output = new byte[size];
                    zlib.ReadAtLeast(output, size, throwOnEndOfStream: true);
                    return output;
                }
            case 0x10:
                return BZip2Decoder.Decompress(data, 1, size);
            case 0x12:
                return LzmaDecoder.DecompressMpq(data, 1, size);
            default:
                throw new NotSupportedException($"{name} uses compression 0x{data[0]:X2}, which is not read.");
        }
    }

    private IReadOnlyList<string> ReadNames()
    {
        var text = Read("(listfile)");
        if (text is null) return [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "(listfile)", "(attributes)", "(signature)" };
        return Encoding.UTF8.GetString(text)
            .Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(entry => seen.Add(entry) && Find(entry) >= 0)
            .ToList();
    }
}
