// Stand-in for the engine's text measuring: the text size estimated from the font size, as the TMPro text components use it.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>Text size estimates with no glyph data: an average advance of half the point size and lines of 1.2 points, wrapped at spaces.</summary>
    internal static class TextMetrics
    {
        public const float AdvanceFactor = 0.5f;
        public const float LineHeightFactor = 1.2f;

        public static float Advance(char c, float fontSize, bool bold)
        {
            float w;
            if (c == ' ') w = 0.25f;
            else if ("il.,;:'|!".IndexOf(c) >= 0) w = 0.28f;
            else if ("mwMW@".IndexOf(c) >= 0) w = 0.8f;
            else if (char.IsUpper(c) || char.IsDigit(c)) w = 0.6f;
            else if (c == '\t') w = 1f;
            else w = AdvanceFactor;
            return w * fontSize * (bold ? 1.07f : 1f);
        }

        public static float LineWidth(string line, float fontSize, bool bold, float extraSpacing)
        {
            float w = 0f;
            foreach (char c in line) w += Advance(c, fontSize, bold) + extraSpacing;
            return w;
        }

        /// <summary>Breaks text into lines at newlines and, when <paramref name="maxWidth"/> is positive, at spaces so no line exceeds it.</summary>
        public static List<string> Wrap(string text, float fontSize, bool bold, float extraSpacing, float maxWidth)
        {
            var lines = new List<string>();
            foreach (string para in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                if (maxWidth <= 0f || LineWidth(para, fontSize, bold, extraSpacing) <= maxWidth)
                {
                    lines.Add(para);
                    continue;
                }
                var current = new StringBuilder();
                foreach (string word in para.Split(' '))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    if (current.Length > 0 && LineWidth(candidate, fontSize, bold, extraSpacing) > maxWidth)
                    {
                        lines.Add(current.ToString());
                        current.Clear();
                        current.Append(word);
                    }
                    else
                    {
                        current.Clear();
                        current.Append(candidate);
                    }
                    // A single word longer than the line is broken between characters.
                    while (LineWidth(current.ToString(), fontSize, bold, extraSpacing) > maxWidth && current.Length > 1)
                    {
                        int fit = 1;
                        while (fit < current.Length && LineWidth(current.ToString(0, fit + 1), fontSize, bold, extraSpacing) <= maxWidth) fit++;
                        lines.Add(current.ToString(0, fit));
                        current.Remove(0, fit);
                    }
                }
                lines.Add(current.ToString());
            }
            return lines;
        }

        public static Vector2 Measure(string text, float fontSize, bool bold, float extraSpacing, float lineSpacing, float maxWidth, out int lineCount)
        {
            var lines = Wrap(text, fontSize, bold, extraSpacing, maxWidth);
            float w = 0f;
            foreach (var l in lines) w = Mathf.Max(w, LineWidth(l, fontSize, bold, extraSpacing));
            lineCount = lines.Count;
            float h = lines.Count * fontSize * LineHeightFactor * lineSpacing;
            return new Vector2(w, h);
        }
    }
}
