// Stand-in for UnityEngine.Screen and Resolution: a window of a set size (nothing is shown); the cursor flags are kept.
namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
    }

    public static class Screen
    {
        static int screenWidth = 1024, screenHeight = 768, screenRefreshRate = 60;

        public static int width { get { return screenWidth; } }
        public static int height { get { return screenHeight; } }
        public static bool fullScreen { get; set; }
        public static bool lockCursor { get; set; }
        public static bool showCursor { get; set; } = true;

        public static Resolution currentResolution
        {
            get { return new Resolution { width = screenWidth, height = screenHeight, refreshRate = screenRefreshRate }; }
        }

        /// The modes the "monitor" offers: the current one and a few common ones.
        public static Resolution[] resolutions
        {
            get
            {
                return new[]
                {
                    new Resolution { width = 800, height = 600, refreshRate = 60 },
                    new Resolution { width = 1024, height = 768, refreshRate = 60 },
                    new Resolution { width = 1280, height = 720, refreshRate = 60 },
                    new Resolution { width = 1280, height = 1024, refreshRate = 60 },
                    new Resolution { width = 1920, height = 1080, refreshRate = 60 },
                };
            }
        }

        public static void SetResolution(int width, int height, bool fullscreen) { SetResolution(width, height, fullscreen, 0); }
        /// <summary>
        /// Unity applies a resolution change only when the current frame ends. Here width, height
        /// and fullScreen change at once, and the resolutions list stays the same whatever is set.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            screenWidth = width;
            screenHeight = height;
            fullScreen = fullscreen;
            if (preferredRefreshRate > 0) screenRefreshRate = preferredRefreshRate;
        }
    }
}
