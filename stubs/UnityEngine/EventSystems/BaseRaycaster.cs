// Stand-in for Unity's UnityEngine.EventSystems.BaseRaycaster.

namespace UnityEngine.EventSystems
{
    public abstract partial class BaseRaycaster : UIBehaviour
    {
        /// <summary>
        /// Lacks Unity's abstract Raycast method.
        /// </summary>
        public abstract Camera eventCamera { get; }
    }
}
