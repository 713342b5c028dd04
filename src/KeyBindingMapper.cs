/*
 * Keeps key bindings and the local server's port in a JSON config file and tells the server
 * process when the bindings change. A binding request arrives as a slash-separated control path;
 * its last segment, lowercased, is looked up in a fixed table of key names to get a Windows
 * virtual-key code. That code is written into one slot of the config's key_bindings array, and the
 * file is rewritten before the server is asked to reload it. Every operation re-reads the file
 * through ReadConfigFromFile, so nothing is cached between calls, and a missing or empty file
 * falls back to a built-in default.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Stateless: every method reads the current file, edits the deserialized copy and writes it back,
/// so two callers editing at once can overwrite each other's change.
/// </summary>
public static class KeyBindingMapper
{

    /// <summary>
    /// Shape of the JSON config file; the snake_case property names are the JSON keys Newtonsoft
    /// maps them to.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Port of the local server; ServerCommunicator reads it to build its websocket address.
        /// </summary>
        public int sim_port { get; set; }
        /// <summary>
        /// One virtual-key code per binding slot, indexed by the caller's slot number; 0 marks an
        /// empty slot, which is what ClearBindingAndAlertMonitor writes.
        /// </summary>
        public int[] key_bindings { get; set; }
    }

    /// <summary>
    /// One table entry: the virtual-key constant name and its numeric code; only DecimalCode is
    /// written to the config.
    /// </summary>
    public class VkKey
    {
        public string VkCode { get; set; }
        public int DecimalCode { get; set; }
    }

    /// <summary>
    /// Used when the file is missing, empty or holds the literal null: five slots, all empty except
    /// slot 1, which holds 32, the code the table gives "space".
    /// </summary>
    private const string default_config = "{\"sim_port\":49152,\"key_bindings\" : [0, 32, 0, 0, 0]}";

    /// <summary>
    /// index must lie inside key_bindings, otherwise the array store throws before anything is
    /// written; an unsupported key reports through onDisplayError and leaves the file untouched.
    /// </summary>
    public static void SaveBindingsAndAlertMonitor(string bindingPath, int index, ErrorEvent onDisplayError)
    {
        // Logged before the checks below, so empty or slashless paths still show up in the log.
        EventLogger.Log("[Bindings] Saving: "+bindingPath, true);
        if (string.IsNullOrEmpty(bindingPath)) { return; }
        // A path without any slash is ignored silently, with no error shown to the user.
        if (!bindingPath.Contains("/")) { return;}

        Dictionary<string, VkKey> map = CreateKeyBindingMap();
        // Only the last segment names the key: "<Keyboard>/F5" gives "f5", which the table maps to
        // 116, and that value is stored in the slot.
        string[] splits = bindingPath.Split('/');
        string key = splits[^1].ToLower();
        if (!map.ContainsKey(key))
        {
            onDisplayError.Invoke($"The key {key} is not supported. Please select another.",false,false);
            return;
        }

        int dec_value = map[key].DecimalCode;
        // Re-read here rather than earlier so the write below keeps any change made to the file
        // since the last read.
        Configuration config = ReadConfigFromFile();
        config.key_bindings[index] = dec_value;
        WriteConfigAlertServer(config);
    }
    /// <summary>
    /// Writes 0, the empty-slot value, into the slot; an out-of-range index throws like in
    /// SaveBindingsAndAlertMonitor.
    /// </summary>
    public static void ClearBindingAndAlertMonitor(int index)
    {
       Configuration config = ReadConfigFromFile();
        config.key_bindings[index] = 0;
        WriteConfigAlertServer(config);
    }

    /// <summary>
    /// Never returns defaults merged into a partial file: whatever JSON is on disk is deserialized
    /// as is, and malformed JSON makes JsonConvert throw.
    /// </summary>
    public static Configuration ReadConfigFromFile()
    {
        string config_string = null;

        if (File.Exists(Constants.serverConfigFilePath))
        {
            config_string = File.ReadAllText(Constants.serverConfigFilePath);
        }
        // The literal "null" is caught because deserializing it would return a null Configuration
        // rather than the default.
        if (string.IsNullOrEmpty(config_string) || config_string == "null")
        { 
            config_string = default_config;
        }
        return  JsonConvert.DeserializeObject<Configuration>(config_string);

    }
    /// <summary>
    /// Writes only when the port differs, and unlike WriteConfigAlertServer it does not notify the
    /// server; on a first run with no file this also creates the file from the defaults plus the
    /// new port.
    /// </summary>
    public static void UpdatePortInConfigFile(int port)
    {
        Configuration current_config = ReadConfigFromFile();
        if (current_config.sim_port != port)
        {
            EventLogger.Log($"[KeyBind] Updating the config file with the new port setting {port}", false);
            current_config.sim_port = port;
            string json = JsonConvert.SerializeObject(current_config);
            File.WriteAllText(Constants.serverConfigFilePath, json);

        }
    }
    /// <summary>
    /// The file is written before the reload request so the server reads the new bindings; if the
    /// socket is not connected, SendKeyBindReload skips the request and the file change waits for
    /// the next read.
    /// </summary>
    public static void WriteConfigAlertServer(Configuration configuration){
        string json = JsonConvert.SerializeObject(configuration);
        File.WriteAllText(Constants.serverConfigFilePath, json);
        Singleton<ServerCommunicator>.main.SendKeyBindReload();
    }

    /// <summary>
    /// Built fresh on every call. Keys are lowercase control names that must match the lowercased
    /// path segment, and Dictionary.Add throws on a repeated key, so each name may appear only
    /// once.
    /// </summary>
    private static Dictionary<string, VkKey> CreateKeyBindingMap(){
        Dictionary<string, VkKey> keyBindingMap = new Dictionary<string, VkKey>();
       
        keyBindingMap.Add("backspace", new VkKey { VkCode = "VK_BACK", DecimalCode = 8 });
        keyBindingMap.Add("tab", new VkKey { VkCode = "VK_TAB", DecimalCode = 9 });
        keyBindingMap.Add("enter", new VkKey { VkCode = "VK_RETURN", DecimalCode = 13 });
        // Both alt keys map to code 18, so a saved binding does not tell left from right alt,
        // unlike shift and ctrl, which get separate codes.
        keyBindingMap.Add("leftalt", new VkKey { VkCode = "VK_MENU", DecimalCode = 18 });
        keyBindingMap.Add("rightalt", new VkKey { VkCode = "VK_MENU", DecimalCode = 18 });
        keyBindingMap.Add("pause", new VkKey { VkCode = "VK_PAUSE", DecimalCode = 19 });
        keyBindingMap.Add("capslock", new VkKey { VkCode = "VK_CAPITAL", DecimalCode = 20 });
        keyBindingMap.Add("escape", new VkKey { VkCode = "VK_ESCAPE", DecimalCode = 27 });
        keyBindingMap.Add("space", new VkKey { VkCode = "VK_SPACE", DecimalCode = 32 });

        keyBindingMap.Add("pageup", new VkKey { VkCode = "VK_PRIOR", DecimalCode = 33 });
        keyBindingMap.Add("pagedown", new VkKey { VkCode = "VK_NEXT", DecimalCode = 34 });
        keyBindingMap.Add("end", new VkKey { VkCode = "VK_END", DecimalCode = 35 });
        keyBindingMap.Add("home", new VkKey { VkCode = "VK_HOME", DecimalCode = 36 });
        keyBindingMap.Add("leftarrow", new VkKey { VkCode = "VK_LEFT", DecimalCode = 37 });
        keyBindingMap.Add("uparrow", new VkKey { VkCode = "VK_UP", DecimalCode = 38 });
        keyBindingMap.Add("rightarrow", new VkKey { VkCode = "VK_RIGHT", DecimalCode = 39 });
        keyBindingMap.Add("downarrow", new VkKey { VkCode = "VK_DOWN", DecimalCode = 40 });
        keyBindingMap.Add("printscreen", new VkKey { VkCode = "VK_SNAPSHOT", DecimalCode = 44 });
        keyBindingMap.Add("insert", new VkKey { VkCode = "VK_INSERT", DecimalCode = 45 });
        keyBindingMap.Add("delete", new VkKey { VkCode = "VK_DELETE", DecimalCode = 46 });
        keyBindingMap.Add("help", new VkKey { VkCode = "VK_HELP", DecimalCode = 47 });
        keyBindingMap.Add("leftmeta", new VkKey { VkCode = "VK_LWIN", DecimalCode = 91 });
        keyBindingMap.Add("rightmeta", new VkKey { VkCode = "VK_RWIN", DecimalCode = 92 });
        keyBindingMap.Add("numpad0", new VkKey { VkCode = "VK_NUMPAD0", DecimalCode = 96 });
        keyBindingMap.Add("numpad1", new VkKey { VkCode = "VK_NUMPAD1", DecimalCode = 97 });
        keyBindingMap.Add("numpad2", new VkKey { VkCode = "VK_NUMPAD2", DecimalCode = 98 });
        keyBindingMap.Add("numpad3", new VkKey { VkCode = "VK_NUMPAD3", DecimalCode = 99 });
        keyBindingMap.Add("numpad4", new VkKey { VkCode = "VK_NUMPAD4", DecimalCode = 100 });
        keyBindingMap.Add("numpad5", new VkKey { VkCode = "VK_NUMPAD5", DecimalCode = 101 });
        keyBindingMap.Add("numpad6", new VkKey { VkCode = "VK_NUMPAD6", DecimalCode = 102 });
        keyBindingMap.Add("numpad7", new VkKey { VkCode = "VK_NUMPAD7", DecimalCode = 103 });
        keyBindingMap.Add("numpad8", new VkKey { VkCode = "VK_NUMPAD8", DecimalCode = 104 });
        keyBindingMap.Add("numpad9", new VkKey { VkCode = "VK_NUMPAD9", DecimalCode = 105 });
        // Top-row digits use the character codes of '0' to '9', 48 to 57, separate from the numpad
        // entries above.
        keyBindingMap.Add("0", new VkKey { VkCode = "VK_0", DecimalCode = 48 });
        keyBindingMap.Add("1", new VkKey { VkCode = "VK_1", DecimalCode = 49 });
        keyBindingMap.Add("2", new VkKey { VkCode = "VK_2", DecimalCode = 50 });
        keyBindingMap.Add("3", new VkKey { VkCode = "VK_3", DecimalCode = 51 });
        keyBindingMap.Add("4", new VkKey { VkCode = "VK_4", DecimalCode = 52 });
        keyBindingMap.Add("5", new VkKey { VkCode = "VK_5", DecimalCode = 53 });
        keyBindingMap.Add("6", new VkKey { VkCode = "VK_6", DecimalCode = 54 });
        keyBindingMap.Add("7", new VkKey { VkCode = "VK_7", DecimalCode = 55 });
        keyBindingMap.Add("8", new VkKey { VkCode = "VK_8", DecimalCode = 56 });
        keyBindingMap.Add("9", new VkKey { VkCode = "VK_9", DecimalCode = 57 });
        keyBindingMap.Add("numpadmultiply", new VkKey { VkCode = "VK_MULTIPLY", DecimalCode = 106 });
        keyBindingMap.Add("numpadplus", new VkKey { VkCode = "VK_ADD", DecimalCode = 107 });
        keyBindingMap.Add("numpadminus", new VkKey { VkCode = "VK_SUBTRACT", DecimalCode = 109 });
        keyBindingMap.Add("numpadperiod", new VkKey { VkCode = "VK_DECIMAL", DecimalCode = 110 });
        keyBindingMap.Add("numpaddivide", new VkKey { VkCode = "VK_DIVIDE", DecimalCode = 111 });
        keyBindingMap.Add("f1", new VkKey { VkCode = "VK_F1", DecimalCode = 112 });
        keyBindingMap.Add("f2", new VkKey { VkCode = "VK_F2", DecimalCode = 113 });
        keyBindingMap.Add("f3", new VkKey { VkCode = "VK_F3", DecimalCode = 114 });
        keyBindingMap.Add("f4", new VkKey { VkCode = "VK_F4", DecimalCode = 115 });
        keyBindingMap.Add("f5", new VkKey { VkCode = "VK_F5", DecimalCode = 116 });
        keyBindingMap.Add("f6", new VkKey { VkCode = "VK_F6", DecimalCode = 117 });
        keyBindingMap.Add("f7", new VkKey { VkCode = "VK_F7", DecimalCode = 118 });
        keyBindingMap.Add("f8", new VkKey { VkCode = "VK_F8", DecimalCode = 119 });
        keyBindingMap.Add("f9", new VkKey { VkCode = "VK_F9", DecimalCode = 120 });
        keyBindingMap.Add("f10", new VkKey { VkCode = "VK_F10", DecimalCode = 121 });
        keyBindingMap.Add("f11", new VkKey { VkCode = "VK_F11", DecimalCode = 122 });
        keyBindingMap.Add("f12", new VkKey { VkCode = "VK_F12", DecimalCode = 123 });
        keyBindingMap.Add("numlock", new VkKey { VkCode = "VK_NUMLOCK", DecimalCode = 144 });
        keyBindingMap.Add("scrolllock", new VkKey { VkCode = "VK_SCROLL", DecimalCode = 145 });
        keyBindingMap.Add("leftshift", new VkKey { VkCode = "VK_LSHIFT", DecimalCode = 160 });
        keyBindingMap.Add("rightshift", new VkKey { VkCode = "VK_RSHIFT", DecimalCode = 161 });
        keyBindingMap.Add("leftctrl", new VkKey { VkCode = "VK_LCONTROL", DecimalCode = 162 });
        keyBindingMap.Add("rightctrl", new VkKey { VkCode = "VK_RCONTROL", DecimalCode = 163 });
        // Punctuation keys map to the OEM codes, which depend on keyboard layout; the names here
        // are the control names, not the printed characters.
        keyBindingMap.Add("semicolon", new VkKey { VkCode = "VK_OEM_1", DecimalCode = 186 });
        keyBindingMap.Add("equals", new VkKey { VkCode = "VK_OEM_PLUS", DecimalCode = 187 });
        keyBindingMap.Add("comma", new VkKey { VkCode = "VK_OEM_COMMA", DecimalCode = 188 });
        keyBindingMap.Add("minus", new VkKey { VkCode = "VK_OEM_MINUS", DecimalCode = 189 });
        keyBindingMap.Add("period", new VkKey { VkCode = "VK_OEM_PERIOD", DecimalCode = 190 });
        keyBindingMap.Add("slash", new VkKey { VkCode = "VK_OEM_2", DecimalCode = 191 });
        keyBindingMap.Add("backquote", new VkKey { VkCode = "VK_OEM_3", DecimalCode = 192 });
        keyBindingMap.Add("leftbracket", new VkKey { VkCode = "VK_OEM_4", DecimalCode = 219 });
        keyBindingMap.Add("backslash", new VkKey { VkCode = "VK_OEM_5", DecimalCode = 220 });
        keyBindingMap.Add("rightbracket", new VkKey { VkCode = "VK_OEM_6", DecimalCode = 221 });
        keyBindingMap.Add("quote", new VkKey { VkCode = "VK_OEM_7", DecimalCode = 222 });
        // Letters use the uppercase ASCII codes, 65 for "a" up to 90 for "z".
        keyBindingMap.Add("a", new VkKey { VkCode = "VK_A", DecimalCode = 65 });
        keyBindingMap.Add("b", new VkKey { VkCode = "VK_B", DecimalCode = 66 });
        keyBindingMap.Add("c", new VkKey { VkCode = "VK_C", DecimalCode = 67 });
        keyBindingMap.Add("d", new VkKey { VkCode = "VK_D", DecimalCode = 68 });
        keyBindingMap.Add("e", new VkKey { VkCode = "VK_E", DecimalCode = 69 });
        keyBindingMap.Add("f", new VkKey { VkCode = "VK_F", DecimalCode = 70 });
        keyBindingMap.Add("g", new VkKey { VkCode = "VK_G", DecimalCode = 71 });
        keyBindingMap.Add("h", new VkKey { VkCode = "VK_H", DecimalCode = 72 });
        keyBindingMap.Add("i", new VkKey { VkCode = "VK_I", DecimalCode = 73 });
        keyBindingMap.Add("j", new VkKey { VkCode = "VK_J", DecimalCode = 74 });
        keyBindingMap.Add("k", new VkKey { VkCode = "VK_K", DecimalCode = 75 });
        keyBindingMap.Add("l", new VkKey { VkCode = "VK_L", DecimalCode = 76 });
        keyBindingMap.Add("m", new VkKey { VkCode = "VK_M", DecimalCode = 77 });
        keyBindingMap.Add("n", new VkKey { VkCode = "VK_N", DecimalCode = 78 });
        keyBindingMap.Add("o", new VkKey { VkCode = "VK_O", DecimalCode = 79 });
        keyBindingMap.Add("p", new VkKey { VkCode = "VK_P", DecimalCode = 80 });
        keyBindingMap.Add("q", new VkKey { VkCode = "VK_Q", DecimalCode = 81 });
        keyBindingMap.Add("r", new VkKey { VkCode = "VK_R", DecimalCode = 82 });
        keyBindingMap.Add("s", new VkKey { VkCode = "VK_S", DecimalCode = 83 });
        keyBindingMap.Add("t", new VkKey { VkCode = "VK_T", DecimalCode = 84 });
        keyBindingMap.Add("u", new VkKey { VkCode = "VK_U", DecimalCode = 85 });
        keyBindingMap.Add("v", new VkKey { VkCode = "VK_V", DecimalCode = 86 });
        keyBindingMap.Add("w", new VkKey { VkCode = "VK_W", DecimalCode = 87 });
        keyBindingMap.Add("x", new VkKey { VkCode = "VK_X", DecimalCode = 88 });
        keyBindingMap.Add("y", new VkKey { VkCode = "VK_Y", DecimalCode = 89 });
        keyBindingMap.Add("z", new VkKey { VkCode = "AVK_Z", DecimalCode = 90 });
      
        return keyBindingMap;
    }

}  
