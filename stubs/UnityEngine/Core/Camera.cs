// Stand-in for Unity's Camera: orthographic, screen = world (the canvas is ScreenSpaceOverlay); Camera.main is the first enabled "MainCamera".
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> s_Enabled = new List<Camera>();

        public bool orthographic = true;
        public float orthographicSize = 540f;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public int cullingMask = -1;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags = CameraClearFlags.SolidColor;
        public RenderTexture targetTexture { get; set; }

        private void OnEnable() { if (!s_Enabled.Contains(this)) s_Enabled.Add(this); }
        private void OnDisable() { s_Enabled.Remove(this); }

        public static Camera main
        {
            get
            {
                foreach (Camera c in s_Enabled)
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera current => main;
        public static Camera[] allCameras => s_Enabled.ToArray();
        public static int allCamerasCount => s_Enabled.Count;

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public int scaledPixelWidth => Screen.width;
        public int scaledPixelHeight => Screen.height;
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);
        public float aspect => Screen.height == 0 ? 1f : (float)Screen.width / Screen.height;

        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / Screen.width, position.y / Screen.height, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * Screen.width, position.y * Screen.height, position.z);
        public Vector3 WorldToViewportPoint(Vector3 position) => ScreenToViewportPoint(position);
        public Vector3 ViewportToWorldPoint(Vector3 position) => ViewportToScreenPoint(position);
    }
}
