// Stand-in for Unity's player loop: the host's runner (frames, lifecycle messages, coroutines, input, destroys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        internal enum Phase { Idle, Start, Input, Update, Coroutines, LateUpdate, EndOfFrame, Destroy }

        internal static readonly List<GameObject> s_Roots = new List<GameObject>();
        internal static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Behaviour> s_PendingStart = new List<Behaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        internal static Phase s_Phase = Phase.Idle;
        private static bool s_QuitSent;

        public static readonly List<Action> InputProcessors = new List<Action>();
        /// <summary>
        /// By default log lines go to standard output rather than to a Unity Console.
        /// </summary>
        public static Action<string> OnLog = line => Console.Out.WriteLine(line);
        public static event Action ScreenResized;

        // ---- input from the host ----
        public static Vector3 MousePosition { get => Input.s_MousePosition; set => Input.s_MousePosition = value; }
        public static void SetMouseButton(int button, bool down) { if (button >= 0 && button < Input.s_MouseState.Length) Input.s_MouseState[button] = down; }
        public static void HoldKeys(params KeyCode[] keys) { foreach (KeyCode k in keys) Input.s_PendingKeys.Add(k); }
        public static void TypeText(string text) => Input.s_PendingString += text;

        public static void SetScreenSize(int width, int height)
        {
            Screen.s_Width = width;
            Screen.s_Height = height;
            ScreenResized?.Invoke();
        }

        public static void Quit()
        {
            if (s_QuitSent) return;
            s_QuitSent = true;
            SendToAll("OnApplicationQuit", null);
            PlayerPrefs.Save();
        }

        // ---- reset ----
        public static void Reset()
        {
            s_Phase = Phase.Idle;
            foreach (GameObject root in s_Roots.ToArray()) DestroyNow(root);
            foreach (ScriptableObject so in s_ScriptableObjects.ToArray()) DestroyNow(so);
            s_Roots.Clear();
            s_ScriptableObjects.Clear();
            s_Coroutines.Clear();
            s_PendingStart.Clear();
            s_PendingDestroy.Clear();
            InputProcessors.Clear();
            Time.Reset();
            Input.Reset();
            // These are fixed defaults, unlike Unity, which takes the size from the real screen or
            // window.
            Screen.s_Width = 1920;
            Screen.s_Height = 1080;
            Cursor.visible = true;
            Application.targetFrameRate = -1;
            Application.runInBackground = false;
            QualitySettings.vSyncCount = 1;
            PlayerPrefs.Unload();
            s_QuitSent = false;
            EventSystems.EventSystem.current = null;
        }

        // ---- frames ----
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>
        /// Each frame is driven by the given dt, a sixtieth of a second by default, rather than by
        /// measured real time; no FixedUpdate, physics or rendering stage runs, unlike Unity's
        /// player loop.
        /// </summary>
        public static void Frame(float dt = 1f / 60f)
        {
            if (dt < 0f) dt = 0f;
            Time.Advance(dt);
            Input.BeginFrame();

            s_Phase = Phase.Start;
            RunStarts();

            s_Phase = Phase.Input;
            foreach (Action p in InputProcessors.ToArray())
            {
                try { p(); }
                catch (Exception e) { Debug.LogException(e); }
            }

            s_Phase = Phase.Update;
            RunMessage("Update");

            s_Phase = Phase.Coroutines;
            RunCoroutines(false);

            s_Phase = Phase.LateUpdate;
            RunMessage("LateUpdate");

            s_Phase = Phase.EndOfFrame;
            // With no rendering stage, WaitForEndOfFrame coroutines resume right after LateUpdate;
            // in Unity they resume after the frame has been rendered.
            RunCoroutines(true);

            s_Phase = Phase.Destroy;
            ProcessDestroys();

            s_Phase = Phase.Idle;
        }

        // ---- hierarchy walk ----
        public static GameObject[] Roots() => s_Roots.ToArray();

        internal static List<GameObject> AllGameObjects(bool includeInactive)
        {
            List<GameObject> list = new List<GameObject>();
            foreach (GameObject root in s_Roots.ToArray()) Collect(root, includeInactive, list);
            return list;
        }

        private static void Collect(GameObject go, bool includeInactive, List<GameObject> list)
        {
            if (go.m_Destroyed || (!includeInactive && !go.m_ActiveSelf)) return;
            list.Add(go);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) Collect(child.m_GameObject, includeInactive, list);
        }

        // ---- messages ----
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            (Type, string, int) key = (type, name, paramCount);
            MethodInfo found;
            if (s_Methods.TryGetValue(key, out found)) return found;
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object) && found == null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(f))
                    if (m.Name == name && m.GetParameters().Length == paramCount && !m.IsGenericMethodDefinition) { found = m; break; }
            s_Methods[key] = found;
            return found;
        }

        internal static void Send(Object target, string message, object arg = null, bool hasArg = false)
        {
            MethodInfo m = FindMethod(target.GetType(), message, hasArg ? 1 : 0);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, hasArg ? new[] { arg } : null, null);
                if (message == "Start" && r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static void SendToAll(string message, object arg)
        {
            foreach (GameObject go in AllGameObjects(false)) SendToObject(go, message, arg);
        }

        internal static void SendToObject(GameObject go, string message, object arg = null)
        {
            foreach (Component c in go.m_Components.ToArray())
                if (c is Behaviour b && b.m_Awoken && !b.m_Destroyed) Send(b, message, arg, arg != null);
        }

        private static void RunMessage(string message)
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject go in AllGameObjects(false))
                foreach (Component c in go.m_Components)
                    if (c is Behaviour b && FindMethod(b.GetType(), message, 0) != null) list.Add(b);
            foreach (Behaviour b in list)
                if (!b.m_Destroyed && b.m_EnableCalled && b.m_Started) Send(b, message);
        }

        // ---- activation ----
        internal static void AwakeAndEnable(Behaviour b)
        {
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Send(b, "Awake");
            }
            if (b.m_Destroyed || !b.m_Enabled || b.m_EnableCalled || !b.m_GameObject.activeInHierarchy) return;
            b.m_EnableCalled = true;
            Send(b, "OnEnable");
            if (!b.m_Started && !s_PendingStart.Contains(b)) s_PendingStart.Add(b);
        }

        internal static void DisableBehaviour(Behaviour b)
        {
            if (!b.m_EnableCalled) return;
            b.m_EnableCalled = false;
            Send(b, "OnDisable");
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is Behaviour b && !b.m_Destroyed) AwakeAndEnable(b);
                if (!go.activeInHierarchy) return;
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) Activate(child.m_GameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is Behaviour b) DisableBehaviour(b);
                if (c is MonoBehaviour mb) StopCoroutinesOf(mb);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) Deactivate(child.m_GameObject);
        }

        private static void StopCoroutinesOf(MonoBehaviour mb)
        {
            foreach (Coroutine co in s_Coroutines)
                if (co.m_Owner == (object)mb) co.m_Done = true;
        }

        private static void RunStarts()
        {
            for (int guard = 0; guard < 32 && s_PendingStart.Count > 0; guard++)
            {
                Behaviour[] list = s_PendingStart.ToArray();
                s_PendingStart.Clear();
                foreach (Behaviour b in list)
                {
                    if (b.m_Started || b.m_Destroyed || !b.m_EnableCalled) continue;
                    b.m_Started = true;
                    Send(b, "Start");
                }
            }
        }

        // ---- coroutines ----
        internal static void Step(Coroutine co)
        {
            co.m_Wait = Coroutine.Wait.None;
            int frame = Time.frameCount;
            while (!co.m_Done)
            {
                if (co.m_Stack.Count == 0)
                {
                    co.m_Done = true;
                    // A caller waiting on this coroutine goes on at once, as in Unity.
                    foreach (Coroutine waiting in s_Coroutines.ToArray())
                        if (!waiting.m_Done && waiting.m_Wait == Coroutine.Wait.Routine && waiting.m_Other == co && !waiting.m_Owner.m_Destroyed && waiting.m_Owner.m_GameObject.activeInHierarchy) Step(waiting);
                    break;
                }
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_Done = true;
                    break;
                }
                if (co.m_Done) break;
                if (!moved) { co.m_Stack.Pop(); continue; }
                object y = top.Current;
                co.m_Frame = frame;
                if (y is WaitForEndOfFrame)
                {
                    co.m_Wait = Coroutine.Wait.EndOfFrame;
                    if (s_Phase == Phase.Idle || s_Phase >= Phase.EndOfFrame) co.m_Frame = frame + 1;
                }
                else if (y is WaitForSeconds w)
                {
                    co.m_Wait = Coroutine.Wait.Seconds;
                    co.m_Until = Time.time + w.m_Seconds;
                }
                else if (y is AsyncOperation a)
                {
                    co.m_Wait = Coroutine.Wait.Async;
                    co.m_Async = a;
                }
                else if (y is Coroutine other)
                {
                    if (other.m_Done) continue;
                    co.m_Wait = Coroutine.Wait.Routine;
                    co.m_Other = other;
                }
                else if (y is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                else co.m_Wait = Coroutine.Wait.NextFrame;
                break;
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            int frame = Time.frameCount;
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                MonoBehaviour o = co.m_Owner;
                if (o.m_Destroyed || o.m_GameObject == null || !o.m_GameObject.activeInHierarchy) { co.m_Done = true; continue; }
                bool ready;
                if (endOfFrame) ready = co.m_Wait == Coroutine.Wait.EndOfFrame && frame >= co.m_Frame;
                else switch (co.m_Wait)
                {
                    case Coroutine.Wait.NextFrame: ready = frame > co.m_Frame; break;
                    case Coroutine.Wait.Seconds: ready = frame > co.m_Frame && Time.time >= co.m_Until; break;
                    case Coroutine.Wait.Async: ready = frame > co.m_Frame && (co.m_Async == null || co.m_Async.isDone); break;
                    case Coroutine.Wait.Routine: ready = co.m_Other == null || co.m_Other.m_Done; break;
                    default: ready = false; break;
                }
                if (ready) Step(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object obj, float delay)
        {
            foreach (KeyValuePair<Object, float> p in s_PendingDestroy)
                if (ReferenceEquals(p.Key, obj)) return;
            s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, delay > 0f ? Time.time + delay : float.NegativeInfinity));
        }

        private static void ProcessDestroys()
        {
            for (int guard = 0; guard < 64; guard++)
            {
                List<Object> due = new List<Object>();
                for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
                    if (s_PendingDestroy[i].Value <= Time.time)
                    {
                        due.Insert(0, s_PendingDestroy[i].Key);
                        s_PendingDestroy.RemoveAt(i);
                    }
                if (due.Count == 0) return;
                foreach (Object o in due) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed || obj.m_BeingDestroyed) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform) Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
            else if (obj is Component c) DestroyComponent(c);
            else if (obj is ScriptableObject so)
            {
                so.m_BeingDestroyed = true;
                if (so.m_EnableCalled) { so.m_EnableCalled = false; Send(so, "OnDisable"); }
                Send(so, "OnDestroy");
                so.m_Destroyed = true;
                s_ScriptableObjects.Remove(so);
            }
            else obj.m_Destroyed = true;
        }

        private static void DestroyGameObject(GameObject go)
        {
            List<GameObject> subtree = new List<GameObject>();
            Collect(go, true, subtree);
            foreach (GameObject g in subtree)
            {
                g.m_BeingDestroyed = true;
                foreach (Component c in g.m_Components) c.m_BeingDestroyed = true;
            }
            if (go.activeInHierarchy) Deactivate(go);
            foreach (GameObject g in subtree)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is Behaviour b && b.m_Awoken) Send(b, "OnDestroy");
            Transform t = go.m_Transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else s_Roots.Remove(go);
            foreach (GameObject g in subtree)
            {
                g.m_Destroyed = true;
                foreach (Component c in g.m_Components)
                {
                    c.m_Destroyed = true;
                    if (c is MonoBehaviour mb) StopCoroutinesOf(mb);
                }
            }
        }

        private static void DestroyComponent(Component c)
        {
            c.m_BeingDestroyed = true;
            if (c is Behaviour b)
            {
                DisableBehaviour(b);
                if (b.m_Awoken) Send(b, "OnDestroy");
            }
            if (c is MonoBehaviour mb) StopCoroutinesOf(mb);
            c.m_GameObject.m_Components.Remove(c);
            c.m_Destroyed = true;
        }
    }
}
