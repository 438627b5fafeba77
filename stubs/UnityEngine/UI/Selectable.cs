// Stand-in for Unity's UnityEngine.UI.Selectable: interactable state, selection, and the colour tint of its
// target graphic per state (Normal, Highlighted, Pressed, Selected, Disabled) through the CanvasRenderer.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;

        private bool isPointerInside { get; set; }
        private bool isPointerDown { get; set; }
        private bool hasSelection { get; set; }

        public ColorBlock colors
        {
            get { return m_Colors; }
            set { if (m_Colors == value) return; m_Colors = value; OnSetProperty(); }
        }

        public Graphic targetGraphic
        {
            get { return m_TargetGraphic; }
            set { if (m_TargetGraphic == value) return; m_TargetGraphic = value; OnSetProperty(); }
        }

        /// <summary>Turning it off also drops the EventSystem's selection of this object, as Unity does.</summary>
        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }

        public virtual bool IsInteractable()
        {
            // Only this component's own flag counts. Unity's Selectable also reports false when a
            // parent CanvasGroup blocks interaction.
            return m_Interactable;
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (isPointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (isPointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected override void Awake()
        {
            // A copy made by Instantiate starts without the original's pointer state.
            isPointerInside = false;
            isPointerDown = false;
            hasSelection = false;
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                hasSelection = true;
            isPointerDown = false;
            DoStateTransition(currentSelectionState, true);
        }

        protected override void OnDisable()
        {
            InstantClearState();
            base.OnDisable();
        }

        private void OnSetProperty()
        {
            if (!isActiveAndEnabled) return;
            DoStateTransition(currentSelectionState, false);
        }

        protected virtual void InstantClearState()
        {
            isPointerInside = false;
            isPointerDown = false;
            hasSelection = false;
            StartColorTween(Color.white, true);
        }

        /// <summary>
        /// Only the colour tint is done here. Unity's Selectable picks None, ColorTint, SpriteSwap
        /// or Animation according to its transition setting.
        /// </summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (!gameObject.activeInHierarchy) return;
            Color tintColor;
            switch (state)
            {
                case SelectionState.Highlighted: tintColor = m_Colors.highlightedColor; break;
                case SelectionState.Pressed: tintColor = m_Colors.pressedColor; break;
                case SelectionState.Selected: tintColor = m_Colors.selectedColor; break;
                case SelectionState.Disabled: tintColor = m_Colors.disabledColor; break;
                default: tintColor = m_Colors.normalColor; break;
            }
            StartColorTween(tintColor * m_Colors.colorMultiplier, instant);
        }

        private void StartColorTween(Color targetColor, bool instant)
        {
            if (m_TargetGraphic == null) return;
            m_TargetGraphic.CrossFadeColor(targetColor, instant ? 0f : m_Colors.fadeDuration, true, true);
        }

        private void EvaluateAndTransitionToSelectionState()
        {
            if (!IsActive() || !IsInteractable()) return;
            DoStateTransition(currentSelectionState, false);
        }

        /// <summary>Makes this the EventSystem's selected object.</summary>
        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // No navigation mode is checked before selecting. In Unity, a Selectable whose
            // navigation mode is None is not selected by a press.
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Selection follows the press; the object selected is the one the pointer went down on.
            if (IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            isPointerDown = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            EvaluateAndTransitionToSelectionState();
        }
    }
}
