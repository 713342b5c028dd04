// Stand-in for UnityEngine.Screen: the window's size and mode (no window here; the size is what was last asked for).
using System;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Screen
    {
        private static int s_Width = ReadSize("SCREEN_WIDTH", 1920);
        private static int s_Height = ReadSize("SCREEN_HEIGHT", 1080);
        private static FullScreenMode s_Mode = FullScreenMode.Windowed;

        private static int ReadSize(string name, int fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return int.TryParse(v, out int n) && n > 0 ? n : fallback;
        }

        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi => 96f;

        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width <= 0 || height <= 0) return;
            s_Width = width;
            s_Height = height;
            s_Mode = fullscreenMode;
        }
    }
}
