/*
 * Rejects near-silent clips and brings quiet speech up to a target loudness, working on a clip's
 * interleaved samples, which are read into a float array and written back after processing. RMS
 * loudness drives both the silence check and the gain. Peaks pushed past 0.9 are softly limited
 * with a cheap tanh curve, while ApplyGain instead scales by a fixed factor and hard-clamps.
 */
using UnityEngine;

public static class AudioUtilities
{
    private const float MIN_SPEECH_RMS = 0.01f;
    private const float TARGET_RMS = 0.15f;
    private const float MAX_NORMALIZATION_GAIN = 4.0f;

    /// <summary>
    /// The buffer covers every channel because GetData fills interleaved samples; a false result
    /// means nothing was written back.
    /// </summary>
    public static bool ProcessAudio(AudioClip clip)
    {
        if (clip == null || clip.samples == 0) return false;

        float[] samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);

        float rms = CalculateRMS(samples);

        if (rms < MIN_SPEECH_RMS)
        {
            // This lets the system know "Actually, you didn't hear anything."
            return false;
        }

        NormalizeAudio(samples, rms);

        clip.SetData(samples, 0);

        return true;
    }

    /// <summary>
    /// A negative currentRms is the marker for computing it here. Gain is TARGET_RMS over the RMS,
    /// held between 1 and 4, so audio is never made quieter: RMS 0.05 gives 3, RMS 0.02 would give
    /// 7.5 but is capped at 4, and RMS 0.3 stays at 1.
    /// </summary>
    public static void NormalizeAudio(float[] samples, float currentRms = -1f)
    {
        if (samples == null || samples.Length == 0) return;

        if (currentRms < 0f)
        {
            currentRms = CalculateRMS(samples);
        }

        // Below this level the samples are left untouched.
        if (currentRms < 0.001f) return;

        float gain = TARGET_RMS / currentRms;

        if (gain > MAX_NORMALIZATION_GAIN) gain = MAX_NORMALIZATION_GAIN;
        if (gain < 1.0f) gain = 1.0f;

        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] *= gain;

            // Only peaks beyond plus or minus 0.9 are soft-clipped; the curve joins smoothly at 0.9,
            // stays inside plus or minus 1 and has no hard edge.
            if (samples[i] > 0.9f || samples[i] < -0.9f)
            {
                float sign = samples[i] > 0f ? 1f : -1f;
                float excess = Mathf.Abs(samples[i]) - 0.9f;
                samples[i] = sign * (0.9f + 0.1f * Tanh(excess / 0.1f));
            }
        }
    }

    public static float CalculateRMS(float[] samples)
    {
        if (samples == null || samples.Length == 0) return 0;

        float sum = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            sum += samples[i] * samples[i];
        }
        return Mathf.Sqrt(sum / samples.Length);
    }

    /// <summary>
    /// Unlike NormalizeAudio, anything past plus or minus 1 is cut flat.
    /// </summary>
    public static void ApplyGain(float[] samples, float gainBoost = 2.0f)
    {
        if (samples == null) return;

        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] *= gainBoost;

            if (samples[i] > 1.0f)
                samples[i] = 1.0f;
            else if (samples[i] < -1.0f)
                samples[i] = -1.0f;
        }
    }

    public static void ApplyGain(AudioClip clip, float gainBoost = 2.0f)
    {
        if (clip == null) return;

        float[] samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);

        ApplyGain(samples, gainBoost);

        clip.SetData(samples, 0);
    }

    // Hyperbolic tangent approximation used for soft clipping
    private static float Tanh(float x)
    {
        // The rational form x(27 + x²) / (27 + 9x²) equals exactly 1 at x = 3, so clamping to plus
        // or minus 1 beyond that keeps the curve continuous.
        if (x > 3.0f) return 1.0f;
        if (x < -3.0f) return -1.0f;
        float x2 = x * x;
        return x * (27 + x2) / (27 + 9 * x2);
    }
}
