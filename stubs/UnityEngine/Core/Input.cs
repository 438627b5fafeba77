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
        private static HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        internal static Vector2 s_PendingScroll;
        private static Vector2 s_Scroll;
        internal static string s_PendingString = "";
        private static string s_String = "";
        private static Vector3 s_LastMouse, s_MouseDelta;

        public static Vector3 mousePosition => s_MousePosition;
        public static Vector2 mouseScrollDelta => s_Scroll;
        public static bool mousePresent => true;
        public static string inputString => s_String;
        public static int touchCount => 0;
        public static bool anyKey => s_Held.Count > 0 || Array.IndexOf(s_MouseFrame, true) >= 0;
        public static bool anyKeyDown => s_Down.Count > 0 || Array.IndexOf(s_MouseDown, true) >= 0;

        private static int MouseIndex(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6 ? k - KeyCode.Mouse0 : -1;

        public static bool GetKey(KeyCode key) { int m = MouseIndex(key); return m >= 0 ? s_MouseFrame[m] : s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { int m = MouseIndex(key); return m >= 0 ? s_MouseDown[m] : s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { int m = MouseIndex(key); return m >= 0 ? s_MouseUp[m] : s_Up.Contains(key); }

        public static bool GetMouseButton(int button) => button >= 0 && button < 7 && s_MouseFrame[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 7 && s_MouseDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 7 && s_MouseUp[button];

        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse ScrollWheel": return s_Scroll.y * 0.1f;
                case "Mouse X": return s_MouseDelta.x * 0.1f;
                case "Mouse Y": return s_MouseDelta.y * 0.1f;
                case "Horizontal": return Axis(KeyCode.RightArrow, KeyCode.D, KeyCode.LeftArrow, KeyCode.A);
                case "Vertical": return Axis(KeyCode.UpArrow, KeyCode.W, KeyCode.DownArrow, KeyCode.S);
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        private static float Axis(KeyCode pos1, KeyCode pos2, KeyCode neg1, KeyCode neg2) =>
            (GetKey(pos1) || GetKey(pos2) ? 1f : 0f) - (GetKey(neg1) || GetKey(neg2) ? 1f : 0f);

        // Keys given with Engine.HoldKeys are held for the coming frame only: Down on it, Up on the next.
        internal static void BeginFrame()
        {
            HashSet<KeyCode> now = new HashSet<KeyCode>(s_PendingKeys);
            s_PendingKeys.Clear();
            s_Down = new HashSet<KeyCode>(now);
            s_Down.ExceptWith(s_Held);
            s_Up = new HashSet<KeyCode>(s_Held);
            s_Up.ExceptWith(now);
            s_Held = now;
            for (int b = 0; b < 7; b++)
            {
                s_MouseFrame[b] = s_MouseState[b];
                s_MouseDown[b] = s_MouseState[b] && !s_MousePrev[b];
                s_MouseUp[b] = !s_MouseState[b] && s_MousePrev[b];
                s_MousePrev[b] = s_MouseState[b];
            }
            s_Scroll = s_PendingScroll;
            s_PendingScroll = Vector2.zero;
            s_String = s_PendingString;
            s_PendingString = "";
            s_MouseDelta = s_MousePosition - s_LastMouse;
            s_LastMouse = s_MousePosition;
        }

        internal static void Reset()
        {
            s_MousePosition = s_LastMouse = s_MouseDelta = Vector3.zero;
            Array.Clear(s_MouseState, 0, 7);
            Array.Clear(s_MouseFrame, 0, 7);
            Array.Clear(s_MousePrev, 0, 7);
            Array.Clear(s_MouseDown, 0, 7);
            Array.Clear(s_MouseUp, 0, 7);
            s_PendingKeys.Clear();
            s_Held = new HashSet<KeyCode>();
            s_Down = new HashSet<KeyCode>();
            s_Up = new HashSet<KeyCode>();
            s_PendingScroll = s_Scroll = Vector2.zero;
            s_PendingString = s_String = "";
        }
    }
}
