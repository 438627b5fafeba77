// Stand-in for Unity's UnityEngine.EventSystems.ExecuteEvents (sending an event to a GameObject's handler components).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public static partial class ExecuteEvents
    {
        /// <summary>
        /// Dispatches events to handler components as Unity's ExecuteEvents does, but has no
        /// scroll, move, submit or cancel functions.
        /// </summary>
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if ((data as T) == null)
                throw new ArgumentException(string.Format("Invalid type: {0} passed to event expecting {1}", data.GetType(), typeof(T)));
            return data as T;
        }

        private static void Execute(IPointerEnterHandler handler, BaseEventData eventData) { handler.OnPointerEnter(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IPointerExitHandler handler, BaseEventData eventData) { handler.OnPointerExit(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IPointerDownHandler handler, BaseEventData eventData) { handler.OnPointerDown(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IPointerUpHandler handler, BaseEventData eventData) { handler.OnPointerUp(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IPointerClickHandler handler, BaseEventData eventData) { handler.OnPointerClick(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IInitializePotentialDragHandler handler, BaseEventData eventData) { handler.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IBeginDragHandler handler, BaseEventData eventData) { handler.OnBeginDrag(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IDragHandler handler, BaseEventData eventData) { handler.OnDrag(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IEndDragHandler handler, BaseEventData eventData) { handler.OnEndDrag(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IDropHandler handler, BaseEventData eventData) { handler.OnDrop(ValidateEventData<PointerEventData>(eventData)); }
        private static void Execute(IUpdateSelectedHandler handler, BaseEventData eventData) { handler.OnUpdateSelected(eventData); }
        private static void Execute(ISelectHandler handler, BaseEventData eventData) { handler.OnSelect(eventData); }
        private static void Execute(IDeselectHandler handler, BaseEventData eventData) { handler.OnDeselect(eventData); }

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = Execute;
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = Execute;
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = Execute;
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = Execute;
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = Execute;
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = Execute;
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = Execute;
        public static EventFunction<IDragHandler> dragHandler { get; } = Execute;
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = Execute;
        public static EventFunction<IDropHandler> dropHandler { get; } = Execute;
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = Execute;
        public static EventFunction<ISelectHandler> selectHandler { get; } = Execute;
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = Execute;

        private static bool ShouldSendToComponent<T>(Component component) where T : IEventSystemHandler
        {
            if (component == null || !(component is T)) return false;
            Behaviour behaviour = component as Behaviour;
            if (behaviour != null) return behaviour.isActiveAndEnabled;
            return true;
        }

        private static void GetEventList<T>(GameObject go, List<T> results) where T : IEventSystemHandler
        {
            results.Clear();
            if (go == null) return;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (ShouldSendToComponent<T>(c))
                    results.Add((T)(object)c);
            }
        }

        /// <summary>Sends the event to every enabled component of target that handles T. True when one did.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            List<T> handlers = new List<T>();
            GetEventList(target, handlers);
            for (int i = 0; i < handlers.Count; i++)
            {
                T handler = handlers[i];
                // A handler destroyed or disabled by an earlier one in the same dispatch is skipped.
                Component c = handler as Component;
                if (c == null || !ShouldSendToComponent<T>(c)) continue;
                try
                {
                    functor(handler, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        /// <summary>Walks up from root and sends the event to the first object that handles it; returns that object.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            if (root == null) return null;
            Transform t = root.transform;
            while (t != null)
            {
                if (Execute(t.gameObject, eventData, callbackFunction))
                    return t.gameObject;
                t = t.parent;
            }
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            if (go == null) return false;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (ShouldSendToComponent<T>(c)) return true;
            }
            return false;
        }

        /// <summary>The first object from root upwards with an enabled component that handles T.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            if (root == null) return null;
            Transform t = root.transform;
            while (t != null)
            {
                if (CanHandleEvent<T>(t.gameObject))
                    return t.gameObject;
                t = t.parent;
            }
            return null;
        }
    }
}
