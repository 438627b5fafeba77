// Stand-in for Unity's Camera: orthographic, screen = world (the canvas is ScreenSpaceOverlay); Camera.main is the first enabled "MainCamera".
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> s_Enabled = new List<Camera>();

        /// <summary>
        /// New cameras start orthographic here, whereas a new Unity camera is perspective.
        /// </summary>
        public bool orthographic = true;
        public float orthographicSize = 540f;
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

        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }
}
