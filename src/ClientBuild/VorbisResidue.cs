/*
 * Reads a residue setup and adds decoded residue values into the per-channel spectrum vectors.
 * Unpack builds a cascade bit mask per classification and a table of stage codebooks whose null
 * entries mark stages that carry no data. Decode sends type 2 to a path that reads all channels as
 * one interleaved vector, and types 0 and 1 to DecodeChannels for the channels marked non-zero.
 * Both paths decode a classification word per group of partitions on stage 0 and reuse it on later
 * stages. A codebook failure ends decoding and leaves the values added so far.
 */
namespace CalreTra.App.ClientBuild;

/// <summary>
/// Vorbis I residue decoder (types 0, 1 and 2). Residue holds the fine
/// spectral detail that is combined with the floor envelope.
/// </summary>
internal sealed class VorbisResidue
{
    private readonly int _type;
    /// <summary>
    /// Per classification, bit s set means stage s carries a codebook; 64 slots match the 6-bit
    /// count plus one.
    /// </summary>
    private readonly int[] _cascade = new int[64];
    private int _begin;
    private int _end;
    private int _grouping;
    private VorbisCodebook _classBook;
    private int _stages;
    private VorbisCodebook[][] _stageBooks = Array.Empty<VorbisCodebook[]>();

    private VorbisResidue(int type) => _type = type;

    /// <summary>
    /// Splits a classword into base-N digits, most significant first: with 3 classes and 2
    /// dimensions, code 7 gives [2, 1]; a code too large for the digits returns null.
    /// </summary>
    private int[] ClassDigits(int code, int dimensions)
    {
        var classifications = _stageBooks.Length;
        var digits = new int[dimensions];
        for (var d = dimensions - 1; d >= 0; d--)
        {
            digits[d] = code % classifications;
            code /= classifications;
        }

        return code == 0 ? digits : null;
    }

    private static int ILog(uint value)
    {
        var length = 0;
        while (value != 0)
        {
            length++;
            value >>= 1;
        }

        return length;
    }

    public static VorbisResidue Unpack(int type, VorbisBits bits, VorbisCodebook[] books)
    {
        var residue = new VorbisResidue(type);
        residue._begin = bits.Read(24);
        residue._end = bits.Read(24);
        // Values per partition, so at least 1.
        residue._grouping = bits.Read(24) + 1;
        var classifications = bits.Read(6) + 1;
        var classifier = bits.Read(8);
        var used = 0;
        for (var i = 0; i < classifications; i++)
        {
            var low = bits.Read(3);
            var high = bits.Read(1) != 0 ? bits.Read(5) : 0;
            // Low three bits plus optional high five, e.g. low 5 with high 1 gives 13, a mask
            // naming three books.
            residue._cascade[i] = (high << 3) | low;
            // The total number of set bits is the number of stage book numbers that follow.
            used += System.Numerics.BitOperations.PopCount((uint)residue._cascade[i]);
        }

        var stageBooks = new int[used];
        for (var i = 0; i < used; i++)
            stageBooks[i] = bits.Read(8);

        if (classifier < 0 || classifier >= books.Length ||
            stageBooks.Any(book => book < 0 || book >= books.Length))
            throw new InvalidDataException("Vorbis residue uses a missing codebook.");

        residue._classBook = books[classifier];
        var dimensions = residue._classBook.Dimensions;
        if (dimensions < 1)
            throw new InvalidDataException("Vorbis residue classbook is invalid.");
        residue._stageBooks = new VorbisCodebook[classifications][];
        var offset = 0;
        for (var i = 0; i < classifications; i++)
        {
            // Stages run up to the highest set bit: mask 13 fills stages 0, 2 and 3 and leaves
            // stage 1 null.
            var stages = ILog((uint)residue._cascade[i]);
            residue._stageBooks[i] = new VorbisCodebook[stages];
            residue._stages = Math.Max(residue._stages, stages);
            for (var s = 0; s < stages; s++)
            {
                if ((residue._cascade[i] & (1 << s)) != 0)
                    residue._stageBooks[i][s] = books[stageBooks[offset++]];
            }
        }

        return residue;
    }

    public void Decode(VorbisBits bits, int blockSize, float[][] vectors, bool[] nonZero, int channels)
    {
        if (_type == 2)
        {
            DecodeInterleavedChannels(bits, blockSize, vectors, nonZero, channels);
            return;
        }

        var actual = 0;
        var packed = new float[channels][];
        // Only non-zero channels are packed and decoded; the others consume no bits.
        for (var i = 0; i < channels; i++)
            if (nonZero[i]) packed[actual++] = vectors[i];
        if (actual > 0) DecodeChannels(bits, blockSize, packed, actual);
    }

    private void DecodeChannels(VorbisBits bits, int blockSize, float[][] vectors, int channels)
    {
        var dimensions = _classBook.Dimensions;
        // Residue covers only the first half-block, clipped to end; e.g. begin 0, end 256 and
        // grouping 32 give 8 partitions.
        var limit = Math.Min(_end, blockSize >> 1) - _begin;
        if (limit <= 0) return;

        var partitions = limit / _grouping;
        var classifications = new int[channels][][];
        for (var i = 0; i < channels; i++)
            classifications[i] = new int[(partitions + dimensions - 1) / dimensions][];

        for (var stage = 0; stage < _stages; stage++)
        {
            var partition = 0;
            var word = 0;
            while (partition < partitions)
            {
                if (stage == 0)
                {
                    // All channels' classwords for this group are read before any of their values.
                    for (var channel = 0; channel < channels; channel++)
                    {
                        var code = _classBook.Decode(bits);
                        if (code == -1) return;
                        var digits = ClassDigits(code, dimensions);
                        if (digits is null) return;
                        classifications[channel][word] = digits;
                    }
                }

                for (var group = 0; group < dimensions && partition < partitions; group++, partition++)
                {
                    for (var channel = 0; channel < channels; channel++)
                    {
                        var vqclass = classifications[channel][word][group];
                        // Classes with no book for this stage leave their partition unchanged.
                        if ((_cascade[vqclass] & (1 << stage)) == 0) continue;
                        var book = _stageBooks[vqclass][stage];
                        if (book is null) continue;
                        var offset = _begin + partition * _grouping;
                        // Type 0 and type 1 add a partition's values through different codebook
                        // methods, AddInterleaved and AddSequential.
                        if (_type == 0
                            ? !book.AddInterleaved(vectors[channel], offset, bits, _grouping)
                            : !book.AddSequential(vectors[channel], offset, bits, _grouping))
                            return;
                    }
                }

                word++;
            }
        }
    }

    private void DecodeInterleavedChannels(
        VorbisBits bits,
        int blockSize,
        float[][] vectors,
        bool[] nonZero,
        int channels)
    {
        var dimensions = _classBook.Dimensions;
        // Treats the channels as one vector of blockSize * channels / 2 values, e.g. 2048 for two
        // channels at block size 2048.
        var limit = Math.Min(_end, blockSize * channels >> 1) - _begin;
        // Nothing is decoded unless at least one channel is non-zero.
        if (limit <= 0 || !nonZero.Take(channels).Any(flag => flag))
            return;

        var partitions = limit / _grouping;
        // One classword per group here, shared across all channels.
        var classifications = new int[(partitions + dimensions - 1) / dimensions][];

        for (var stage = 0; stage < _stages; stage++)
        {
            var partition = 0;
            var word = 0;
            while (partition < partitions)
            {
                if (stage == 0)
                {
                    var code = _classBook.Decode(bits);
                    if (code == -1)
                        return;

                    var digits = ClassDigits(code, dimensions);
                    if (digits is null)
                        return;

                    classifications[word] = digits;
                }

                for (var group = 0; group < dimensions && partition < partitions; group++, partition++)
                {
                    var vqclass = classifications[word][group];
                    if ((_cascade[vqclass] & (1 << stage)) == 0)
                        continue;

                    // A null book in a set cascade bit is skipped; the offset counts from begin
                    // across the combined vector.
                    var book = _stageBooks[vqclass][stage];
                    if (book is not null &&
                        !book.AddAcrossChannels(
                            vectors,
                            partition * _grouping + _begin,
                            channels,
                            bits,
                            _grouping))
                    {
                        return;
                    }
                }

                word++;
            }
        }
    }
}
