// Stand-in for Unity's UnityEngine.EventSystems.PointerEventData.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public partial class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Holds the per-button pointer state the EventSystem reads and writes; unlike Unity's, it
        /// has no pointerId, rawPointerPress, scrollDelta or enterEventCamera.
        /// </summary>
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public GameObject pointerEnter { get; set; }
        private GameObject m_PointerPress;
        public GameObject lastPress { get; private set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public bool useDragThreshold { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
            eligibleForClick = false;
            position = Vector2.zero;
            delta = Vector2.zero;
            pressPosition = Vector2.zero;
            clickTime = 0f;
            clickCount = 0;
            useDragThreshold = true;
            dragging = false;
            button = InputButton.Left;
        }

        public GameObject pointerPress
        {
            get { return m_PointerPress; }
            set
            {
                if (m_PointerPress == value) return;
                lastPress = m_PointerPress;
                m_PointerPress = value;
            }
        }

        public Camera pressEventCamera
        {
            get { return pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera; }
        }

        public bool IsPointerMoving()
        {
            return delta.sqrMagnitude > 0f;
        }
    }
}
