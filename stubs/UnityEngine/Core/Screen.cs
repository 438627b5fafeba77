// Stand-in for Unity's Screen and Cursor: the window size (set by Engine.SetScreenSize) and the cursor's visibility and lock.
namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static partial class Screen
    {
        internal static int s_Width = 1920;
        internal static int s_Height = 1080;

        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            fullScreen = fullscreen;
            Engine.SetScreenSize(width, height);
        }
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
