// Stand-in for the speech services' audio handling: reads RIFF/WAVE (PCM 8/16/24/32-bit, IEEE float) into mono
// 16-bit samples at a wanted rate, and writes 16-bit mono WAV.
using System;
using System.IO;
using System.Text;

namespace Services
{
    public static class Wav
    {
        public static short[] ReadMono(byte[] data, int targetRate)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, offset = 12;
            while (offset + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int body = offset + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(data, body);
                    channels = BitConverter.ToUInt16(data, body + 2);
                    rate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToUInt16(data, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(data, body + 24);
                }
                else if (id == "data")
                {
                    if (channels == 0) throw new InvalidDataException("data before fmt");
                    // Streamed files may carry a placeholder size; the data then runs to the end.
                    int length = size < 0 || body + size > data.Length ? data.Length - body : size;
                    return Resample(Mix(data, body, length, format, channels, bits), rate, targetRate);
                }
                offset = body + size + (size & 1);
                if (size < 0) break;
            }
            throw new InvalidDataException("no data chunk");
        }

        static float[] Mix(byte[] data, int start, int length, int format, int channels, int bits)
        {
            int bytes = bits / 8;
            if (bytes == 0 || (format != 1 && format != 3)) throw new InvalidDataException($"unsupported WAV format {format}/{bits}");
            int frames = length / (bytes * channels);
            var mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++)
                {
                    int at = start + (f * channels + c) * bytes;
                    sum += format == 3 && bits == 32 ? BitConverter.ToSingle(data, at)
                        : bits == 8 ? (data[at] - 128) / 128f
                        : bits == 16 ? BitConverter.ToInt16(data, at) / 32768f
                        : bits == 24 ? ((data[at] | data[at + 1] << 8 | (sbyte)data[at + 2] << 16)) / 8388608f
                        : BitConverter.ToInt32(data, at) / 2147483648f;
                }
                mono[f] = sum / channels;
            }
            return mono;
        }

        static short[] Resample(float[] input, int rate, int targetRate)
        {
            double ratio = (double)rate / targetRate;
            int length = (int)(input.Length / ratio);
            var output = new short[length];
            for (int i = 0; i < length; i++)
            {
                double at = i * ratio;
                int i0 = (int)at, i1 = Math.Min(i0 + 1, input.Length - 1);
                float v = (float)(input[i0] + (input[i1] - input[i0]) * (at - i0));
                output[i] = (short)Math.Round(Math.Clamp(v, -1f, 1f) * short.MaxValue);
            }
            return output;
        }

        public static byte[] Write(short[] pcm, int rate)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + pcm.Length * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcm.Length * 2);
            foreach (short s in pcm) w.Write(s);
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>A WAV written to a pipe carries placeholder sizes; set the RIFF and data sizes to what is there.</summary>
        public static byte[] FixSizes(byte[] wav)
        {
            int offset = 12;
            while (offset + 8 <= wav.Length)
            {
                string id = Encoding.ASCII.GetString(wav, offset, 4);
                if (id == "data")
                {
                    BitConverter.GetBytes(wav.Length - offset - 8).CopyTo(wav, offset + 4);
                    break;
                }
                offset += 8 + BitConverter.ToInt32(wav, offset + 4);
            }
            BitConverter.GetBytes(wav.Length - 8).CopyTo(wav, 4);
            return wav;
        }
    }
}
