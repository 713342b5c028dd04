/*
 * Builds a lowercase hex string by XOR-ing each byte of the DbKeyParts groups with the byte at the
 * same place in the matching key group, writing two hex digits per result byte.
 */
using System.Text;

namespace TorriLio.Data
{
    /// <summary>
    /// Assembles the database key as a hex string from XOR-masked byte groups.
    /// </summary>
    public static class DbKey
    {
        const string Hex = "0123456789abcdef";

        public static string KeyHex()
        {
            byte[][] P = DbKeyParts.Parts;
            byte[][] K = DbKeyParts.Keys;
            // The capacity fits four groups of eight bytes at two characters each.
            var sb = new StringBuilder(64);
            for (int i = 0; i < P.Length; i++)
            {
                byte[] p = P[i];
                // Keys must have at least as many groups as Parts, and each key group must be at
                // least as long as its part group.
                byte[] k = K[i];
                for (int j = 0; j < p.Length; j++)
                {
                    byte b = (byte)(p[j] ^ k[j]);
                    // The high nibble is written first, so a result byte of 0x3C becomes "3c".
                    sb.Append(Hex[(b >> 4) & 0xf]);
                    sb.Append(Hex[b & 0xf]);
                }
            }
            return sb.ToString();
        }
    }
}

namespace TorriLio.Data
{
    // Byte groups + per-group XOR keys (placeholders).
    internal static class DbKeyParts
    {
        /// <summary>
        /// The byte groups are read in order by KeyHex. Each group pairs with the entry at the same
        /// index in Keys.
        /// </summary>
        internal static readonly byte[][] Parts = new byte[][]
        {
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
        };
        internal static readonly byte[][] Keys = new byte[][]
        {
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 },
        };
    }
}
