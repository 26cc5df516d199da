/*
 * Converts an Ogg Vorbis byte stream into a 16-bit PCM WAV file held in memory. OggPacket.ReadAll
 * joins page segments into whole packets. Convert then gives the identification and setup headers
 * to VorbisDecoder and feeds every later packet through it, and Wave wraps the collected PCM in a
 * 44-byte RIFF header. VorbisBits reads packet bits least-significant first, and VorbisCodebook
 * unpacks a codebook from them into a lookup table plus a sorted codeword list, used to decode
 * entry numbers or add their vectors into float buffers.
 */
using System.Buffers.Binary;
using System.IO;

namespace CalreTra.App.ClientBuild;

internal static class OggVorbisToWav
{
    public static byte[] Convert(byte[] ogg)
    {
        List<OggPacket> packets = OggPacket.ReadAll(ogg);
        // Packets 0 to 2 are the identification, comment and setup headers; the comment packet at
        // index 1 is never used.
        if (packets.Count < 3)
            throw new InvalidDataException("The Ogg stream has no Vorbis headers.");
        var decoder = new VorbisDecoder(packets[0], packets[2]);
        using var pcm = new MemoryStream();
        for (int index = 3; index < packets.Count; ++index)
        {
            // A packet for which Synthesis returns false contributes no samples, and decoding goes
            // on with the next one.
            if (!decoder.Synthesis(packets[index])) continue;
            decoder.BlockIn();
            decoder.ReadPcm16(pcm);
        }
        return Wave(decoder.Channels, decoder.Rate, pcm);
    }

    private static byte[] Wave(int channels, int rate, MemoryStream pcm)
    {
        // pcm.Length is used rather than the buffer size, because GetBuffer may return a larger
        // array than the data written.
        int dataSize = (int)pcm.Length;
        byte[] file = new byte[44 + dataSize];
        using (BinaryWriter writer = new(new MemoryStream(file)))
        {
            // RIFF size counts everything after its own field: the 36 remaining header bytes plus
            // the data.
            writer.Write("RIFF"u8); writer.Write(36 + dataSize); writer.Write("WAVEfmt "u8);
            writer.Write(16); writer.Write((short)1); writer.Write((short)channels);
            // Byte rate and block align assume 2 bytes per sample; for stereo at 44100 Hz they are
            // 176400 and 4.
            writer.Write(rate); writer.Write(rate * channels * 2); writer.Write((short)(channels * 2));
            writer.Write((short)16); writer.Write("data"u8); writer.Write(dataSize);
        }
        // Copies straight from the stream's buffer, so the PCM is not first copied by ToArray.
        pcm.GetBuffer().AsSpan(0, dataSize).CopyTo(file.AsSpan(44));
        return file;
    }
}

internal sealed record OggPacket(byte[] Data, long GranulePosition, bool EndOfStream, long Number)
{
    public static List<OggPacket> ReadAll(byte[] file)
    {
        var packets = new List<OggPacket>();
        var pending = new MemoryStream();
        long number = 0;
        int segmentOffset;
        // Stops once fewer than 27 bytes remain, since that is too short for a page header; such
        // trailing bytes are ignored.
        for (int offset = 0; offset + 27 <= file.Length; offset = segmentOffset)
        {
            if (!file.AsSpan(offset, 4).SequenceEqual("OggS"u8))
                throw new InvalidDataException($"Missing Ogg page at byte {offset}.");
            // Header type bit 0x04 marks the last page of the stream.
            bool endOfStream = (file[offset + 5] & 0x04) != 0;
            long granule = BitConverter.ToInt64(file, offset + 6);
            // The segment count is followed by that many lacing bytes, and the payload starts
            // right after them.
            int segmentCount = file[offset + 26];
            segmentOffset = offset + 27 + segmentCount;
            int start = packets.Count;
            for (int index = 0; index < segmentCount; ++index)
            {
                int segment = file[offset + 27 + index];
                if (segmentOffset + segment > file.Length)
                    throw new InvalidDataException("The Ogg page is truncated.");
                // pending carries across pages, so a packet whose segments span several pages is
                // joined into one.
                pending.Write(file, segmentOffset, segment); segmentOffset += segment;
                // A lacing value of 255 means the packet continues, and any smaller value,
                // including 0, ends it. A packet still open after the final page stays in pending
                // and is not returned.
                if (segment < 255)
                {
                    packets.Add(new OggPacket(pending.ToArray(), -1, false, number++));
                    pending.SetLength(0);
                }
            }
            // Only the last packet completed on a page gets the page's granule position and end
            // flag; every other packet keeps -1 and false.
            if (packets.Count > start) packets[^1] = packets[^1] with { GranulePosition = granule, EndOfStream = endOfStream };
        }
        return packets;
    }
}

/// <summary>Provides little-endian bit access for Vorbis codebooks.</summary>
internal sealed class VorbisBits(byte[] buffer)
{
    private readonly byte[] _buffer = buffer;
    private readonly int _storage = buffer.Length;
    private int _endByte;
    private int _endBit;

    /// <summary>
    /// Past the end of the buffer, bytes read as zero, so Gather never indexes out of range.
    /// </summary>
    private uint Byte(int offset) => _endByte + offset < _storage ? _buffer[_endByte + offset] : 0U;

    /// <summary>
    /// bits already includes the current bit offset, and the result starts at that offset. A fifth
    /// byte is needed only when a 32-bit read does not start on a byte boundary.
    /// </summary>
    private uint Gather(int bits)
    {
        ulong result = (ulong)Byte(0) >> _endBit;
        if (bits > 8)
        {
            result |= (ulong)Byte(1) << 8 - _endBit;
            if (bits > 16)
            {
                result |= (ulong)Byte(2) << 16 - _endBit;
                if (bits > 24)
                {
                    result |= (ulong)Byte(3) << 24 - _endBit;
                    if (bits > 32 && _endBit != 0) result |= (ulong)Byte(4) << 32 - _endBit;
                }
            }
        }
        return (uint)result;
    }

    /// <summary>
    /// Handles 32 separately because C# masks shift counts to 5 bits, so 1U &lt;&lt; 32 would be 1
    /// and the mask would be 0.
    /// </summary>
    private static uint Mask(int bits) => bits == 32 ? uint.MaxValue : (1U << bits) - 1U;

    public long Look(int bits)
    {
        uint mask = Mask(bits);
        bits += _endBit;
        // Returns -1 without moving when the request would run past the end; the cheap first test
        // skips the bit check except within 4 bytes of the end.
        return _endByte + 4 >= _storage && _endByte * 8L + bits > _storage * 8L ? -1 : Gather(bits) & mask;
    }

    public void Advance(int bits)
    {
        bits += _endBit; _endByte += bits / 8; _endBit = bits & 7;
    }

    public int Read(int bits)
    {
        uint mask = Mask(bits);
        bits += _endBit;
        // On overrun Read returns -1 but still advances, so every later read also fails. Example:
        // at bit offset 3, Read(6) gathers 9 bits, masks them to 6, and moves to the next byte at
        // bit offset 1.
        uint result = _endByte + 4 >= _storage && _endByte * 8L + bits > _storage * 8L ? uint.MaxValue : Gather(bits) & mask;
        _endByte += bits / 8; _endBit = bits & 7;
        return (int)result;
    }
}

/// <summary>A Vorbis I codebook that decodes upstream scalar and vector entries.</summary>
internal sealed class VorbisCodebook
{
    private float[] _values = [];
    private uint[] _codes = [];
    private int[] _entryIndex = [];
    private int[] _codeLengths = [];
    private int _usedEntries;
    private uint[] _firstTable = [];
    private int _firstTableBits;
    private int _maxLength;

    public int Dimensions { get; private init; }

    /// <summary>
    /// Bit count needed to hold value: ILog(0) is 0, ILog(7) is 3 and ILog(8) is 4.
    /// </summary>
    private static int ILog(uint value)
    {
        int result = 0;
        for (; value != 0; value >>= 1) ++result;
        return result;
    }

    private static uint BitReverse(uint x)
    {
        x = ((x >> 16) & 0xFFFF) | ((x & 0xFFFF) << 16);
        x = ((x >> 8) & 0x00FF00FF) | ((x & 0x00FF00FF) << 8);
        x = ((x >> 4) & 0x0F0F0F0F) | ((x & 0x0F0F0F0F) << 4);
        x = ((x >> 2) & 0x33333333) | ((x & 0x33333333) << 2);
        return ((x >> 1) & 0x55555555) | ((x & 0x55555555) << 1);
    }

    /// <summary>
    /// The packed layout is a 21-bit mantissa, a 10-bit exponent in bits 21-30 and a sign bit. The
    /// value is mantissa times 2^(exponent - 788), so exponent field 788 with mantissa 3 gives 3.0.
    /// </summary>
    private static float UnpackFloat32(int value)
    {
        double mantissa = value & 0x1FFFFF;
        int exponent = (int)((value & 0x7FE00000L) >> 21);
        if (value < 0) mantissa = -mantissa;
        const int mantissaShift = -20;
        const int bias = 768;
        return (float)Math.ScaleB(mantissa, exponent + mantissaShift - bias);
    }

    /// <summary>
    /// Finds the largest vals with vals^dimensions &lt;= entries; for 81 entries in 4 dimensions
    /// that is 3, because 3^4 = 81 and 4^4 = 256. The float estimate is then corrected one step at
    /// a time.
    /// </summary>
    private static int Maptype1QuantValues(int entries, int dimensions)
    {
        if (entries == 0) return 0;
        int vals = (int)Math.Floor(Math.Pow(entries, 1f / dimensions));
        if (vals < 1) vals = 1;
        while (true)
        {
            long accumulator = 1, oldAccumulator = 1;
            int index;
            for (index = 0; index < dimensions; index++)
            {
                if (entries / vals < accumulator) break;
                accumulator *= vals;
                // oldAccumulator tracks (vals+1)^dimensions and saturates at long.MaxValue instead
                // of overflowing.
                oldAccumulator = long.MaxValue / (vals + 1) < oldAccumulator ? long.MaxValue : oldAccumulator * (vals + 1);
            }
            if (index >= dimensions && accumulator <= entries && oldAccumulator > entries) return vals;
            if (index < dimensions || accumulator > entries) vals--; else vals++;
        }
    }

    /// <summary>
    /// Assigns canonical prefix codes in entry order: needed[length] holds the next free codeword
    /// of each length. Returns null when a length's next code no longer fits, meaning the lengths
    /// over-fill the code tree. The second pass reverses each code within its own length to match
    /// the bit reader's order.
    /// </summary>
    private static uint[] MakeWords(int[] lengths, int count, int sparseCount)
    {
        int next = 0;
        int length;
        var needed = new uint[33];
        var values = new uint[sparseCount != 0 ? sparseCount : count];
        for (int index = 0; index < count; index++)
        {
            if ((length = lengths[index]) > 0)
            {
                uint code = needed[length];
                if (length < 32 && (code >> length) != 0) return null;
                values[next++] = code;
                for (int bit = length; bit > 0; bit--)
                {
                    if ((needed[bit] & 1) != 0)
                    {
                        if (bit == 1) needed[1]++;
                        else needed[bit] = needed[bit - 1] << 1;
                        break;
                    }
                    needed[bit]++;
                }
                for (int bit = length + 1; bit < 33; bit++)
                {
                    if ((needed[bit] >> 1) != code) break;
                    code = needed[bit]; needed[bit] = needed[bit - 1] << 1;
                }
            }
            else if (sparseCount == 0) next++;
        }
        next = 0;
        for (int index = 0; index < count; index++)
        {
            uint value = 0;
            for (int bit = 0; bit < lengths[index]; bit++)
                value = (value << 1) | ((values[next] >> bit) & 1);
            if (sparseCount == 0 || lengths[index] != 0) values[next++] = value;
        }
        return values;
    }

    public static VorbisCodebook Unpack(VorbisBits bits)
    {
        // The 24-bit sync value, read least-significant bit first.
        if (bits.Read(24) != 0x564342) throw new InvalidDataException("Vorbis codebook is out of sync.");
        int dimensions = bits.Read(16), entries = bits.Read(24);
        // A failed read returns -1, so negative values mean the header ran out of bits.
        if (entries < 0 || dimensions < 0) throw new InvalidDataException("Vorbis codebook is truncated.");
        if (ILog((uint)dimensions) + ILog((uint)entries) > 24 || (dimensions == 0 && entries > 0))
            throw new InvalidDataException("Vorbis codebook has invalid dimensions.");
        var codebookLengths = new int[entries];
        switch (bits.Read(1))
        {
            case 0:
                // In sparse form each entry carries a presence bit, and absent entries keep length
                // 0, which marks them unused.
                bool sparse = bits.Read(1) != 0;
                for (int index = 0; index < entries; index++)
                    if (!sparse || bits.Read(1) != 0)
                    {
                        int length = bits.Read(5);
                        if (length == -1) throw new InvalidDataException("Vorbis codebook is truncated.");
                        codebookLengths[index] = length + 1;
                    }
                break;
            case 1:
                // Ordered form gives run counts of ascending lengths; each count uses
                // ILog(remaining entries) bits, so with 8 entries the first count takes 4 bits.
                int current = bits.Read(5) + 1;
                for (int index = 0; index < entries;)
                {
                    int number = bits.Read(ILog((uint)(entries - index)));
                    if (number == -1) throw new InvalidDataException("Vorbis codebook is truncated.");
                    for (int position = 0; position < number && index < entries; ++position, ++index) codebookLengths[index] = current;
                    ++current;
                }
                break;
            default:
                throw new InvalidDataException("Vorbis codebook is truncated.");
        }
        int mapType = bits.Read(4);
        int minimum = 0, delta = 0, bitness = 0, sequence = 0;
        var values = Array.Empty<int>();
        if (mapType is 1 or 2)
        {
            minimum = bits.Read(32); delta = bits.Read(32); bitness = bits.Read(4) + 1; sequence = bits.Read(1);
            int quantValues = mapType == 1 ? Maptype1QuantValues(entries, dimensions) : entries * dimensions;
            values = new int[quantValues];
            for (int index = 0; index < quantValues; index++) values[index] = bits.Read(bitness);
            // Checking only the last value is enough, because after one overrun every later read
            // also returns -1.
            if (quantValues > 0 && values[^1] == -1) throw new InvalidDataException("Vorbis codebook is truncated.");
        }
        else if (mapType != 0) throw new InvalidDataException("Unknown Vorbis codebook mapping.");

        var result = new VorbisCodebook { Dimensions = dimensions };
        int used = codebookLengths.Count(static length => length > 0);
        result._usedEntries = used;
        // A codebook with no used entries decodes nothing: Decode returns -1 and the Add methods
        // return true without reading.
        if (used == 0) return result;
        uint[] codes = MakeWords(codebookLengths, entries, used) ?? throw new InvalidDataException("Vorbis codebook is overpopulated.");
        // Reversing the full 32 bits left-aligns each codeword, so sorting the values orders the
        // codes as prefixes.
        for (int index = 0; index < used; index++) codes[index] = BitReverse(codes[index]);
        int[] order = Enumerable.Range(0, used).ToArray();
        Array.Sort(order, (a, b) => codes[a].CompareTo(codes[b]));
        var inverse = new int[used];
        // inverse maps each used entry, in entry order, to its position in the sorted code list;
        // values, entry numbers and lengths are all stored by that sorted position.
        for (int index = 0; index < used; index++) inverse[order[index]] = index;
        result._codes = new uint[used];
        for (int index = 0; index < used; index++) result._codes[inverse[index]] = codes[index];
        result._values = Unquantize(mapType, entries, dimensions, codebookLengths, values, minimum, delta, sequence, used, inverse);
        result._entryIndex = new int[used]; result._codeLengths = new int[used];
        for (int index = 0, usedIndex = 0; index < entries; index++)
            if ((codebookLengths[index] <= 0 ? 0 : codebookLengths[index]) != 0)
            { result._entryIndex[inverse[usedIndex]] = index; result._codeLengths[inverse[usedIndex++]] = codebookLengths[index]; }

        // Table index width grows with the used count but stays between 5 and 8 bits: 300 used
        // entries give 5 bits, and 4096 give 8.
        result._firstTableBits = Math.Clamp(ILog((uint)used) - 4, 5, 8);
        int firstTableSize = 1 << result._firstTableBits;
        result._firstTable = new uint[firstTableSize];

        for (int index = 0; index < used; index++)
        {
            result._maxLength = Math.Max(result._maxLength, result._codeLengths[index]);
            int shift = result._firstTableBits - result._codeLengths[index];
            if (shift < 0) continue;
            int leaf = (int)BitReverse(result._codes[index]);
            // A code shorter than the table width fills every slot whose low bits equal it,
            // storing position + 1 so that 0 still means empty. Codes longer than the width are
            // skipped here and found by search.
            for (int extra = 0; extra < 1 << shift; extra++)
            {
                int cache = leaf | (extra << result._codeLengths[index]);
                result._firstTable[cache] = (uint)(index + 1);
            }
        }
        // Keeps the top _firstTableBits bits of a left-aligned code.
        uint topMask = 0xFFFFFFFEU << (31 - result._firstTableBits);
        long start = 0, end = 0;
        for (int cache = 0; cache < firstTableSize; ++cache)
        {
            uint entry = (uint)(cache << (32 - result._firstTableBits));
            int slot = (int)BitReverse(entry);
            // Each empty slot gets search bounds for its prefix: start is the last code not above
            // it, and end passes all codes sharing or preceding the prefix. Slots are visited in
            // prefix order, so both cursors only move forward.
            if (result._firstTable[slot] != 0) continue;
            while (start + 1 < used && result._codes[start + 1] <= entry) ++start;
            while (end < used && entry >= (result._codes[end] & topMask)) ++end;
            // Bounds are packed into 15-bit fields with the high bit as a flag; clamping only
            // widens the range searched.
            ulong low = Math.Min((ulong)start, 32767UL);
            ulong high = Math.Min((ulong)used - (ulong)end, 32767UL);
            result._firstTable[slot] =
                (uint)(0x80000000UL |
                (low << 15) |
                high);
        }
        return result;
    }

    private static float[] Unquantize(int mapType, int entries, int dimensions, int[] lengths, int[] quantized, int minimum, int delta, int sequence, int used, int[] sparseMap)
    {
        if (mapType is not (1 or 2)) return [];
        float min = UnpackFloat32(minimum), deltaFloat = UnpackFloat32(delta);
        var values = new float[used * dimensions];
        int quant = mapType == 1 ? Maptype1QuantValues(entries, dimensions) : 0;
        for (int index = 0, usedIndex = 0; index < entries; index++)
        {
            if (lengths[index] == 0) continue;
            float last = 0; int divisor = 1;
            for (int column = 0; column < dimensions; column++)
            {
                int offset = mapType == 1 ? index / divisor % quant : index * dimensions + column;
                float value = quantized[offset];
                value = (float)(Math.Abs((double)value) * deltaFloat + min + last);
                if (sequence != 0) last = value;
                values[sparseMap[usedIndex] * dimensions + column] = value;
                divisor *= quant;
            }
            usedIndex++;
        }
        return values;
    }

    private int DecodePacked(VorbisBits bits)
    {
        int length = _maxLength;
        long lo, hi;
        // A negative look means fewer bits than the table width remain, so the search uses the
        // full range.
        long cache = bits.Look(_firstTableBits);
        if (cache >= 0)
        {
            uint tableValue = _firstTable[cache];
            if ((tableValue & 0x80000000) == 0)
            {
                bits.Advance(_codeLengths[tableValue - 1]);
                return (int)tableValue - 1;
            }
            lo = (tableValue >> 15) & 0x7FFF;
            hi = _usedEntries - (tableValue & 0x7FFF);
        }
        else
        {
            lo = 0;
            hi = _usedEntries;
        }
        cache = bits.Look(length);
        while (cache < 0 && length > 1) cache = bits.Look(--length);
        if (cache < 0) return -1;
        uint word = BitReverse((uint)cache);
        // Branch-free binary search for the last sorted code not above word: choice 1 moves hi
        // down by position, and choice 0 moves lo up by it.
        for (; hi - lo > 1; )
        {
            long position = hi - lo >> 1;
            long choice = _codes[lo + position] > word ? 1 : 0;
            lo += position & choice - 1;
            hi -= position & -choice;
        }
        // A match longer than the bits available fails; the remaining bits are consumed and -1 is
        // returned.
        if (_codeLengths[lo] <= length)
        {
            bits.Advance(_codeLengths[lo]);
            return (int)lo;
        }
        bits.Advance(length);
        return -1;
    }

    public int Decode(VorbisBits bits)
    {
        if (_usedEntries == 0) return -1;
        int used = DecodePacked(bits);
        // Converts the sorted position back to the entry number from the codebook header.
        return used == -1 ? -1 : _entryIndex[used];
    }

    /// <summary>
    /// All count / Dimensions vectors are decoded before anything is added, so a failure leaves
    /// target unchanged. Element d of vector s is added at offset + d * steps + s.
    /// </summary>
    public bool AddInterleaved(float[] target, int offset, VorbisBits bits, int count)
    {
        if (_usedEntries == 0) return true;
        int steps = count / Dimensions;
        var entries = new int[steps];
        for (int step = 0; step < steps; step++)
        {
            int used = DecodePacked(bits);
            if (used == -1) return false;
            entries[step] = used * Dimensions;
        }
        for (int dimension = 0, at = 0; dimension < Dimensions; dimension++)
            for (int step = 0; step < steps; step++)
                target[offset + at++] += _values[entries[step] + dimension];
        return true;
    }

    /// <summary>
    /// Vectors are added end to end from offset; on failure, vectors decoded earlier have already
    /// been added.
    /// </summary>
    public bool AddSequential(float[] target, int offset, VorbisBits bits, int count)
    {
        if (_usedEntries == 0) return true;
        for (int step = 0; step < count;)
        {
            int used = DecodePacked(bits);
            if (used == -1) return false;
            int at = used * Dimensions;
            for (int dimension = 0; dimension < Dimensions; dimension++) target[offset + step++] += _values[at + dimension];
        }
        return true;
    }

    /// <summary>
    /// Vector elements are spread round-robin over the channels, starting at channel 0 and sample
    /// offset / channels. With 2 channels and 4 dimensions, one vector fills two samples of each
    /// channel.
    /// </summary>
    public bool AddAcrossChannels(float[][] target, int offset, int channels, VorbisBits bits, int count)
    {
        if (_usedEntries == 0) return true;
        int channel = 0;
        for (int step = offset / channels; step < (offset + count) / channels;)
        {
            int used = DecodePacked(bits);
            if (used == -1) return false;
            int at = used * Dimensions;
            for (int dimension = 0; dimension < Dimensions; dimension++)
            {
                target[channel++][step] += _values[at + dimension];
                if (channel == channels) { channel = 0; ++step; }
            }
        }
        return true;
    }
}
