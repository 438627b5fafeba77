// Stand-in for Unity's UnityEngine.EventSystems.EventSystem, together with the pointer processing Unity's
// StandaloneInputModule does: each frame (through Engine.InputProcessors, before Update) it reads the mouse,
// raycasts the UI Graphics and sends enter/exit, down/up/click, drag and drop, scroll, and selection events.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UIBehaviour
    {
        /// <summary>
        /// Combines Unity's EventSystem with the mouse part of its StandaloneInputModule; unlike
        /// Unity, touch input, scroll, cursor lock, the focus check and move, submit and cancel
        /// events are not handled.
        /// </summary>
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        /// <summary>The first enabled EventSystem; setting null forgets them all (Engine.Reset).</summary>
        public static EventSystem current
        {
            get
            {
                // Unlike Unity's getter, this first drops destroyed systems from the list.
                m_EventSystems.RemoveAll(es => es == null);
                return m_EventSystems.Count > 0 ? m_EventSystems[0] : null;
            }
            set
            {
                // Unity logs an error for null or an unregistered system; here null clears the
                // list and an unregistered system is put first.
                if (value == null)
                {
                    m_EventSystems.Clear();
                    return;
                }
                int index = m_EventSystems.IndexOf(value);
                if (index > 0)
                {
                    m_EventSystems.RemoveAt(index);
                    m_EventSystems.Insert(0, value);
                }
                else if (index < 0)
                {
                    m_EventSystems.Insert(0, value);
                }
            }
        }

        [SerializeField] private int m_DragThreshold = 10;

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;
        private BaseEventData m_DummyData;
        private BaseInputModule m_CurrentInputModule;

        // Pointer state (Unity keeps one PointerEventData per mouse button).
        private PointerEventData m_LeftData;
        private PointerEventData m_RightData;
        private PointerEventData m_MiddleData;
        private readonly List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        private Action m_Processor;

        public int pixelDragThreshold
        {
            get { return m_DragThreshold; }
            set { m_DragThreshold = value; }
        }

        public BaseInputModule currentInputModule
        {
            get { return m_CurrentInputModule; }
            internal set { m_CurrentInputModule = value; }
        }

        public GameObject currentSelectedGameObject
        {
            get { return m_CurrentSelected; }
        }

        public bool alreadySelecting
        {
            get { return m_SelectionGuard; }
        }

        private BaseEventData baseEventDataCache
        {
            get
            {
                if (m_DummyData == null) m_DummyData = new BaseEventData(this);
                return m_DummyData;
            }
        }

        /// <summary>Deselects the old object (IDeselectHandler) and selects the new one (ISelectHandler).</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            if (selected == m_CurrentSelected)
            {
                m_SelectionGuard = false;
                return;
            }

            GameObject previous = m_CurrentSelected;
            try
            {
                ExecuteEvents.Execute(previous, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, baseEventDataCache);
        }

        /// <summary>All UI hits under the event's position, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            // Unity asks every registered raycaster and sorts their hits; this passes the position
            // only to GraphicRaycaster.RaycastAllGraphics.
            raycastResults.Clear();
            GraphicRaycaster.RaycastAllGraphics(eventData.position, raycastResults);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!m_EventSystems.Contains(this)) m_EventSystems.Add(this);
            // Unity runs input from EventSystem.Update through currentInputModule.Process; here
            // each enabled system registers its own Process, which returns unless this is current,
            // so processing does not go through currentInputModule.
            if (m_Processor == null) m_Processor = Process;
            if (!Engine.InputProcessors.Contains(m_Processor)) Engine.InputProcessors.Add(m_Processor);
        }

        protected override void OnDisable()
        {
            if (m_Processor != null) Engine.InputProcessors.Remove(m_Processor);
            ClearPointerState();
            m_EventSystems.Remove(this);
            base.OnDisable();
        }

        /// <summary>What deactivating the input module does in Unity: exit the hovered objects and clear the selection.</summary>
        private void ClearPointerState()
        {
            foreach (PointerEventData data in new[] { m_LeftData, m_RightData, m_MiddleData })
            {
                if (data == null) continue;
                HandlePointerExitAndEnter(data, null);
            }
            m_LeftData = null;
            m_RightData = null;
            m_MiddleData = null;
            SetSelectedGameObject(null, baseEventDataCache);
        }

        // ------------------------------------------------------------------ per-frame processing

        private void Process()
        {
            if (current != this || !isActiveAndEnabled) return;
            SendUpdateEventToSelectedObject();
            ProcessMouseEvent();
        }

        private void SendUpdateEventToSelectedObject()
        {
            if (m_CurrentSelected == null) return;
            BaseEventData data = baseEventDataCache;
            data.Reset();
            ExecuteEvents.Execute(m_CurrentSelected, data, ExecuteEvents.updateSelectedHandler);
        }

        private PointerEventData GetMouseData(ref PointerEventData data)
        {
            if (data == null) data = new PointerEventData(this);
            data.Reset();
            return data;
        }

        private void ProcessMouseEvent()
        {
            // Unity reports position (-1,-1) and zero delta while the cursor is locked; here the
            // lock state is not read.
            Vector2 pos = Input.mousePosition;
            if (m_LeftData == null) m_LeftData = new PointerEventData(this) { position = pos };
            PointerEventData left = GetMouseData(ref m_LeftData);
            left.delta = pos - left.position;
            left.position = pos;
            left.button = PointerEventData.InputButton.Left;
            RaycastAll(left, m_RaycastResultCache);
            left.pointerCurrentRaycast = FindFirstRaycast(m_RaycastResultCache);
            m_RaycastResultCache.Clear();

            PointerEventData right = GetMouseData(ref m_RightData);
            CopyFromTo(left, right);
            right.button = PointerEventData.InputButton.Right;

            PointerEventData middle = GetMouseData(ref m_MiddleData);
            CopyFromTo(left, middle);
            middle.button = PointerEventData.InputButton.Middle;

            ProcessMousePress(left, 0);
            ProcessMove(left);
            ProcessDrag(left);

            ProcessMousePress(right, 1);
            ProcessDrag(right);
            ProcessMousePress(middle, 2);
            ProcessDrag(middle);
        }

        private static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].gameObject == null) continue;
                return candidates[i];
            }
            return new RaycastResult();
        }

        private static void CopyFromTo(PointerEventData from, PointerEventData to)
        {
            to.position = from.position;
            to.delta = from.delta;
            to.pointerCurrentRaycast = from.pointerCurrentRaycast;
            to.pointerEnter = from.pointerEnter;
        }

        private void ProcessMousePress(PointerEventData pointerEvent, int button)
        {
            GameObject currentOverGo = pointerEvent.pointerCurrentRaycast.gameObject;

            if (Input.GetMouseButtonDown(button))
            {
                pointerEvent.eligibleForClick = true;
                pointerEvent.delta = Vector2.zero;
                pointerEvent.dragging = false;
                pointerEvent.useDragThreshold = true;
                pointerEvent.pressPosition = pointerEvent.position;
                pointerEvent.pointerPressRaycast = pointerEvent.pointerCurrentRaycast;

                DeselectIfSelectionChanged(currentOverGo, pointerEvent);

                // The object that handles the down event, else the one that would handle the click.
                GameObject newPressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.pointerDownHandler);
                GameObject newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                if (newPressed == null) newPressed = newClick;

                float time = Time.unscaledTime;
                if (newPressed == pointerEvent.lastPress)
                {
                    float diffTime = time - pointerEvent.clickTime;
                    if (diffTime < 0.3f) ++pointerEvent.clickCount;
                    else pointerEvent.clickCount = 1;
                }
                else
                {
                    pointerEvent.clickCount = 1;
                }

                pointerEvent.pointerPress = newPressed;
                pointerEvent.pointerClick = newClick;
                pointerEvent.clickTime = time;

                pointerEvent.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(currentOverGo);
                if (pointerEvent.pointerDrag != null)
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.initializePotentialDrag);
            }

            if (Input.GetMouseButtonUp(button))
                ReleaseMouse(pointerEvent, currentOverGo);
        }

        private void ReleaseMouse(PointerEventData pointerEvent, GameObject currentOverGo)
        {
            ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);

            GameObject pointerClickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
            if (pointerEvent.pointerClick != null && pointerEvent.pointerClick == pointerClickHandler && pointerEvent.eligibleForClick)
                ExecuteEvents.Execute(pointerEvent.pointerClick, pointerEvent, ExecuteEvents.pointerClickHandler);

            if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
                ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.dropHandler);

            pointerEvent.eligibleForClick = false;
            pointerEvent.pointerPress = null;
            pointerEvent.pointerClick = null;

            if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
                ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.endDragHandler);

            pointerEvent.dragging = false;
            pointerEvent.pointerDrag = null;

            // Enter/exit were held back while the button was down over another object.
            if (currentOverGo != pointerEvent.pointerEnter)
            {
                HandlePointerExitAndEnter(pointerEvent, null);
                HandlePointerExitAndEnter(pointerEvent, currentOverGo);
            }
        }

        private void DeselectIfSelectionChanged(GameObject currentOverGo, BaseEventData pointerEvent)
        {
            GameObject selectHandlerGO = ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo);
            if (selectHandlerGO != m_CurrentSelected)
                SetSelectedGameObject(null, pointerEvent);
        }

        private void ProcessMove(PointerEventData pointerEvent)
        {
            HandlePointerExitAndEnter(pointerEvent, pointerEvent.pointerCurrentRaycast.gameObject);
        }

        private void ProcessDrag(PointerEventData pointerEvent)
        {
            // Unity also returns here while the cursor is locked.
            if (!pointerEvent.IsPointerMoving() || pointerEvent.pointerDrag == null) return;

            if (!pointerEvent.dragging && ShouldStartDrag(pointerEvent.pressPosition, pointerEvent.position, pixelDragThreshold, pointerEvent.useDragThreshold))
            {
                ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.beginDragHandler);
                pointerEvent.dragging = true;
            }

            if (pointerEvent.dragging)
            {
                // A drag on another object than the pressed one cancels the press (up, no click).
                if (pointerEvent.pointerPress != pointerEvent.pointerDrag)
                {
                    ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);
                    pointerEvent.eligibleForClick = false;
                    pointerEvent.pointerPress = null;
                }
                if (pointerEvent.pointerDrag != null)
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.dragHandler);
            }
        }

        private static bool ShouldStartDrag(Vector2 pressPos, Vector2 currentPos, float threshold, bool useDragThreshold)
        {
            if (!useDragThreshold) return true;
            return (pressPos - currentPos).sqrMagnitude >= threshold * threshold;
        }

        /// <summary>Exit to the old hover chain up to the common parent, enter to the new chain, as Unity does.</summary>
        private static void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || currentPointerData.pointerEnter == null)
            {
                GameObject[] hovered = currentPointerData.hovered.ToArray();
                for (int i = 0; i < hovered.Length; i++)
                    ExecuteEvents.Execute(hovered[i], currentPointerData, ExecuteEvents.pointerExitHandler);
                currentPointerData.hovered.Clear();

                if (newEnterTarget == null)
                {
                    currentPointerData.pointerEnter = null;
                    return;
                }
            }

            if (currentPointerData.pointerEnter == newEnterTarget && newEnterTarget)
                return;

            GameObject commonRoot = FindCommonRoot(currentPointerData.pointerEnter, newEnterTarget);

            if (currentPointerData.pointerEnter != null)
            {
                Transform t = currentPointerData.pointerEnter.transform;
                while (t != null)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
                    currentPointerData.hovered.Remove(t.gameObject);
                    t = t.parent;
                }
            }

            currentPointerData.pointerEnter = newEnterTarget;
            if (newEnterTarget != null)
            {
                Transform t = newEnterTarget.transform;
                while (t != null && t.gameObject != commonRoot)
                {
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
                    currentPointerData.hovered.Add(t.gameObject);
                    t = t.parent;
                }
            }
        }

        private static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            Transform t1 = g1.transform;
            while (t1 != null)
            {
                Transform t2 = g2.transform;
                while (t2 != null)
                {
                    if (t1 == t2) return t1.gameObject;
                    t2 = t2.parent;
                }
                t1 = t1.parent;
            }
            return null;
        }
    }
}
