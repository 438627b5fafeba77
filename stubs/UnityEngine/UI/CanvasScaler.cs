// Stand-in for Unity's UnityEngine.UI.CanvasScaler in its default Constant Pixel Size mode: sets its root Canvas' scaleFactor.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public partial class CanvasScaler : UIBehaviour
    {
        [SerializeField] private float m_ScaleFactor = 1f;

        protected override void OnEnable()
        {
            base.OnEnable();
            Refresh();
        }

        protected override void OnDisable()
        {
            Canvas c = GetComponent<Canvas>();
            if (c != null && c.isRootCanvas) c.scaleFactor = 1f;
            base.OnDisable();
        }

        /// <summary>Recomputes the canvas' scaleFactor (also run when the screen is resized).</summary>
        internal void Refresh()
        {
            if (!isActiveAndEnabled) return;
            Canvas c = GetComponent<Canvas>();
            if (c == null || !c.isRootCanvas) return;
            c.scaleFactor = m_ScaleFactor;
        }
    }
}
