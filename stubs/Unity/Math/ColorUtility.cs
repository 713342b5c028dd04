// Stand-in for UnityEngine.ColorUtility: HTML colour strings to and from Color.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        static readonly Dictionary<string, uint> s_Named = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", 0xff0000 }, { "cyan", 0x00ffff }, { "blue", 0x0000ff }, { "darkblue", 0x0000a0 },
            { "lightblue", 0xadd8e6 }, { "purple", 0x800080 }, { "yellow", 0xffff00 }, { "lime", 0x00ff00 },
            { "fuchsia", 0xff00ff }, { "white", 0xffffff }, { "silver", 0xc0c0c0 }, { "grey", 0x808080 },
            { "gray", 0x808080 }, { "black", 0x000000 }, { "orange", 0xffa500 }, { "brown", 0xa52a2a },
            { "maroon", 0x800000 }, { "green", 0x008000 }, { "olive", 0x808000 }, { "navy", 0x000080 },
            { "teal", 0x008080 }, { "aqua", 0x00ffff }, { "magenta", 0xff00ff },
        };

        /// <summary>Reads "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (s[0] != '#')
            {
                if (!s_Named.TryGetValue(s, out uint rgb)) return false;
                color = (Color)new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
                return true;
            }
            string hex = s.Substring(1);
            if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
            byte r, g, b, a = 255;
            switch (hex.Length)
            {
                case 3:
                    r = Expand((v >> 8) & 0xf); g = Expand((v >> 4) & 0xf); b = Expand(v & 0xf);
                    break;
                case 4:
                    r = Expand((v >> 12) & 0xf); g = Expand((v >> 8) & 0xf); b = Expand((v >> 4) & 0xf); a = Expand(v & 0xf);
                    break;
                case 6:
                    r = (byte)(v >> 16); g = (byte)(v >> 8); b = (byte)v;
                    break;
                case 8:
                    r = (byte)(v >> 24); g = (byte)(v >> 16); b = (byte)(v >> 8); a = (byte)v;
                    break;
                default:
                    return false;
            }
            color = (Color)new Color32(r, g, b, a);
            return true;
        }

        static byte Expand(uint nibble) => (byte)(nibble * 17);
    }
}
