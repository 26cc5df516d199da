/*
 * Turns LZMA data stored in MPQ sectors into a buffer of a size the caller knows in advance.
 * DecompressMpq checks the two header bytes and builds a decoder that starts reading 14 bytes in,
 * and Decode then runs the main loop. Every choice comes from RangeDecoder bits weighted by
 * adaptive probability tables held in the instance, so each decoder suits one stream only. The
 * state number and the four repeat distances stay local to Decode, and every match copies earlier
 * output through CheckedDistance.
 */
namespace CalreTra.App.ClientBuild;

/// <summary>
/// An LZMA stream decoder for compressed MPQ sectors: the output size is known
/// up front, and an end marker stops it early.
/// </summary>
internal sealed class LzmaDecoder
{
    private const int ProbabilityInit = 1024;

    private readonly RangeDecoder _range;
    private readonly int _lc, _lp, _pb;
    private readonly ushort[] _literals;

    /// <summary>An MPQ sector's worth of LZMA: a filter byte that must be 0, the properties byte, and the stream from 14 bytes in.</summary>
    public static byte[] DecompressMpq(byte[] data, int offset, int size)
    {
        if (data[offset] != 0)
            throw new NotSupportedException("Unsupported LZMA filter in MPQ sector.");
        int properties = data[offset + 1];
        // Valid values run from 0 to 224, because the byte packs lc below 9, lp below 5 and pb
        // below 5 as lc + 9 × (lp + 5 × pb).
        if (properties >= 9 * 5 * 5)
            throw new InvalidDataException("Invalid LZMA properties.");
        return new LzmaDecoder(data, offset + 14, properties).Decode(size);
    }

    /// <summary>
    /// Probabilities live on an 11-bit scale, so 1024 out of 2048 starts every bit at even odds.
    /// </summary>
    private static ushort[] Probabilities(int count) => Enumerable.Repeat(ProbabilityInit, count).Select(v => (ushort)v).ToArray();

    /// <summary>
    /// Reads bits from the most significant end, with each bit choosing a child of node index. With
    /// bits = 3 and input 1, 0, 1, index runs 1, 3, 6, 13, and subtracting 8 leaves 5.
    /// </summary>
    private static int BitTree(RangeDecoder range, ushort[] probabilities, int offset, int bits)
    {
        int index = 1;
        for (int i = 0; i < bits; i++)
            index = (index << 1) + range.Bit(ref probabilities[offset + index]);
        return index - (1 << bits);
    }

    /// <summary>
    /// Walks the tree the same way but places the first bit lowest, so input 1, 1, 0 gives 3.
    /// </summary>
    private static int ReverseBitTree(RangeDecoder range, ushort[] probabilities, int offset, int bits)
    {
        int index = 1, result = 0;
        for (int i = 0; i < bits; i++)
        {
            int bit = range.Bit(ref probabilities[offset + index]);
            index = (index << 1) + bit;
            result |= bit << i;
        }
        return result;
    }

    private LzmaDecoder(byte[] data, int offset, int properties)
    {
        // With properties 93, lc = 93 % 9 = 3, the remainder 10 gives lp = 0, and pb = 10 / 5 = 2.
        _lc = properties % 9; properties /= 9;
        _lp = properties % 5;
        _pb = properties / 5;
        // Keeps one 0x300 table per literal context, so lc = 3 and lp = 0 give 0x1800 entries.
        _literals = Probabilities(0x300 << (_lc + _lp));
        _range = new RangeDecoder(data, offset);
    }

    private readonly ushort[] _posSlots = Probabilities(4 << 6);
    private readonly ushort[] _align = Probabilities(1 << 4);
    private readonly ushort[] _posDecoders = Probabilities(1 + (1 << 7) - 14);
    private readonly ushort[] _isMatch = Probabilities(12 << 4), _isRep = Probabilities(12);
    private readonly ushort[] _isRepG0 = Probabilities(12), _isRepG1 = Probabilities(12);
    private readonly ushort[] _isRepG2 = Probabilities(12), _isRep0Long = Probabilities(12 << 4);
    private readonly LengthDecoder _lengths = new(), _repLengths = new();

    private byte[] Decode(int size)
    {
        var output = new byte[size];
        int position = 0, state = 0;
        uint rep0 = 0, rep1 = 0, rep2 = 0, rep3 = 0;
        while (position < size)
        {
            int posState = position & ((1 << _pb) - 1);
            if (_range.Bit(ref _isMatch[(state << 4) + posState]) == 0)
            {
                int prevByte = position > 0 ? output[position - 1] : 0;
                // The context comes from the low lp bits of the position and the top lc bits of
                // the previous byte. With lc = 3, lp = 0 and a previous byte of 0xE5, this gives 7
                // × 0x300 = 5376.
                int literal = 0x300 * (((position & ((1 << _lp) - 1)) << _lc) + (prevByte >> (8 - _lc)));
                int symbol = 1;
                // States 7 and above follow a match, so bits are read against the byte at rep0
                // until the first one that differs. The plain loop below then finishes the byte.
                if (state >= 7)
                {
                    int matchByte = output[CheckedDistance(position, rep0)];
                    do
                    {
                        int matchBit = (matchByte >> 7) & 1;
                        matchByte <<= 1;
                        int bit = _range.Bit(ref _literals[literal + ((1 + matchBit) << 8) + symbol]);
                        symbol = (symbol << 1) | bit;
                        if (matchBit != bit) break;
                    } while (symbol < 0x100);
                }
                while (symbol < 0x100)
                    symbol = (symbol << 1) | _range.Bit(ref _literals[literal + symbol]);
                output[position++] = (byte)(symbol - 0x100);
                state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                continue;
            }
            int length;
            if (_range.Bit(ref _isRep[state]) != 0)
            {
                if (_range.Bit(ref _isRepG0[state]) == 0)
                {
                    // A zero here means a short repeat: one byte copied from rep0 with no length
                    // to read.
                    if (_range.Bit(ref _isRep0Long[(state << 4) + posState]) == 0)
                    {
                        state = state < 7 ? 9 : 11;
                        output[position] = output[CheckedDistance(position, rep0)];
                        position++;
                        continue;
                    }
                }
                else
                {
                    uint distance;
                    if (_range.Bit(ref _isRepG1[state]) == 0) distance = rep1;
                    else
                    {
                        if (_range.Bit(ref _isRepG2[state]) == 0) distance = rep2;
                        else { distance = rep3; rep3 = rep2; }
                        rep2 = rep1;
                    }
                    // The chosen distance moves to the front, and the ones ahead of it each shift
                    // back one place.
                    rep1 = rep0; rep0 = distance;
                }
                length = _repLengths.Decode(_range, posState);
                state = state < 7 ? 8 : 11;
            }
            else
            {
                rep3 = rep2; rep2 = rep1; rep1 = rep0;
                length = _lengths.Decode(_range, posState);
                state = state < 7 ? 7 : 10;
                rep0 = DecodeDistance(length);
                // The end marker decodes as uint.MaxValue. Leaving the loop here lets the size
                // check below decide whether output stopped short.
                if (rep0 == uint.MaxValue) break;
            }
            // Decoded lengths count from zero, and the shortest match is 2 bytes.
            length += 2;
            // Copies byte by byte so that a distance shorter than the length repeats bytes just
            // written. The copy also stops at size.
            for (; length > 0 && position < size; length--, position++)
                output[position] = output[CheckedDistance(position, rep0)];
        }
        if (position != size) throw new InvalidDataException("The LZMA stream ended early.");
        return output;
    }

    /// <summary>The position <paramref name="distance"/> back of <paramref name="position"/>, which a malformed stream could point past the front of.</summary>
    private static int CheckedDistance(int position, uint distance)
    {
        // A distance of 0 means the previous byte, so position 10 reads from 9. Subtracting uint
        // from int yields a long, so a large distance goes negative instead of wrapping.
        long source = position - distance - 1L;
        if (source < 0) throw new InvalidDataException("Damaged LZMA stream.");
        return (int)source;
    }

    private uint DecodeDistance(int length)
    {
        // Length contexts above 3 share one slot table.
        int slot = BitTree(_range, _posSlots, Math.Min(length, 3) << 6, 6);
        if (slot < 4) return (uint)slot;
        // Slot 9 gives 3 extra bits and a base of (2 | 1) << 3 = 24. It covers 24 to 31, and its
        // reverse tree starts at 24 − 9 = 15.
        int directBits = (slot >> 1) - 1;
        // Slots 4 and up give the top two bits of the distance.
        uint distance = (uint)((2 | (slot & 1)) << directBits);
        if (slot < 14)
            return distance + (uint)ReverseBitTree(_range, _posDecoders, (int)distance - slot, directBits);
        // From slot 14 up, the middle bits come at even odds and the low 4 bits from the align
        // tree.
        distance += _range.DirectBits(directBits - 4) << 4;
        return distance + (uint)ReverseBitTree(_range, _align, 0, 4);
    }

    private sealed class RangeDecoder
    {
        private readonly byte[] _data;
        private int _position;
        private uint _code;
        private uint _range = uint.MaxValue;

        public RangeDecoder(byte[] data, int position)
        {
            _data = data;
            _position = position;
            // A stream whose first byte is not zero is rejected. The next four bytes seed the
            // code.
            if (Next() != 0) throw new InvalidDataException("Damaged LZMA stream.");
            for (int i = 0; i < 4; i++)
                _code = (_code << 8) | Next();
        }

        /// <summary>
        /// Reading past the end yields zeros, so a short stream surfaces later as a damaged or
        /// early-ended result.
        /// </summary>
        private byte Next() => _position < _data.Length ? _data[_position++] : (byte)0;

        private void Normalize()
        {
            // Keeps the range at 2^24 or above by shifting in one more byte.
            if (_range < (1u << 24))
            {
                _range <<= 8;
                _code = (_code << 8) | Next();
            }
        }

        public uint DirectBits(int count)
        {
            uint result = 0;
            do
            {
                _range >>= 1;
                _code -= _range;
                // When the subtraction underflowed, sign is all ones: the range is added back and
                // sign + 1 makes the bit 0. Otherwise the bit is 1.
                uint sign = 0 - (_code >> 31);
                _code += _range & sign;
                Normalize();
                result = (result << 1) + (sign + 1);
            } while (--count > 0);
            return result;
        }

        public int Bit(ref ushort probability)
        {
            // A code below bound decodes as 0 and moves the probability 1/32 of the way toward
            // 2048. Otherwise the bit is 1 and the probability falls by 1/32.
            uint bound = (_range >> 11) * probability;
            int bit;
            if (_code < bound)
            {
                probability = (ushort)(probability + ((2048 - probability) >> 5));
                _range = bound;
                bit = 0;
            }
            else
            {
                probability = (ushort)(probability - (probability >> 5));
                _code -= bound;
                _range -= bound;
                bit = 1;
            }
            Normalize();
            return bit;
        }
    }

    private sealed class LengthDecoder
    {
        private ushort _choice = ProbabilityInit, _choice2 = ProbabilityInit;
        private readonly ushort[] _low = Probabilities(1 << 7), _mid = Probabilities(1 << 7), _high = Probabilities(1 << 8);

        /// <summary>
        /// Gives 0 to 7 or 8 to 15 from trees picked by posState, and 16 to 271 from one shared
        /// 8-bit tree.
        /// </summary>
        public int Decode(RangeDecoder range, int posState)
        {
            if (range.Bit(ref _choice) == 0)
                return BitTree(range, _low, posState << 3, 3);
            if (range.Bit(ref _choice2) == 0)
                return 8 + BitTree(range, _mid, posState << 3, 3);
            return 16 + BitTree(range, _high, 0, 8);
        }
    }
}
