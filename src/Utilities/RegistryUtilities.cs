using Microsoft.Win32;
using System;

namespace Utilities
{
    /// <summary>
    /// Util methods for reading from the registry.
    /// </summary>
    public static class RegistryUtilities
    {
        /// <summary>
        /// Read from a Registry key. Returns null on fail.
        /// </summary>
        /// <param name="subKey">Name of the subkey.</param>
        /// <param name="valueName">Value name to read from.</param>
        /// <returns>The Registry value as a string.</returns>
        public static string ReadRegKey(string subKey, string valueName)
        {
            try
            {
                // The using block disposes the key on every return path below, including the null
                // returns.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(valueName);
                        // A value that is absent reads as null here, so it is logged and returned
                        // as null rather than as an empty string.
                        if (value != null)
                        {
                            return value.ToString();
                        }
                        else
                        {
                            EventLogger.Log($"[Utility] Value '{valueName}' not found in registry key '{Registry.CurrentUser.Name}\\{subKey}'.", true);
                            return null;
                        }
                    }
                    else
                    {
                        EventLogger.Log($"[Utility] Subkey '{Registry.CurrentUser.Name}\\{subKey}' not found.", true);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening or reading, such as a security or IO error, is logged
                // and turned into null, so callers only ever need a null check.
                EventLogger.Log($"[Utility] Error reading registry key: {ex.Message}", true);
                return null;
            }
        }
    }
}
