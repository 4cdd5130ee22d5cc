// Stand-in for the Unity engine: GameObject, Component, Behaviour and MonoBehaviour, with the
// component look-ups and the script messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;
        internal bool m_DontDestroyOnLoad;

        // A RectTransform (or other Transform) in the list replaces the plain Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (Type type in components)
            {
                if (typeof(Transform).IsAssignableFrom(type))
                {
                    transformType = type;
                }
            }
            CreateTransform(transformType);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        // For Instantiate: no components yet, no messages sent.
        internal GameObject(string name, Type transformType, bool active)
        {
            this.name = name;
            m_ActiveSelf = active;
            CreateTransform(transformType);
        }

        private void CreateTransform(Type transformType)
        {
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_GameObject = this;
            m_Components.Add(t);
            transform = t;
        }

        public Transform transform { get; private set; }

        /// <summary>
        /// Any int is kept here, whereas Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.m_Parent;
                return m_ActiveSelf && (parent is null || parent.m_GameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
            {
                return;
            }
            m_ActiveSelf = value;
            SyncTree();
        }

        // Sends the messages due after this object's activity changed (deferred Awakes, OnEnable, OnDisable).
        internal void SyncTree()
        {
            if (m_Destroyed)
            {
                return;
            }
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    mb.SyncLifecycle();
                }
            }
            foreach (Transform child in transform.m_Children.ToArray())
            {
                child.m_GameObject.SyncTree();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Awake runs at once when the object is active in the hierarchy, else when it first becomes so.
        public Component AddComponent(Type componentType)
        {
            // No [RequireComponent] types are added alongside the new component here, whereas
            // Unity's AddComponent adds them.
            Component c = AddComponentCore(componentType);
            if (c is MonoBehaviour mb)
            {
                mb.SyncLifecycle();
            }
            return c;
        }

        internal Component AddComponentCore(Type type)
        {
            if (m_Destroyed)
            {
                throw new InvalidOperationException("The GameObject " + name + " has been destroyed.");
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in m_Components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        // Self first, then the children depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_Components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            foreach (Transform child in transform.m_Children)
            {
                child.m_GameObject.CollectInChildren(found, includeInactive);
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        // Self first, then each parent.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !(t is null); t = t.m_Parent)
            {
                if (!t.m_GameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        // Detached from its parent, then it, its components and its children are gone.
        internal override void DestroyNow()
        {
            Transform parent = transform.m_Parent;
            if (!(parent is null))
            {
                parent.m_Children.Remove(transform);
                transform.m_Parent = null;
            }
            DestroyTree();
        }

        private void DestroyTree()
        {
            foreach (Component c in m_Components.ToArray())
            {
                c.Teardown();
            }
            foreach (Transform child in transform.m_Children.ToArray())
            {
                child.m_GameObject.DestroyTree();
            }
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject.transform;

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        public bool TryGetComponent<T>(out T component)
        {
            return m_GameObject.TryGetComponent(out component);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_GameObject.GetComponentInParent<T>();
        }

        // Destroying a component takes it off its GameObject; a Transform goes only with its GameObject.
        internal override void DestroyNow()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy the Transform of " + name + "; destroy the GameObject instead.");
                return;
            }
            m_GameObject.m_Components.Remove(this);
            Teardown();
        }

        internal virtual void Teardown()
        {
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if (this is MonoBehaviour mb)
                {
                    mb.SyncLifecycle();
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        private bool m_Started;
        private bool m_OnEnabled;

        // Awake once the GameObject is active in the hierarchy, then OnEnable/OnDisable as the
        // component comes to run or stops.
        internal void SyncLifecycle()
        {
            if (m_Destroyed)
            {
                return;
            }
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                Messages.Send(this, "Awake");
                if (m_Destroyed)
                {
                    return;
                }
                active = m_GameObject.activeInHierarchy;
            }
            bool running = active && enabled && m_Awoken;
            if (running != m_OnEnabled)
            {
                m_OnEnabled = running;
                Messages.Send(this, running ? "OnEnable" : "OnDisable");
            }
        }

        // One frame's turn: Start the first time, then Update.
        internal void Tick()
        {
            if (!m_Started)
            {
                m_Started = true;
                Messages.Send(this, "Start");
                if (m_Destroyed || !isActiveAndEnabled)
                {
                    return;
                }
            }
            Messages.Send(this, "Update");
        }

        internal override void Teardown()
        {
            if (m_OnEnabled)
            {
                m_OnEnabled = false;
                Messages.Send(this, "OnDisable");
            }
            if (m_Awoken)
            {
                Messages.Send(this, "OnDestroy");
            }
            MarkDestroyed();
        }
    }

    // Calls a script's message method (private or public, no parameters, found through the class
    // hierarchy); as in Unity, an exception is logged and the engine goes on.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Send(MonoBehaviour target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                // The return value is dropped, so a Start or other message written as an
                // IEnumerator never runs its body here, whereas Unity would run it as a coroutine.
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out MethodInfo method))
            {
                return method;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
            {
                method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            }
            s_Methods[(type, name)] = method;
            return method;
        }
    }
}
