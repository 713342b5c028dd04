// Stand-in for the engine's name hash (Animator.StringToHash): the CRC-32 of the name's UTF-8 bytes.
namespace UnityEngine
{
    internal static class Crc32
    {
        private static readonly uint[] s_Table = BuildTable();

        private static uint[] BuildTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        public static uint Update(uint crc, byte[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++) crc = s_Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        public static uint Compute(string s)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(s ?? "");
            return Update(0xFFFFFFFFu, bytes, 0, bytes.Length) ^ 0xFFFFFFFFu;
        }
    }
}
