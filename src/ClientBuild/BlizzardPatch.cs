using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CalreTra.App.ClientBuild;

/// <summary>
/// One World of Warcraft update archive.
/// </summary>
/// <remarks>
/// Inside it are patch.cmd (which versions it goes between), patch.lst (the changed files)
/// and delete.lst (the files that go).  Each changed file is read as a PatchEntry.
/// </remarks>
internal sealed partial class BlizzardPatch : IDisposable
{
    /// <summary>
    /// The archive is opened first and released again if anything below fails, so a bad update
    /// never leaves the file held open.
    /// </summary>
    public BlizzardPatch(string path)
    {
        Path = path;
        Archive = new MpqArchive(path);

        try
        {
            // The update says which versions it goes between, for example
            // "from version 3.3.5.14481 to version 3.3.5.14507".
            var cmd = Text("patch.cmd")
                ?? throw new InvalidDataException(System.IO.Path.GetFileName(path) + " is not a World of Warcraft update.");
            var match = VersionPattern().Match(cmd);
            if (!match.Success)
                throw new InvalidDataException(System.IO.Path.GetFileName(path) + " does not say which versions it updates.");

            From = Version.Parse(match.Groups[1].Value);
            To = Version.Parse(match.Groups[2].Value);

            var index = IndexPattern().Match(cmd);
            // Parsed with the invariant culture so the digits read the same whatever the machine's
            // settings.
            Index = index.Success ? int.Parse(index.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 1;

            // delete.lst is one name on each line; a line holding only * is skipped.
            var removed = new List<string>();
            removed.AddRange(Lines("delete.lst").Where(line => line != "*"));
            Removed = new System.Collections.ObjectModel.ReadOnlyCollection<string>(removed);

            var entries = new List<(string Source, string Destination, string PatchFile)>();
            foreach (var line in Lines("patch.lst"))
            {
                var part = line.Split(';');
                // A D: line has two parts and the prefix is cut from the source name; any other
                // line must have exactly three parts.
                if (line.StartsWith("D:", StringComparison.Ordinal) && part.Length == 2)
                    entries.Add((part[0][2..], null, part[1]));
                else if (part.Length == 3)
                    entries.Add((part[0], part[1], part[2]));
                else
                    throw new InvalidDataException(System.IO.Path.GetFileName(path) + " has an unreadable file list.");
            }
            Entries = entries;
        }
        catch
        {
            // The constructor owns the archive until it returns, so a failure here must close it
            // before passing the error on.
            Archive.Dispose();
            throw;
        }
    }

    public MpqArchive Archive { get; }
    public string Path { get; }

    public Version From { get; }
    public Version To { get; }

    // The WoWPatchIndex from patch.cmd, or 1 when it gives none.
    public int Index { get; }

    public IReadOnlyList<string> Removed { get; }

    // (Source, Destination, PatchFile).  Destination is null for lines marked D:.
    public IReadOnlyList<(string Source, string Destination, string PatchFile)> Entries { get; }

    public void Dispose()
    {
        Archive.Dispose();
    }

    public PatchEntry Read(string source)
    {
        var data = Archive.Read(source)
            ?? throw new InvalidDataException(source + " is missing in " + System.IO.Path.GetFileName(Path) + ".");
        return PatchEntry.Parse(data, source);
    }

    // True when the first folder of the path ends in -hdfiles.
    public static bool IsLooseFile(string source)
    {
        // Only the first folder counts, so "x-hdfiles\a.m2" matches but "Data\x-hdfiles\a.m2" does
        // not.
        return source.Split('\\')[0].EndsWith("-hdfiles", StringComparison.OrdinalIgnoreCase);
    }

    private string Text(string name)
    {
        var data = Archive.Read(name);
        return data == null ? null : Encoding.ASCII.GetString(data);
    }

    private IEnumerable<string> Lines(string name)
    {
        // A missing list reads as empty, and blank lines and surrounding spaces are dropped, so an
        // update with no delete.lst removes nothing.
        return (Text(name) ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    // Packed differences start with four bytes giving the unpacked length, followed by runs.
    internal static byte[] Unpack(byte[] packed, string name)
    {
        if (packed.Length < 4)
            throw new InvalidDataException("The update for " + name + " is damaged.");

        uint length = BinaryPrimitives.ReadUInt32LittleEndian(packed);
        // The length is unsigned, so anything past int.MaxValue is refused before an array of that
        // size is asked for.
        if (length > int.MaxValue)
            throw new InvalidDataException("The update for " + name + " is damaged.");
        var output = new byte[length];
        // The input position starts just past the header.
        int input = 4, outputPosition = 0;

        // A byte with its top bit set is followed by that many bytes copied as they are;
        // otherwise that many bytes of the output are left as zero.
        while (outputPosition < output.Length && input < packed.Length)
        {
            var bits = packed[input++];
            // The low seven bits hold one less than the run, so a run is 1 to 128 bytes; 0x85
            // copies 6 bytes.
            int count = (bits & 0x7F) + 1;

            if ((bits & 0x80) != 0)
            {
                // A copy is cut short at the end of either buffer, so short input leaves the rest
                // of the output as zero rather than failing.
                count = Math.Min(count, Math.Min(output.Length - outputPosition, packed.Length - input));
                packed.AsSpan(input, count).CopyTo(output.AsSpan(outputPosition));
                input += count;
            }
            else
            {
                count = Math.Min(count, output.Length - outputPosition);
            }

            outputPosition += count;
        }

        return output;
    }

    // A difference is BSDIFF40 with its three blocks stored plainly: a 32-byte header (the tag
    // and three 64-bit sizes: control block, diff block, new file), then the blocks.
    internal static byte[] ApplyDifference(byte[] old, byte[] diff, string name)
    {
        if (diff.Length < 32 || !diff.AsSpan(0, 8).SequenceEqual("BSDIFF40"u8))
            throw new InvalidDataException("The update for " + name + " is not a difference.");

        ulong controlSize = BinaryPrimitives.ReadUInt64LittleEndian(diff.AsSpan(8));
        ulong diffSize = BinaryPrimitives.ReadUInt64LittleEndian(diff.AsSpan(16));
        ulong newSize = BinaryPrimitives.ReadUInt64LittleEndian(diff.AsSpan(24));
        // Each control entry is three 32-bit values, and both blocks must fit in what is left.
        if (controlSize % 12 != 0 || controlSize > (ulong)diff.Length - 32
            || diffSize > (ulong)diff.Length - 32 - controlSize || newSize > int.MaxValue)
            throw new InvalidDataException("The update for " + name + " is damaged.");

        var output = new byte[newSize];
        int control = 32, controlEnd = 32 + (int)controlSize;
        int data = controlEnd, dataEnd = controlEnd + (int)diffSize;
        int extra = dataEnd;
        long oldPosition = 0;
        int outputPosition = 0;

        while (outputPosition < output.Length)
        {
            if (control == controlEnd)
                throw new InvalidDataException("The update for " + name + " ends early.");
            uint add = BinaryPrimitives.ReadUInt32LittleEndian(diff.AsSpan(control));
            uint copy = BinaryPrimitives.ReadUInt32LittleEndian(diff.AsSpan(control + 4));
            uint seek = BinaryPrimitives.ReadUInt32LittleEndian(diff.AsSpan(control + 8));
            control += 12;

            // The diff block's bytes are added to the old file's bytes at the same place; where
            // the old file has run out they are taken as they are.
            if (add > output.Length - outputPosition || add > dataEnd - data)
                throw new InvalidDataException("The update for " + name + " is damaged.");
            for (int i = 0; i < add; i++, oldPosition++)
                output[outputPosition++] = (byte)(diff[data++] + (oldPosition >= 0 && oldPosition < old.Length ? old[oldPosition] : 0));

            // Then the extra block's bytes are copied as they are.
            if (copy > output.Length - outputPosition || copy > diff.Length - extra)
                throw new InvalidDataException("The update for " + name + " is damaged.");
            diff.AsSpan(extra, (int)copy).CopyTo(output.AsSpan(outputPosition));
            extra += (int)copy;
            outputPosition += (int)copy;

            // The top bit of the seek is its sign, so 0x80000003 moves back three bytes.
            oldPosition += (seek & 0x80000000) != 0 ? -(long)(seek & 0x7FFFFFFF) : seek;
        }

        return output;
    }

    [GeneratedRegex(@"from version (\d+(?:\.\d+){3}) to version (\d+(?:\.\d+){3})")]
    private static partial Regex VersionPattern();

    [GeneratedRegex(@"WoWPatchIndex\s+(\d+)")]
    private static partial Regex IndexPattern();
}
