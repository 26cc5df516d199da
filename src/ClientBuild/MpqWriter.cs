/*
 * Builds an archive file with hash and block tables in the 44-byte header layout. The constructor
 * reserves the header and Add streams each block's bytes right after it, recording where each one
 * lands. Complete must be called last and only once: it appends a "(listfile)" entry, writes the
 * encrypted hash and block tables, and then writes the real header at offset 0.
 */
using System.Buffers.Binary;
using System.IO;

namespace CalreTra.App.ClientBuild;

/// <summary>Writes a Hash + Block archive using StormLib's stock second-generation header fields.</summary>
internal sealed class MpqWriter : IDisposable
{
    /// <summary>
    /// Size of the version-1 header: 32 base bytes plus the 64-bit high block-table offset and two
    /// 16-bit high offsets written in Complete.
    /// </summary>
    private const int HeaderSize = 44;
    private readonly FileStream _stream;
    /// <summary>
    /// One entry per stored block in insertion order; a block's position here becomes its
    /// block-table index.
    /// </summary>
    private readonly List<(string Name, long Offset, uint Size, uint Actual, uint Flags)> _files = [];
    /// <summary>
    /// Names are compared case-insensitively, so "A.txt" and "a.TXT" count as duplicates.
    /// </summary>
    private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);

    public MpqWriter(string path)
    {
        // CreateNew throws if the file already exists, and ReadWrite lets Complete seek back to
        // rewrite the header.
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20);
        // Placeholder header so file data starts at offset 44; Complete overwrites it.
        _stream.Write(new byte[HeaderSize]);
    }

    public int Count => _files.Count;

    public void Add(string name, MpqBlock block)
    {
        if (!_names.Add(name)) throw new InvalidOperationException($"{name} was added to the archive twice.");
        // The current end of the stream is where this block's data begins.
        long offset = _stream.Position;
        _stream.Write(block.Data);
        _files.Add((name, offset, (uint)block.Data.Length, block.FileSize, block.Flags));
    }

    public void Complete()
    {
        // The listing is built before "(listfile)" is added, so it names every other file but not
        // itself, each followed by CRLF.
        string listing = string.Join("\r\n", _files.Select(static file => file.Name)) + "\r\n";
        Add("(listfile)", MpqBlock.Compress(System.Text.Encoding.UTF8.GetBytes(listing)));

        // Slot count is a power of two, at least 16, above 1.5 times the file count; for example,
        // 20 files need 31, so 32 slots are used.
        int slots = 16;
        while (slots < _files.Count * 3 / 2 + 1) slots *= 2;
        byte[] hashTable = new byte[slots * 16];
        // A block index of 0xFFFFFFFF marks a free slot for the probe below.
        hashTable.AsSpan().Fill(0xFF);
        for (int i = 0; i < _files.Count; i++)
        {
            string name = _files[i].Name;
            // Linear probing from the type-0 hash always ends, because there are more slots than
            // files.
            int slot = (int)(MpqArchive.Hash(name, 0) % (uint)slots);
            while (BinaryPrimitives.ReadUInt32LittleEndian(hashTable.AsSpan(slot * 16 + 12)) != uint.MaxValue)
                slot = (slot + 1) % slots;
            var row = hashTable.AsSpan(slot * 16, 16);
            BinaryPrimitives.WriteUInt32LittleEndian(row, MpqArchive.Hash(name, 1));
            BinaryPrimitives.WriteUInt32LittleEndian(row[4..], MpqArchive.Hash(name, 2));
            // The language and platform fields are zero.
            BinaryPrimitives.WriteUInt32LittleEndian(row[8..], 0);
            BinaryPrimitives.WriteUInt32LittleEndian(row[12..], (uint)i);
        }

        byte[] blockTable = new byte[_files.Count * 16];
        var highOffsets = new byte[_files.Count * 2];
        bool useHighOffsets = false;
        for (int i = 0; i < _files.Count; i++)
        {
            var (_, offset, size, actual, flags) = _files[i];
            var row = blockTable.AsSpan(i * 16, 16);
            BinaryPrimitives.WriteUInt32LittleEndian(row, (uint)offset);
            BinaryPrimitives.WriteUInt32LittleEndian(row[4..], size);
            BinaryPrimitives.WriteUInt32LittleEndian(row[8..], actual);
            BinaryPrimitives.WriteUInt32LittleEndian(row[12..], flags);
            // The upper 16 bits of each offset go into a side table, which is written only when
            // some offset reaches 4 GiB.
            BinaryPrimitives.WriteUInt16LittleEndian(highOffsets.AsSpan(i * 2), (ushort)(offset >> 32));
            useHighOffsets |= (offset >> 32) != 0;
        }
        // Each table is encrypted with a key derived from its fixed name hashed with type 3.
        MpqArchive.Encrypt(hashTable, MpqArchive.Hash("(hash table)", 3));
        MpqArchive.Encrypt(blockTable, MpqArchive.Hash("(block table)", 3));

        long hashOffset = _stream.Position; _stream.Write(hashTable);
        long blockOffset = _stream.Position; _stream.Write(blockTable);
        long highOffset = 0;
        if (useHighOffsets)
        {
            highOffset = _stream.Position;
            _stream.Write(highOffsets);
        }
        long end = _stream.Position;
        byte[] header = new byte[HeaderSize];
        "MPQ\x1A"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), HeaderSize);
        // The archive size field is 32 bits, so larger archives store uint.MaxValue there.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)Math.Min(end, uint.MaxValue));
        // Format version 1 matches the 44-byte header, and 3 is the sector size shift.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(12), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(14), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), (uint)hashOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(20), (uint)blockOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), (uint)slots);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(28), (uint)_files.Count);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(32), (ulong)highOffset);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(40), (ushort)(hashOffset >> 32));
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(42), (ushort)(blockOffset >> 32));
        // The header is written last because it needs the table offsets and the final size.
        _stream.Position = 0;
        _stream.Write(header);
        _stream.Flush(true);
    }

    public void Dispose() => _stream.Dispose();
}
