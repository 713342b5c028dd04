// Stand-in for the engine's audio importer: decodes RIFF/WAVE data (PCM 8/16/24/32-bit, IEEE float) into samples.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    internal static class WavCodec
    {
        public static bool IsWav(byte[] data)
            => data != null && data.Length >= 12
               && data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F'
               && data[8] == 'W' && data[9] == 'A' && data[10] == 'V' && data[11] == 'E';

        // Returns interleaved samples in -1..1; throws InvalidDataException on data it cannot read.
        public static float[] Decode(byte[] data, out int channels, out int frequency)
        {
            if (!IsWav(data)) throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, bits = 0, blockAlign = 0;
            channels = 0; frequency = 0;
            int pos = 12;
            int dataStart = -1, dataLength = 0;
            while (pos + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, pos, 4);
                int size = BitConverter.ToInt32(data, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > data.Length) size = data.Length - body; // truncated or streamed file
                if (id == "fmt ")
                {
                    if (size < 16) throw new InvalidDataException("fmt chunk too short");
                    format = BitConverter.ToUInt16(data, body);
                    channels = BitConverter.ToUInt16(data, body + 2);
                    frequency = BitConverter.ToInt32(data, body + 4);
                    blockAlign = BitConverter.ToUInt16(data, body + 12);
                    bits = BitConverter.ToUInt16(data, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(data, body + 24); // WAVE_FORMAT_EXTENSIBLE sub-format
                }
                else if (id == "data")
                {
                    dataStart = body;
                    dataLength = size;
                    if (format != 0) break;
                }
                pos = body + size + (size & 1);
            }
            if (channels <= 0 || frequency <= 0) throw new InvalidDataException("missing fmt chunk");
            if (dataStart < 0) throw new InvalidDataException("missing data chunk");
            int bytesPerSample = bits / 8;
            if (bytesPerSample <= 0) throw new InvalidDataException("bad sample size");
            if (blockAlign < bytesPerSample * channels) blockAlign = bytesPerSample * channels;
            int frames = dataLength / blockAlign;
            var samples = new float[(long)frames * channels];
            for (int f = 0; f < frames; f++)
            {
                int frameStart = dataStart + f * blockAlign;
                for (int c = 0; c < channels; c++)
                {
                    int p = frameStart + c * bytesPerSample;
                    samples[(long)f * channels + c] = ReadSample(data, p, format, bits);
                }
            }
            return samples;
        }

        static float ReadSample(byte[] d, int p, int format, int bits)
        {
            if (format == 3)
            {
                if (bits == 32) return BitConverter.ToSingle(d, p);
                if (bits == 64) return (float)BitConverter.ToDouble(d, p);
                throw new InvalidDataException("unsupported float sample size " + bits);
            }
            if (format != 1) throw new InvalidDataException("unsupported WAV format " + format);
            switch (bits)
            {
                case 8: return (d[p] - 128) / 128f;
                case 16: return BitConverter.ToInt16(d, p) / 32768f;
                case 24: return ((d[p] | (d[p + 1] << 8) | (d[p + 2] << 16)) << 8 >> 8) / 8388608f;
                case 32: return BitConverter.ToInt32(d, p) / 2147483648f;
                default: throw new InvalidDataException("unsupported PCM sample size " + bits);
            }
        }
    }
}
