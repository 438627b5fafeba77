// Stand-in for Unity's Screen and Cursor: the window size (set by Engine.SetScreenSize) and the cursor's visibility.
namespace UnityEngine
{
    public static partial class Screen
    {
        internal static int s_Width = 1920;
        internal static int s_Height = 1080;

        public static int width => s_Width;
        public static int height => s_Height;
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
