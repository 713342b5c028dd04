// Stand-in for UnityEngine.Screen: the window's size and mode (no window here; the size is what was last asked for).
using System;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        [Obsolete("Resolution.refreshRate is obsolete. Use refreshRateRatio instead.")]
        public int refreshRate { get => (int)Math.Round(refreshRateRatio.value); set => refreshRateRatio = new RefreshRate { numerator = (uint)value, denominator = 1 }; }
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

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
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static bool fullScreen { get => s_Mode != FullScreenMode.Windowed; set => s_Mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static FullScreenMode fullScreenMode { get => s_Mode; set => s_Mode = value; }
        public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
        public static int sleepTimeout { get; set; } = -1;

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
