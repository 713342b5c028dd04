// Stand-in for UnityEngine.AudioSettings: the output clock and rate of a mixer that has no device here.
using System.Diagnostics;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public sealed class AudioSettings
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        // Seconds of audio the output has processed: it runs with the wall clock from start-up.
        public static double dspTime => s_Clock.Elapsed.TotalSeconds;
        public static int outputSampleRate => 48000;
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
    }
}
