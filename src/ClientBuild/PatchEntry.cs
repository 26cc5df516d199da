using System.Buffers.Binary;
using System.IO;

namespace CalreTra.App.ClientBuild;

/// <summary>
/// One changed file from an update: how it is changed, how big it is now, and the new file.
/// </summary>
/// <remarks>
/// The header is 24 bytes and starts with its own size.  OldCrc and OldSize describe the
/// file the change is held against.
/// </remarks>
internal sealed record PatchEntry(int Type, uint OldCrc, uint OldSize, uint NewSize, byte[] Payload)
{
    public const int Complete = 1;
    public const int Difference = 2;
    public const int PackedDifference = 4;
    public const int OggSound = 16;

    public static PatchEntry Parse(byte[] entry, string name)
    {
        // The first two bytes give the header size and must be 24; the type is the fourth byte.
        if (entry.Length < 24 || BinaryPrimitives.ReadUInt16LittleEndian(entry) != 24)
            throw new InvalidDataException("The update entry for " + name + " is damaged.");

        return new PatchEntry(entry[3],
            BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(4)),
            BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(8)),
            BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(12)),
            entry[24..]);
    }

    /// <summary>
    /// Only differences are applied against the old file; whole files and sounds do not need one.
    /// </summary>
    public bool NeedsOldFile => Type is Difference or PackedDifference;

    public byte[] Apply(byte[] old, string name)
    {
        var result = Type switch
        {
            Complete => Payload,
            OggSound => OggVorbisToWav.Convert(Payload),
            Difference => BlizzardPatch.ApplyDifference(old ?? throw Missing(name), Payload, name),
            PackedDifference => BlizzardPatch.ApplyDifference(
                old ?? throw Missing(name), BlizzardPatch.Unpack(Payload, name), name),
            _ => throw new InvalidDataException($"The update entry for {name} has an unknown type {Type}.")
        };

        // Anything but a sound must come out exactly the size the update says.
        if (Type != OggSound && result.LongLength != NewSize)
            throw new InvalidDataException("Updating " + name + " gave an unexpected size.");

        return result;
    }

    private static InvalidDataException Missing(string name)
    {
        return new InvalidDataException(name + " is missing, so the update cannot be applied.");
    }
}
