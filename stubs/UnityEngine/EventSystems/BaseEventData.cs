// Stand-in for Unity's UnityEngine.EventSystems.AbstractEventData and BaseEventData.
namespace UnityEngine.EventSystems
{
    public abstract partial class AbstractEventData
    {
        /// <summary>
        /// BaseEventData here lacks Unity's currentInputModule and selectedObject properties.
        /// </summary>
        protected bool m_Used;

        public virtual void Reset() { m_Used = false; }
        public virtual void Use() { m_Used = true; }
        public virtual bool used { get { return m_Used; } }
    }

    public partial class BaseEventData : AbstractEventData
    {
        private readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }
    }
}
