// Stand-in for Unity's Component and Behaviour: the owning GameObject, forwarding lookups, enabled with OnEnable/OnDisable.

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject != null ? m_GameObject.m_Transform : null;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : m_Name;
            set { if (m_GameObject != null) m_GameObject.name = value; else m_Name = value ?? ""; }
        }

        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws a UnityException when
        /// assigning a tag not defined in the Tag Manager.
        /// </summary>
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.tag == tag;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        // Lifecycle state kept by the engine (not copied by Instantiate).
        internal bool m_Awoken;
        internal bool m_EnableCalled;
        internal bool m_Started;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy) return;
                if (value) Engine.AwakeAndEnable(this);
                else Engine.DisableBehaviour(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_EnableCalled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }
}
