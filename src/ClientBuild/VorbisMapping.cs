/*
 * Parses a type-0 mapping header: the submap count, any channel coupling pairs, each channel's
 * submap and each submap's floor and residue number, rejecting out-of-range values. Callers read
 * the resulting public arrays.
 */
namespace CalreTra.App.ClientBuild;

/// <summary>
/// Vorbis I mapping (type 0). Binds floors and residues to channel groups and
/// declares the channel-coupling steps that share bits between channels.
/// </summary>
internal sealed class VorbisMapping
{
    public int Submaps { get; private set; } = 1;
    public int CouplingSteps { get; private set; }
    /// <summary>
    /// 256 slots because the coupling step count is an 8-bit field plus one.
    /// </summary>
    public int[] Magnitude { get; } = new int[256];
    public int[] Angle { get; } = new int[256];
    public int[] ChannelSubmap { get; } = new int[256];
    public int[] FloorSubmap { get; } = new int[16];
    public int[] ResidueSubmap { get; } = new int[16];

    /// <summary>
    /// Bit length of value - 1: 2 channels give 1 bit, and 1 or 0 channels give 0 bits.
    /// </summary>
    private static int ILogMinusOne(uint value)
    {
        var length = 0;
        if (value-- == 0) return 0;
        while (value > 0)
        {
            length++;
            value >>= 1;
        }

        return length;
    }

    public static VorbisMapping Unpack(
        VorbisBits bits,
        int channels,
        int floors,
        int residues)
    {
        var mapping = new VorbisMapping();
        // Without the flag bit there is a single submap, and ChannelSubmap stays all zero.
        if (bits.Read(1) != 0) mapping.Submaps = bits.Read(4) + 1;
        if (bits.Read(1) != 0)
        {
            mapping.CouplingSteps = bits.Read(8) + 1;
            for (var i = 0; i < mapping.CouplingSteps; i++)
            {
                var magnitude = mapping.Magnitude[i] = bits.Read(ILogMinusOne((uint)channels));
                var angle = mapping.Angle[i] = bits.Read(ILogMinusOne((uint)channels));
                // Each pair must name two different existing channels.
                if (magnitude < 0 || angle < 0 || magnitude == angle || magnitude >= channels || angle >= channels)
                    throw new InvalidDataException("Vorbis channel coupling is invalid.");
            }
        }

        if (bits.Read(2) > 0) throw new InvalidDataException("Vorbis mapping uses reserved bits.");
        if (mapping.Submaps > 1)
        {
            for (var channel = 0; channel < channels; channel++)
            {
                mapping.ChannelSubmap[channel] = bits.Read(4);
                if (mapping.ChannelSubmap[channel] >= mapping.Submaps)
                    throw new InvalidDataException("Vorbis mapping is invalid.");
            }
        }

        for (var submap = 0; submap < mapping.Submaps; submap++)
        {
            // An 8-bit field before each floor number is read and discarded.
            bits.Read(8);
            mapping.FloorSubmap[submap] = bits.Read(8);
            mapping.ResidueSubmap[submap] = bits.Read(8);
            if (mapping.FloorSubmap[submap] >= floors || mapping.ResidueSubmap[submap] >= residues)
                throw new InvalidDataException("Vorbis mapping is invalid.");
        }

        return mapping;
    }
}
