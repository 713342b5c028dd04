/*
 * Keeps one refresh token on disk as a DPAPI-encrypted file under Unity's persistent data path.
 * Save encodes the token as UTF-8, encrypts it with the fixed entropy and writes the file. TryLoad
 * reads the file, decrypts it and decodes it, and Clear deletes it. Protect and Unprotect copy
 * managed arrays into unmanaged blobs for the crypt32 calls, copy the output back, and free every
 * buffer in finally blocks. Native failures surface as Win32Exception, which the public methods
 * catch and log instead of rethrowing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Navigraph
{
    /// <summary>
    /// Persists the Navigraph refresh token encrypted with Windows DPAPI
    /// (CryptProtectData / CryptUnprotectData). On decrypt, the caller is the same
    /// Windows user that encrypted; the file is useless if copied to another account
    /// or another machine.
    /// </summary>
    public static class NavigraphTokenStore
    {
        const string fileName = "navigraph_token.bin";

        // Entropy bound to this app -- just an app-level fingerprint; not a secret.
        static readonly byte[] entropy = Encoding.UTF8.GetBytes("TorriLio.Navigraph.v1");

        /// <summary>
        /// With this flag the crypt32 calls fail rather than show a prompt, so a save or load never
        /// waits on a dialog.
        /// </summary>
        const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        /// <summary>
        /// The sequential layout matches the native blob: a byte count followed by a pointer to the
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool CryptProtectData(
            ref DATA_BLOB pPlainText,
            string szDescription,
            ref DATA_BLOB pEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pCipherText);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool CryptUnprotectData(
            ref DATA_BLOB pCipherText,
            IntPtr pszDescription,
            ref DATA_BLOB pEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pPlainText);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        static string FilePath => Path.Combine(Application.persistentDataPath, fileName);

        public static bool TryLoad(out string refreshToken)
        {
            refreshToken = null;
            try
            {
                string path = FilePath;
                if (!File.Exists(path)) return false;
                byte[] cipher = File.ReadAllBytes(path);
                // An empty file counts as no token and never reaches the decrypt call.
                if (cipher == null || cipher.Length == 0) return false;
                // If the entropy differs or another user runs the call, decryption fails. The
                // Win32Exception lands in the catch below and the method returns false.
                byte[] plain = Unprotect(cipher, entropy);
                if (plain == null || plain.Length == 0) return false;
                refreshToken = Encoding.UTF8.GetString(plain);
                // A token that decodes to an empty string still leaves refreshToken set to that
                // empty string, but the method reports false.
                return !string.IsNullOrEmpty(refreshToken);
            }
            catch (Exception e)
            {
                EventLogger.Log($"[NavigraphTokenStore] Failed to load refresh token: {e.Message}", true);
                return false;
            }
        }

        public static void Save(string refreshToken)
        {
            // Saving null or empty deletes the stored file, so a later TryLoad returns false.
            if (string.IsNullOrEmpty(refreshToken))
            {
                Clear();
                return;
            }
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(refreshToken);
                byte[] cipher = Protect(plain, entropy);
                // WriteAllBytes overwrites any earlier token file.
                File.WriteAllBytes(FilePath, cipher);
            }
            catch (Exception e)
            {
                Debug.LogError($"[NavigraphTokenStore] Failed to save refresh token: {e.Message}");
            }
        }

        public static void Clear()
        {
            try
            {
                string path = FilePath;
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e)
            {
                EventLogger.Log($"[NavigraphTokenStore] Failed to delete refresh token file: {e.Message}", false);
            }
        }

        static byte[] Protect(byte[] plain, byte[] entropy)
        {
            // The blobs start zeroed, so the frees in the finally block do nothing for any blob
            // not yet allocated when an earlier step throws.
            DATA_BLOB plainBlob = new DATA_BLOB();
            DATA_BLOB entropyBlob = new DATA_BLOB();
            DATA_BLOB cipherBlob = new DATA_BLOB();
            try
            {
                plainBlob = AllocBlob(plain);
                entropyBlob = AllocBlob(entropy);
                // The fixed description is stored inside the ciphertext. Unprotect passes
                // IntPtr.Zero for it, so it is never read back.
                if (!CryptProtectData(ref plainBlob, "TorriLio.Navigraph", ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref cipherBlob))
                {
                    // SetLastError = true on the import lets GetLastWin32Error return this call's
                    // error code.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                byte[] result = new byte[cipherBlob.cbData];
                Marshal.Copy(cipherBlob.pbData, result, 0, cipherBlob.cbData);
                return result;
            }
            finally
            {
                FreeBlob(ref plainBlob);
                FreeBlob(ref entropyBlob);
                // DPAPI allocates the output buffer with LocalAlloc, not AllocHGlobal, so it is
                // released with LocalFree rather than FreeBlob.
                if (cipherBlob.pbData != IntPtr.Zero) LocalFree(cipherBlob.pbData);
            }
        }

        static byte[] Unprotect(byte[] cipher, byte[] entropy)
        {
            DATA_BLOB cipherBlob = new DATA_BLOB();
            DATA_BLOB entropyBlob = new DATA_BLOB();
            DATA_BLOB plainBlob = new DATA_BLOB();
            try
            {
                cipherBlob = AllocBlob(cipher);
                entropyBlob = AllocBlob(entropy);
                // The entropy blob must hold the same bytes used in Protect, or decryption fails.
                if (!CryptUnprotectData(ref cipherBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref plainBlob))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                byte[] result = new byte[plainBlob.cbData];
                Marshal.Copy(plainBlob.pbData, result, 0, plainBlob.cbData);
                return result;
            }
            finally
            {
                FreeBlob(ref cipherBlob);
                FreeBlob(ref entropyBlob);
                if (plainBlob.pbData != IntPtr.Zero) LocalFree(plainBlob.pbData);
            }
        }

        static DATA_BLOB AllocBlob(byte[] data)
        {
            DATA_BLOB blob = new DATA_BLOB();
            // Null or empty input yields a zero-length blob with a null pointer, which FreeBlob
            // then skips.
            if (data == null || data.Length == 0)
            {
                blob.cbData = 0;
                blob.pbData = IntPtr.Zero;
                return blob;
            }
            blob.cbData = data.Length;
            blob.pbData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, blob.pbData, data.Length);
            return blob;
        }

        static void FreeBlob(ref DATA_BLOB blob)
        {
            if (blob.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(blob.pbData);
                // Zeroing the pointer makes a second call on the same blob harmless.
                blob.pbData = IntPtr.Zero;
            }
            blob.cbData = 0;
        }
    }
}
