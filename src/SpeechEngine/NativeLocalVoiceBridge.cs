/*
 * Wraps a native text-to-speech library in static calls that share two pieces of state: a
 * phonemizer-ready flag and a cached model handle. InitializePhonemizer must succeed before
 * SynthesizeText or GetIPA do any work. SynthesizeText loads the model on demand, and Shutdown
 * clears both so setup can run again. Failures in the init, load and synthesis calls are logged
 * and returned as false or an error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace SpeechEngine
{
    public static class NativeLocalVoiceBridge
    {
        /// <summary>
        /// Library name that DllImport resolves for every native entry point below.
        /// </summary>
        const string DllName = "LocalVoice";

        /// <summary>
        /// Resource identifiers handed to the native loaders to pick the embedded dictionary, model
        /// and config.
        /// </summary>
        public const int PHONEME_DICT = 1003;
        public const int VOICE_MODEL  = 1007;
        public const int VOICE_CONFIG = 1008;

        public const int SAMPLE_RATE = 22050;

        public const float DEFAULT_NOISE_SCALE = 0.6f;
        public const float DEFAULT_NOISE_W     = 0.7f;

        /// <summary>
        /// Non-zero once LoadModel succeeds; every synthesis reuses this handle until Shutdown
        /// resets it.
        /// </summary>
        static IntPtr _modelHandle = IntPtr.Zero;
        static bool _phonemizerInitialized = false;

        //Imports

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LocalVoice_InitPhonemizerFromResource(int dictResId, int configResId);

        /// <summary>
        /// Text and path are marshalled as ANSI strings; SynthesizeText passes the returned code
        /// through unchanged.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LocalVoice_TextToFile(IntPtr handle, string text, int sid, float noise, float length, float noiseW, string wavPath);

        /// <summary>
        /// Fills outIpa with encoded bytes and returns their count; GetIPA treats a negative count
        /// as failure.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LocalVoice_TextToIPA(string text, [Out] byte[] outIpa, int maxLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr LocalVoice_LoadEmbeddedModel(int resId, int sampleRate);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void LocalVoice_Shutdown();
        
        /// <summary>
        /// Turns forward slashes into backslashes, so a/b.wav becomes a\b.wav; null or empty input
        /// is returned as is.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            return path.Replace('/', '\\');
        }



        /// <summary>
        /// Sets the flag only when the native call returns 0; on any other code or an exception,
        /// the flag keeps its previous value.
        /// </summary>
        public static bool InitializePhonemizer()
        {
            try
            {
                int result = LocalVoice_InitPhonemizerFromResource(PHONEME_DICT, VOICE_CONFIG);
                if (result != 0)
                {
                    Debug.LogError($"[NativeLocalVoiceBridge] Failed to init phonemizer from resources: {result}");
                    return false;
                }
                _phonemizerInitialized = true;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[NativeLocalVoiceBridge] Exception initializing phonemizer: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }

        //Load and cache model
        public static bool LoadModel()
        {
            // The cached handle makes repeat calls cheap, so SelectVoice and every synthesis can
            // call this without reloading.
            if (_modelHandle != IntPtr.Zero)
                return true;

            try
            {
                IntPtr handle = LocalVoice_LoadEmbeddedModel(VOICE_MODEL, SAMPLE_RATE);
                if (handle == IntPtr.Zero)
                {
                    Debug.LogError("[NativeLocalVoiceBridge] Failed to load voice model");
                    return false;
                }

                _modelHandle = handle;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[NativeLocalVoiceBridge] Exception loading voice model: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Returns -1 if the phonemizer is not initialized, -2 if the model can't be loaded, -100
        /// if the native call throws, and otherwise the native result.
        /// </summary>
        public static int SynthesizeText(
            string text,
            int speakerId,
            float lengthScale,
            string wavPath,
            float noise = DEFAULT_NOISE_SCALE,
            float noiseW = DEFAULT_NOISE_W)
        {
            wavPath = NormalizePath(wavPath);
            if (!_phonemizerInitialized) return -1;
            if (!LoadModel()) return -2;
            try
            {
                int result = LocalVoice_TextToFile(_modelHandle, text, speakerId, noise, lengthScale, noiseW, wavPath);
                return result;

            }
            catch (Exception ex)
            {
                Debug.LogError($"[NativeLocalVoiceBridge] Exception in SynthesizeText: {ex.Message}\n{ex.StackTrace}");
                return -100;
            }
        }

        public static string GetIPA(string text)
        {
            if (!_phonemizerInitialized) return null;
            // The buffer has a fixed size of 2048 bytes, and decoding stops at 2047 bytes, so a
            // reported length of 3000 yields only the first 2047 bytes.
            byte[] outIpa = new byte[2048];
            int ipaLen = LocalVoice_TextToIPA(text, outIpa, outIpa.Length);
            if (ipaLen < 0)
                return null;
            return Encoding.UTF8.GetString(outIpa, 0, Math.Min(ipaLen, outIpa.Length - 1));
        }

        /// <summary>
        /// Errors from the native shutdown are ignored, so the cached handle and flag are reset
        /// even if it fails.
        /// </summary>
        public static void Shutdown()
        {
            try { LocalVoice_Shutdown(); }
            catch (Exception) { }
            _modelHandle = IntPtr.Zero;
            _phonemizerInitialized = false;
        }

        public static bool IsInitialized => _phonemizerInitialized;
        public static bool IsModelLoaded => _modelHandle != IntPtr.Zero;
    }
}
