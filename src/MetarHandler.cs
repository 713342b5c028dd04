/*
 * Exposes functions of the native metar_manager.dll as static C# calls, for storing and reading
 * back a token and a temperature value.
 */
using System.Runtime.InteropServices;

public static class MetarHandler
{
    [DllImport("metar_manager.dll")]
    private static extern System.IntPtr free_metar_key(System.IntPtr key);

    [DllImport("metar_manager.dll")]
    static extern void update_token(string jwt);

    [DllImport("metar_manager.dll")]
    static extern System.IntPtr get_token();

    [DllImport("metar_manager.dll")]
    static extern void store_temperature(long temperature);

    [DllImport("metar_manager.dll")]
    static extern long get_temperature();


    public static long GetTemperature()
    {
        return get_temperature();
    }

    public static void StoreTemperature(long temperature)
    {
        store_temperature(temperature);
    }

    public static void UpdateToken(string token)
    {
        update_token(token);
    }

    public static string GetToken()
    {
        // The string is copied to a managed string before free_metar_key releases the native
        // buffer, so ptr must not be read afterwards.
        var ptr = get_token();
        string result = Marshal.PtrToStringUTF8(ptr);
        free_metar_key(ptr);
        return result;
    }
}
