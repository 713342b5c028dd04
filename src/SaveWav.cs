using System;
using System.IO;
using UnityEngine;

public static class SaveWav
{
    private const int HEADER_SIZE = 44;

    /// <summary>
    /// Writes the clip as 16-bit PCM WAV under Application.persistentDataPath and returns the
    /// file's bytes. A positive sampleRate resamples the clip first (e.g. 44.1 kHz mic audio to the
    /// 16 kHz upload rate); otherwise the clip's own rate is kept.
    /// </summary>
    public static byte[] Save(string filename, AudioClip clip, int sampleRate = 0)
    {
        if (!filename.ToLower().EndsWith(".wav"))
        {
            filename += ".wav";
        }

        byte[] wav = ToWavBytes(clip, sampleRate);

        string filepath = Path.Combine(Application.persistentDataPath, filename);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filepath));
            File.WriteAllBytes(filepath, wav);
        }
        catch (Exception ex)
        {
            // The bytes are still returned for upload when the copy on disk cannot be written.
            Debug.LogWarning("[SaveWav] Could not write " + filepath + ": " + ex.Message);
        }

        return wav;
    }

    /// <summary>
    /// Returns a new clip holding the part of the first lastPos sample frames (the whole clip when
    /// lastPos is negative) between the first and the last frame louder than min. Returns null
    /// when no frame is louder than min.
    /// </summary>
    public static AudioClip TrimSilence(AudioClip clip, float min, int lastPos = -1)
    {
        if (clip == null || clip.samples == 0)
            return null;

        int channels = clip.channels;
        int frames = lastPos >= 0 ? Math.Min(lastPos, clip.samples) : clip.samples;
        if (frames <= 0)
            return null;

        var samples = new float[clip.samples * channels];
        clip.GetData(samples, 0);

        int first = -1;
        int last = -1;
        for (int frame = 0; frame < frames; frame++)
        {
            for (int c = 0; c < channels; c++)
            {
                if (Mathf.Abs(samples[frame * channels + c]) > min)
                {
                    if (first < 0) first = frame;
                    last = frame;
                    break;
                }
            }
        }

        if (first < 0)
            return null;

        int length = last - first + 1;
        var trimmed = new float[length * channels];
        Array.Copy(samples, first * channels, trimmed, 0, trimmed.Length);

        AudioClip result = AudioClip.Create(clip.name, length, channels, clip.frequency, false);
        result.SetData(trimmed, 0);
        return result;
    }

    private static byte[] ToWavBytes(AudioClip clip, int sampleRate)
    {
        int channels = clip.channels;
        int frequency = clip.frequency;
        var samples = new float[clip.samples * channels];
        clip.GetData(samples, 0);

        if (sampleRate > 0 && sampleRate != frequency)
        {
            samples = Resample(samples, channels, frequency, sampleRate);
            frequency = sampleRate;
        }

        int dataSize = samples.Length * 2;
        var bytes = new byte[HEADER_SIZE + dataSize];

        using (var stream = new MemoryStream(bytes))
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            writer.Write(HEADER_SIZE - 8 + dataSize);
            writer.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
            writer.Write(new[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            writer.Write(16);                              // fmt chunk size
            writer.Write((short)1);                        // PCM
            writer.Write((short)channels);
            writer.Write(frequency);
            writer.Write(frequency * channels * 2);        // byte rate
            writer.Write((short)(channels * 2));           // block align
            writer.Write((short)16);                       // bits per sample
            writer.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            writer.Write(dataSize);

            foreach (float sample in samples)
            {
                writer.Write((short)(Mathf.Clamp(sample, -1f, 1f) * short.MaxValue));
            }
        }

        return bytes;
    }

    /// <summary>
    /// Going down in rate, each output frame is the mean of the input frames it covers (a box
    /// filter against aliasing); going up, it is interpolated linearly between neighbours.
    /// </summary>
    private static float[] Resample(float[] samples, int channels, int fromRate, int toRate)
    {
        int inFrames = samples.Length / channels;
        int outFrames = (int)((long)inFrames * toRate / fromRate);
        var output = new float[outFrames * channels];
        double step = (double)fromRate / toRate;

        for (int frame = 0; frame < outFrames; frame++)
        {
            double position = frame * step;
            int index = (int)position;

            for (int c = 0; c < channels; c++)
            {
                if (step > 1.0)
                {
                    int end = Math.Min((int)((frame + 1) * step), inFrames);
                    float sum = 0f;
                    for (int i = index; i < end; i++)
                        sum += samples[i * channels + c];
                    output[frame * channels + c] = end > index ? sum / (end - index) : samples[index * channels + c];
                }
                else
                {
                    float t = (float)(position - index);
                    int next = Math.Min(index + 1, inFrames - 1);
                    float a = samples[index * channels + c];
                    float b = samples[next * channels + c];
                    output[frame * channels + c] = a + (b - a) * t;
                }
            }
        }

        return output;
    }
}
