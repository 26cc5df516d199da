namespace CalreTra.App.ClientBuild;

/// <summary>
/// The ordinary reflected CRC-32 (the one zip and gzip use; 0x04C11DB7 reflected
/// is 0xEDB88320).
/// </summary>
internal static class Crc32
{
    private static readonly uint[] Table =
        Enumerable.Range(0, 256).Select(n =>
        {
            var value = (uint)n;
            for (int bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            return value;
        }).ToArray();

    /// <summary>The CRC-32 of <paramref name="data"/>.</summary>
    public static uint Compute(ReadOnlySpan<byte> data)
    {
        // Starting at all ones and inverting at the end are part of this CRC; the CRC-32 of the
        // ASCII text "123456789" is 0xCBF43926.
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in data)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
}
