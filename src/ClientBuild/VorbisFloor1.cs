/*
 * Parses a floor-1 setup from a bit reader, then for each frame decodes post amplitudes and scales
 * a spectrum by the piecewise-linear curve they define. Unpack reads partition classes, codebook
 * numbers and post x positions. It also precomputes the posts' x-sorted order and, for each post,
 * its nearest earlier post on either side. DecodeCurve uses those neighbours to predict each post
 * and turn coded deltas into absolute amplitudes, flagging posts without data with bit 0x8000.
 * Apply walks the posts in x order, skips flagged ones, and multiplies spectrum bins through
 * RenderLine.
 */
namespace CalreTra.App.ClientBuild;

/// <summary>
/// Vorbis I Floor type 1 — piecewise-linear spectral envelope defined by
/// amplitude posts with prediction. Decodes per-frame curves and applies
/// them to the residue, attenuating quiet bands before the inverse
/// transform.
/// </summary>
internal sealed class VorbisFloor1
{
    /// <summary>
    /// Class number of each partition; 31 slots because the partition count is a 5-bit field.
    /// </summary>
    private readonly int[] _partitionClass = new int[31];
    private readonly int[] _classDimensions = new int[16];
    private readonly int[] _classSubclasses = new int[16];
    private readonly int[] _classBook = new int[16];
    /// <summary>
    /// Subclass books per class, stored minus one so -1 means no book; eight slots cover 1 &lt;&lt;
    /// 3, the largest count the 2-bit subclass field allows.
    /// </summary>
    private readonly int[][] _classSubbooks = Enumerable.Range(0, 16).Select(_ => new int[8]).ToArray();
    /// <summary>
    /// Post x positions: indices 0 and 1 are the curve endpoints, and the coded posts follow from
    /// index 2 in bitstream order.
    /// </summary>
    private readonly int[] _posts = new int[65];
    private readonly int[] _sortedOrder = new int[65];
    /// <summary>
    /// Entry i holds the closest earlier post left and right of post i + 2, which are the endpoints
    /// used to predict it.
    /// </summary>
    private readonly int[] _lowNeighbour = new int[63];
    private readonly int[] _highNeighbour = new int[63];
    private int _partitions;
    private int _multiplier;
    private int _postCount;
    /// <summary>
    /// Amplitude span for the chosen multiplier; it sets both the endpoint field width and the room
    /// a coded delta can use.
    /// </summary>
    private int _range;

    /// <summary>
    /// Counts significant bits, e.g. 255 gives 8 and 0 gives 0.
    /// </summary>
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

    public static VorbisFloor1 Unpack(VorbisBits bits, int books)
    {
        var floor = new VorbisFloor1();
        var maxClass = -1;
        floor._partitions = bits.Read(5);
        for (var partition = 0; partition < floor._partitions; partition++)
        {
            floor._partitionClass[partition] = bits.Read(4);
            maxClass = Math.Max(maxClass, floor._partitionClass[partition]);
        }

        for (var current = 0; current <= maxClass; current++)
        {
            floor._classDimensions[current] = bits.Read(3) + 1;
            floor._classSubclasses[current] = bits.Read(2);
            // A negative read is treated as running out of data.
            if (floor._classSubclasses[current] < 0) throw new InvalidDataException("Vorbis floor is truncated.");

            if (floor._classSubclasses[current] > 0)
                floor._classBook[current] = bits.Read(8);
            if (floor._classBook[current] < 0 || floor._classBook[current] >= books)
                throw new InvalidDataException("Vorbis floor uses a missing codebook.");

            // A class with s subclass bits lists 2^s books, e.g. s = 2 reads four.
            for (var sub = 0; sub < 1 << floor._classSubclasses[current]; sub++)
            {
                floor._classSubbooks[current][sub] = bits.Read(8) - 1;
                if (floor._classSubbooks[current][sub] < -1 ||
                    floor._classSubbooks[current][sub] >= books)
                    throw new InvalidDataException("Vorbis floor uses a missing codebook.");
            }
        }

        floor._multiplier = bits.Read(2) + 1;
        var rangeBits = bits.Read(4);
        var count = 0;
        var position = 0;
        for (var partition = 0; partition < floor._partitions; partition++)
        {
            count += floor._classDimensions[floor._partitionClass[partition]];
            // Checked before reading this partition's posts, so every write to _posts[position +
            // 2] stays inside the 65-entry array.
            if (count + 2 > floor._posts.Length)
                throw new InvalidDataException("Vorbis floor has too many posts.");
            for (; position < count; position++)
            {
                var post = bits.Read(rangeBits);
                floor._posts[position + 2] = post;
                if (post < 0 || post >= 1 << rangeBits) throw new InvalidDataException("Vorbis floor is truncated.");
            }
        }

        floor._posts[0] = 0;
        // The right endpoint sits one past the largest codable x, e.g. 128 for 7 range bits.
        floor._posts[1] = 1 << rangeBits;
        floor._postCount = count + 2;

        var sorted = Enumerable.Range(0, floor._postCount).ToArray();
        // Sorted by x so that Apply can draw the segments from left to right.
        Array.Sort(sorted, (a, b) => floor._posts[a] - floor._posts[b]);
        sorted.CopyTo(floor._sortedOrder, 0);

        floor._range = floor._multiplier switch
        {
            1 => 256,
            2 => 128,
            3 => 86,
            _ => 64
        };

        // Example: with posts x = 0, 128, 64, 32, post 3 (x 32) scans x 0, 128, 64 and gets low 0
        // and high 2 (x 64).
        for (var i = 0; i < floor._postCount - 2; i++)
        {
            var low = 0;
            var high = 1;
            var lowValue = 0;
            var highValue = floor._posts[1];
            var current = floor._posts[i + 2];
            for (var post = 0; post < i + 2; post++)
            {
                var value = floor._posts[post];
                if (value > lowValue && value < current)
                {
                    low = post;
                    lowValue = value;
                }

                if (value < highValue && value > current)
                {
                    high = post;
                    highValue = value;
                }
            }

            floor._lowNeighbour[i] = low;
            floor._highNeighbour[i] = high;
        }

        return floor;
    }

    private static int RenderPoint(int x0, int x1, int y0, int y1, int x)
    {
        // Strips the unused flag, so flagged neighbours still predict with their stored value.
        y0 &= 0x7fff;
        y1 &= 0x7fff;
        var dy = y1 - y0;
        var adx = x1 - x0;
        // Integer interpolation that truncates toward y0, e.g. (0,10) to (64,30) at x = 32 gives
        // err 10 and result 20.
        var err = Math.Abs(dy) * (x - x0) / adx;
        return dy < 0 ? y0 - err : y0 + err;
    }

    private static void RenderLine(int n, int x0, int x1, int y0, int y1, float[] target)
    {
        var dy = y1 - y0;
        var adx = x1 - x0;
        var ady = Math.Abs(dy);
        // Integer line stepping: from (0,10) to (4,3), baseSlope -1, sy -2 and remainder 3 give y
        // 10, 9, 7, 5 for x 0 to 3.
        var baseSlope = dy / adx;
        var sy = dy < 0 ? baseSlope - 1 : baseSlope + 1;
        var x = x0;
        var y = y0;
        var err = 0;
        ady -= Math.Abs(baseSlope * adx);
        // Stops before x1, leaving the endpoint for the next segment, and never writes past n.
        if (n > x1) n = x1;
        if (x < n) target[x] *= VorbisTables.Floor1FromDb[y];
        for (++x; x < n; x++)
        {
            err += ady;
            if (err >= adx)
            {
                err -= adx;
                y += sy;
            }
            else
            {
                y += baseSlope;
            }

            target[x] *= VorbisTables.Floor1FromDb[y];
        }
    }

    public int[] DecodeCurve(VorbisBits bits, VorbisCodebook[] books)
    {
        // A clear first bit means this channel has no floor this frame; null makes Apply zero the
        // spectrum.
        if (bits.Read(1) != 1) return null;
        var fit = new int[_postCount];
        // Endpoint width is the bit length of range - 1: 8, 7, 7 or 6 bits for multipliers 1 to 4.
        fit[0] = bits.Read(ILog((uint)(_range - 1)));
        fit[1] = bits.Read(ILog((uint)(_range - 1)));

        var offset = 2;
        for (var partition = 0; partition < _partitions; partition++)
        {
            var classIndex = _partitionClass[partition];
            var dimensions = _classDimensions[classIndex];
            var subclasses = _classSubclasses[classIndex];
            // The class codeword packs one subbook choice per dimension, lowest bits first: with 2
            // subclass bits, 0b1101 picks subbook 1 and then subbook 3.
            var bookMask = (1 << subclasses) - 1;
            var classSelection = 0;
            if (subclasses > 0)
            {
                classSelection = books[_classBook[classIndex]].Decode(bits);
                if (classSelection == -1) return null;
            }

            for (var i = 0; i < dimensions; i++)
            {
                var subbook = _classSubbooks[classIndex][classSelection & bookMask];
                classSelection >>= subclasses;
                // A post with no book gets delta 0 and therefore takes its predicted value.
                if (subbook < 0)
                {
                    fit[offset + i] = 0;
                    continue;
                }

                fit[offset + i] = books[subbook].Decode(bits);
                if (fit[offset + i] == -1) return null;
            }

            offset += dimensions;
        }

        for (var i = 2; i < _postCount; i++)
        {
            var low = _lowNeighbour[i - 2];
            var high = _highNeighbour[i - 2];
            var predicted = RenderPoint(_posts[low], _posts[high], fit[low], fit[high], _posts[i]);
            var highRoom = _range - predicted;
            var lowRoom = predicted;
            // Deltas below room alternate in sign around the prediction; larger ones spill to the
            // side that has more space.
            var room = Math.Min(highRoom, lowRoom) << 1;
            var value = fit[i];
            // Zero delta stores the prediction and sets bit 0x8000, so Apply treats the post as
            // unused unless a later coded post clears it.
            if (value == 0)
            {
                fit[i] = predicted | 0x8000;
                continue;
            }

            // With predicted 100 and range 256, room is 200: delta 5 becomes -3 (97), delta 4
            // becomes +2 (102), and delta 210 becomes 110 (210).
            if (value >= room)
            {
                value = highRoom > lowRoom ? value - lowRoom : -1 - (value - highRoom);
            }
            else
            {
                value = (value & 1) != 0 ? -((value + 1) >> 1) : value >> 1;
            }

            fit[i] = value + predicted;
            // A coded post marks both of its neighbours as used by clearing their flag.
            fit[low] &= 0x7fff;
            fit[high] &= 0x7fff;
        }

        return fit;
    }

    public void Apply(int[] fit, float[] spectrum, int n)
    {
        if (fit is null)
        {
            Array.Clear(spectrum, 0, n);
            return;
        }

        var hx = 0;
        var lx = 0;
        // Post 0 has x 0, so drawing starts there; amplitudes are scaled by the multiplier before
        // the table lookup.
        var value = fit[0] * _multiplier;
        for (var i = 1; i < _postCount; i++)
        {
            var index = _sortedOrder[i];
            var current = fit[index] & 0x7fff;
            // Flagged posts are skipped, so the line runs straight to the next used post.
            if (current != fit[index]) continue;
            current *= _multiplier;
            hx = _posts[index];
            RenderLine(n, lx, hx, value, current, spectrum);
            lx = hx;
            value = current;
        }

        // Bins past the last used post keep the last amplitude's gain.
        for (var i = hx; i < n; i++)
            spectrum[i] *= VorbisTables.Floor1FromDb[value];
    }
}
