/*
 * Computes the reflected CRC-32 checksum of a byte span, using a 256-entry lookup table built once
 * when the type initializes.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320).</summary>
internal static class Crc32Ieee
{
    private static readonly uint[] Table = CreateTable();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        var crc = uint.MaxValue;
        foreach (var value in data)
        {
            // The low byte of the running CRC, XORed with the input byte, picks a table entry,
            // which is then XORed with the CRC shifted right by 8.
            crc = Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
        }

        // The final inversion means an empty span returns 0, because 0xFFFFFFFF ^ 0xFFFFFFFF is 0.
        return crc ^ uint.MaxValue;
    }

    private static uint[] CreateTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }
}
