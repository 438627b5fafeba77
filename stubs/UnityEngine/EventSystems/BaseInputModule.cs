// Stand-in for Unity's UnityEngine.EventSystems.BaseInputModule and StandaloneInputModule. The pointer
// processing itself runs in EventSystem (registered in Engine.InputProcessors), so a scene works with or
// without a module component.
namespace UnityEngine.EventSystems
{
    [RequireComponent(typeof(EventSystem))]
    public abstract partial class BaseInputModule : UIBehaviour
    {
        protected override void OnEnable()
        {
            base.OnEnable();
            EventSystem es = GetComponent<EventSystem>();
            if (es != null) es.currentInputModule = this;
        }

        protected override void OnDisable()
        {
            EventSystem es = GetComponent<EventSystem>();
            if (es != null && es.currentInputModule == this) es.currentInputModule = null;
            base.OnDisable();
        }
    }

    public partial class PointerInputModule : BaseInputModule
    {
    }

    public partial class StandaloneInputModule : PointerInputModule
    {
    }
}
