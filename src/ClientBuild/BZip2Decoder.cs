/*
 * Decompresses a bzip2 stream whose unpacked length is known in advance. Decompress checks the
 * header, then walks the blocks, passing each to DecodeBlock. DecodeBlock reads the symbol map,
 * the Huffman tables and the coded symbols, undoes the move-to-front and run coding into tt, then
 * undoes the sort and the four-byte run coding into output. One BitReader, the tt buffer and the
 * running written count carry over from block to block.
 */
using System.IO;

namespace CalreTra.App.ClientBuild;

/// <summary>
/// Decompresses bzip2.
/// </summary>
/// <remarks>
/// Hand-written rather than relying on System.IO.Compression, which does not read bzip2.
/// Randomised blocks are not supported.
/// </remarks>
internal static class BZip2Decoder
{
    /// <summary>
    /// size must be the exact unpacked length: output is allocated at that size, and a stream that
    /// fills a different amount is rejected.
    /// </summary>
    public static byte[] Decompress(byte[] data, int offset, int size)
    {
        var output = new byte[size];
        int written = 0;
        var bits = new BitReader(data, offset);
        if (bits.Read(8) != 'B' || bits.Read(8) != 'Z' || bits.Read(8) != 'h')
            throw new InvalidDataException("Not a bzip2 stream.");

        // The level digit sets the block size, so "BZh9" gives tt 900000 entries, reused for every
        // block.
        int level = bits.Read(8) - '0';
        if (level is < 1 or > 9) throw new InvalidDataException("Invalid bzip2 block size.");
        var tt = new int[level * 100000];

        while (true)
        {
            // The 48-bit marker is read as two 24-bit halves to keep each Read within the reader's
            // 32-bit buffer.
            long magic = (long)bits.Read(24) << 24 | (uint)bits.Read(24);
            // The checksum follows; it is not checked.
            bits.Read(16);
            bits.Read(16);
            // The end marker is followed by 32 checksum bits too, so both reads above come before
            // this test.
            if (magic == 0x177245385090) break;
            if (magic != 0x314159265359) throw new InvalidDataException("Damaged bzip2 block.");
            if (bits.Read(1) != 0)
                throw new NotSupportedException("Randomised bzip2 blocks are not supported.");
            written = DecodeBlock(bits, tt, output, written);
        }

        return written == size ? output
            : throw new InvalidDataException("The bzip2 stream has an unexpected length.");
    }

    private static int DecodeBlock(BitReader bits, int[] tt, byte[] output, int written)
    {
        // origin is the position of the original text among the sorted rows; each set bit of index
        // marks a range of 16 byte values with its own 16-bit map.
        int origin = bits.Read(24), index = bits.Read(16);
        byte[] symbols = new byte[256];
        int used = 0;
        // For example, bit 4 of index and bit 1 of its flags give byte 4*16+1 = 65.
        for (int i = 0; i < 16; ++i)
        {
            if ((index & (0x8000 >> i)) == 0)
                continue;
            int flags = bits.Read(16);
            for (int bit = 0; bit < 16; ++bit)
                if ((flags & (0x8000 >> bit)) != 0)
                    symbols[used++] = (byte)(i * 16 + bit);
        }

        // Symbols 0 and 1 code runs, 2 up to used stand for move-to-front positions 1 and up, and
        // alphabet-1 ends the block.
        int alphabet = used + 2;
        int trees = bits.Read(3), selectors = bits.Read(15);
        if (trees is < 2 or > 6) throw new InvalidDataException("Damaged bzip2 block.");

        var order = Enumerable.Range(0, trees).Select(i => (byte)i).ToArray();
        var selection = new byte[selectors];
        // Each selector is a unary move-to-front rank: bits 1,1,0 give rank 2, and that tree moves
        // to the front of order.
        for (int i = 0; i < selectors; ++i)
        {
            int rank = 0;
            while (bits.Read(1) == 1)
                if (++rank >= trees) throw new InvalidDataException("Damaged bzip2 block.");
            byte tree = order[rank];
            for (; rank > 0; --rank) order[rank] = order[rank - 1];
            order[0] = selection[i] = tree;
        }

        var limit = new int[trees][];
        var basis = new int[trees][];
        var permute = new int[trees][];
        var minimum = new int[trees];
        for (int table = 0; table < trees; ++table)
        {
            var lengths = new int[alphabet];
            // Lengths are delta coded from a 5-bit start: bits 10 add one, 11 subtract one, and 0
            // ends that symbol's length.
            int value = bits.Read(5);
            for (int i = 0; i < alphabet; ++i)
            {
                while (bits.Read(1) == 1) value += bits.Read(1) == 0 ? 1 : -1;
                if (value is < 1 or > 20) throw new InvalidDataException("Damaged bzip2 block.");
                lengths[i] = value;
            }

            int low = lengths.Min(), high = lengths.Max();
            minimum[table] = low;
            var codes = new List<int>();
            for (int codeLength = low; codeLength <= high; ++codeLength)
                for (int i = 0; i < alphabet; ++i)
                    if (lengths[i] == codeLength) codes.Add(i);
            permute[table] = codes.ToArray();

            var sentinel = new int[high + 2];
            var starts = new int[high + 2];
            // With lengths {2,3,3,2}: length 2 gets codes 0–1, limit 1, basis 0; length 3 gets
            // codes 4–5, limit 5, basis 2-4 = -2, so code 5 maps to permute[3].
            for (int length = low, code = 0, position = 0; length <= high; ++length, code <<= 1)
            {
                int count = lengths.Count(v => v == length);
                starts[length] = position - code;
                code += count;
                position += count;
                sentinel[length] = code - 1;
            }
            sentinel[high + 1] = int.MaxValue;
            limit[table] = sentinel;
            basis[table] = starts;
        }

        var mtf = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        var tally = new int[256];
        int blockLength = 0, selector = -1, selectorLeft = 0, runWeight = 0, runLength = 0;
        while (true)
        {
            if (selectorLeft == 0)
            {
                if (++selector >= selectors) throw new InvalidDataException("Damaged bzip2 block.");
                // Each selector covers 50 symbols.
                selectorLeft = 50;
            }
            --selectorLeft;
            int tableIndex = selection[selector], length = minimum[tableIndex];
            int coded = bits.Read(length);
            while (coded > limit[tableIndex][length])
            {
                ++length;
                coded = (coded << 1) | bits.Read(1);
            }
            int symbol = permute[tableIndex][coded + basis[tableIndex][length]];

            if (symbol <= 1)
            {
                if (runWeight == 0) { runWeight = 1; runLength = 0; }
                // Run symbols count in bijective base two: the first gives 1 or 2, the next 2 or 4.
                runLength += (symbol + 1) * runWeight;
                runWeight <<= 1;
                continue;
            }
            if (runWeight != 0)
            {
                // A run repeats the byte at the front of the move-to-front list.
                byte literal = symbols[mtf[0]];
                if (blockLength + runLength > tt.Length) throw new InvalidDataException("Damaged bzip2 block.");
                tally[literal] += runLength;
                while (runLength-- > 0) tt[blockLength++] = literal;
                runWeight = 0;
            }
            // The end symbol is tested only after any pending run is written out.
            if (symbol == alphabet - 1) break;

            int slot = symbol - 1;
            byte moved = mtf[slot];
            while (slot > 0) { mtf[slot] = mtf[slot - 1]; --slot; }
            mtf[0] = moved;
            if (blockLength >= tt.Length) throw new InvalidDataException("Damaged bzip2 block.");
            ++tally[symbols[moved]];
            tt[blockLength++] = symbols[moved];
        }
        if (origin >= blockLength) throw new InvalidDataException("Damaged bzip2 block.");

        // Rebuild the transformed text into its original order.
        var offsets = new int[257];
        for (int i = 0; i < 256; ++i) offsets[i + 1] = offsets[i] + tally[i];
        // Each entry keeps its byte in the low 8 bits and gains the index i of the row that sorts
        // to it in the upper bits.
        for (int i = 0; i < blockLength; ++i) tt[offsets[tt[i] & 0xFF]++] |= i << 8;

        // previous and same start fresh, so four-byte runs are counted within this block only.
        int next = tt[origin] >> 8, previous = -1, same = 0;
        for (int i = 0; i < blockLength; ++i)
        {
            int link = tt[next];
            byte value = (byte)link;
            next = link >> 8;
            // After four equal bytes the next byte is a repeat count: AAAA then 3 gives seven A's.
            if (same == 4)
            {
                for (int n = 0; n < value; ++n) output[written++] = (byte)previous;
                same = 0; previous = -1;
                continue;
            }
            same = value == previous ? same + 1 : 1;
            previous = value;
            output[written++] = value;
        }
        return written;
    }

    // Reads bits, most significant first.
    private sealed class BitReader(byte[] data, int position)
    {
        private uint buffer;
        private int count;

        public int Read(int bits)
        {
            while (count < bits)
            {
                // Past the end of data the reader yields zero bits, so a cut-short stream goes on
                // until one of the checks throws.
                buffer = (buffer << 8) | (position < data.Length ? data[position] : 0u);
                ++position;
                count += 8;
            }
            count -= bits;
            return (int)(buffer >> count) & ((1 << bits) - 1);
        }
    }
}
