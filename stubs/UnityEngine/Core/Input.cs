// Stand-in for Unity's Input: keys, mouse buttons, position and scroll, latched once per frame from what Engine was given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        internal static Vector3 s_MousePosition;
        internal static readonly bool[] s_MouseState = new bool[7];
        private static readonly bool[] s_MouseFrame = new bool[7], s_MousePrev = new bool[7], s_MouseDown = new bool[7], s_MouseUp = new bool[7];
        internal static readonly HashSet<KeyCode> s_PendingKeys = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>();
        internal static string s_PendingString = "";
        private static string s_String = "";

        public static Vector3 mousePosition => s_MousePosition;
        public static string inputString => s_String;

        private static int MouseIndex(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6 ? k - KeyCode.Mouse0 : -1;

        public static bool GetKey(KeyCode key) { int m = MouseIndex(key); return m >= 0 ? s_MouseFrame[m] : s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { int m = MouseIndex(key); return m >= 0 ? s_MouseDown[m] : s_Down.Contains(key); }

        public static bool GetMouseButton(int button) => button >= 0 && button < 7 && s_MouseFrame[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 7 && s_MouseDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 7 && s_MouseUp[button];

        // Keys given with Engine.HoldKeys are held for the coming frame only (Down on it).
        internal static void BeginFrame()
        {
            HashSet<KeyCode> now = new HashSet<KeyCode>(s_PendingKeys);
            s_PendingKeys.Clear();
            s_Down = new HashSet<KeyCode>(now);
            s_Down.ExceptWith(s_Held);
            s_Held = now;
            for (int b = 0; b < 7; b++)
            {
                s_MouseFrame[b] = s_MouseState[b];
                s_MouseDown[b] = s_MouseState[b] && !s_MousePrev[b];
                s_MouseUp[b] = !s_MouseState[b] && s_MousePrev[b];
                s_MousePrev[b] = s_MouseState[b];
            }
            // inputString holds only the text queued in s_PendingString before this frame and
            // lasts that one frame. Unity instead reports the characters typed on the keyboard
            // during the frame.
            s_String = s_PendingString;
            s_PendingString = "";
        }

        internal static void Reset()
        {
            s_MousePosition = Vector3.zero;
            Array.Clear(s_MouseState, 0, 7);
            Array.Clear(s_MouseFrame, 0, 7);
            Array.Clear(s_MousePrev, 0, 7);
            Array.Clear(s_MouseDown, 0, 7);
            Array.Clear(s_MouseUp, 0, 7);
            s_PendingKeys.Clear();
            s_Held = new HashSet<KeyCode>();
            s_Down = new HashSet<KeyCode>();
            s_PendingString = s_String = "";
        }
    }
}
