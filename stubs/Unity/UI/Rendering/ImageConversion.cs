// Stand-in for UnityEngine.ImageConversion: PNG encoding and decoding of Texture2D pixels (zlib via System.IO.Compression).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] s_Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            Color[] pixels = tex.RawPixels;
            var raw = new byte[(w * 4 + 1) * h];
            int o = 0;
            // PNG rows run top to bottom; texture rows run bottom to top.
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[y * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }

            using var ms = new MemoryStream();
            ms.Write(s_Signature, 0, s_Signature.Length);
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w);
            WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8;  // bit depth
            ihdr[9] = 6;  // RGBA
            WriteChunk(ms, "IHDR", ihdr);
            using (var z = new MemoryStream())
            {
                using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
                WriteChunk(ms, "IDAT", z.ToArray());
            }
            WriteChunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Decodes a PNG (8 or 16 bits, grey/RGB/palette/alpha, interlaced or not) into the texture. Other formats are not decoded.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != s_Signature[i]) return false;

            int w = 0, h = 0, depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int start = p + 8;
                if (len < 0 || start + len > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        w = (int)ReadBE(data, start);
                        h = (int)ReadBE(data, start + 4);
                        depth = data[start + 8];
                        colorType = data[start + 9];
                        interlace = data[start + 12];
                        break;
                    case "PLTE":
                        palette = new byte[len];
                        Array.Copy(data, start, palette, 0, len);
                        break;
                    case "tRNS":
                        trns = new byte[len];
                        Array.Copy(data, start, trns, 0, len);
                        break;
                    case "IDAT":
                        idat.Write(data, start, len);
                        break;
                }
                p = start + len + 4;
                if (type == "IEND") break;
            }
            if (w <= 0 || h <= 0) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || (depth != 8 && depth != 16 && !(depth < 8 && (colorType == 0 || colorType == 3)))) return false;

            byte[] raw;
            try
            {
                idat.Position = 0;
                using var zs = new ZLibStream(idat, CompressionMode.Decompress);
                using var outMs = new MemoryStream();
                zs.CopyTo(outMs);
                raw = outMs.ToArray();
            }
            catch (InvalidDataException)
            {
                return false;
            }

            var pixels = new Color[w * h];
            int bitsPerPixel = channels * depth;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            int offset = 0;
            if (interlace == 0)
            {
                if (!DecodePass(raw, ref offset, w, h, bitsPerPixel, bpp, (x, y, row, bit) => pixels[(h - 1 - y) * w + x] = Sample(row, bit, colorType, depth, palette, trns)))
                    return false;
            }
            else
            {
                int[] sx = { 0, 4, 0, 2, 0, 1, 0 }, sy = { 0, 0, 4, 0, 2, 0, 1 }, dx = { 8, 8, 4, 4, 2, 2, 1 }, dy = { 8, 8, 8, 4, 4, 2, 2 };
                for (int pass = 0; pass < 7; pass++)
                {
                    int pw = (w - sx[pass] + dx[pass] - 1) / dx[pass], ph = (h - sy[pass] + dy[pass] - 1) / dy[pass];
                    if (pw <= 0 || ph <= 0) continue;
                    int ps = pass;
                    if (!DecodePass(raw, ref offset, pw, ph, bitsPerPixel, bpp, (x, y, row, bit) =>
                    {
                        int X = sx[ps] + x * dx[ps], Y = sy[ps] + y * dy[ps];
                        pixels[(h - 1 - Y) * w + X] = Sample(row, bit, colorType, depth, palette, trns);
                    })) return false;
                }
            }

            bool hasAlpha = colorType == 4 || colorType == 6 || trns != null;
            tex.SetAll(w, h, pixels, hasAlpha ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            tex.Apply(true, markNonReadable);
            return true;
        }

        private delegate void PixelSink(int x, int y, byte[] row, int bitOffset);

        private static bool DecodePass(byte[] raw, ref int offset, int w, int h, int bitsPerPixel, int bpp, PixelSink sink)
        {
            int stride = (w * bitsPerPixel + 7) / 8;
            var prev = new byte[stride];
            var cur = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                if (offset + 1 + stride > raw.Length) return false;
                int filter = raw[offset++];
                Array.Copy(raw, offset, cur, 0, stride);
                offset += stride;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int v = cur[i];
                    switch (filter)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) >> 1; break;
                        case 4:
                        {
                            int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c);
                            v += pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
                            break;
                        }
                    }
                    cur[i] = (byte)v;
                }
                for (int x = 0; x < w; x++) sink(x, y, cur, x * bitsPerPixel);
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }

        private static int ReadSample(byte[] row, int bit, int depth)
        {
            if (depth == 8) return row[bit >> 3];
            if (depth == 16) return row[bit >> 3];  // the high byte
            int b = row[bit >> 3];
            int shift = 8 - depth - (bit & 7);
            return (b >> shift) & ((1 << depth) - 1);
        }

        private static Color Sample(byte[] row, int bit, int colorType, int depth, byte[] palette, byte[] trns)
        {
            int step = depth;
            float max = depth >= 8 ? 255f : (1 << depth) - 1;
            switch (colorType)
            {
                case 0:
                {
                    int g = ReadSample(row, bit, depth);
                    float a = 1f;
                    if (trns != null && trns.Length >= 2 && ((trns[0] << 8) | trns[1]) == (depth == 16 ? (row[bit >> 3] << 8) | row[(bit >> 3) + 1] : g)) a = 0f;
                    float v = g / max;
                    return new Color(v, v, v, a);
                }
                case 2:
                    return new Color(ReadSample(row, bit, depth) / 255f, ReadSample(row, bit + step, depth) / 255f, ReadSample(row, bit + 2 * step, depth) / 255f, 1f);
                case 3:
                {
                    int i = ReadSample(row, bit, depth);
                    if (palette == null || i * 3 + 2 >= palette.Length) return Color.black;
                    byte a = trns != null && i < trns.Length ? trns[i] : (byte)255;
                    return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], a);
                }
                case 4:
                {
                    float v = ReadSample(row, bit, depth) / 255f;
                    return new Color(v, v, v, ReadSample(row, bit + step, depth) / 255f);
                }
                default:
                    return new Color(ReadSample(row, bit, depth) / 255f, ReadSample(row, bit + step, depth) / 255f,
                        ReadSample(row, bit + 2 * step, depth) / 255f, ReadSample(row, bit + 3 * step, depth) / 255f);
            }
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var header = new byte[8];
            WriteBE(header, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) header[4 + i] = (byte)type[i];
            s.Write(header, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc32.Update(0xFFFFFFFFu, header, 4, 4);
            crc = Crc32.Update(crc, data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        private static void WriteBE(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        private static uint ReadBE(byte[] b, int o) => ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
    }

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
