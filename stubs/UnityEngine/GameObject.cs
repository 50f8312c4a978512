// Stand-in for the engine's GameObject: components, activation, layer, tag and scene.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal readonly Transform m_Transform;
        internal bool m_ActiveSelf = true;
        // Only meaningful on a root; children belong to their root's scene.
        internal int m_SceneHandle;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_SceneHandle = SceneManager.ActiveHandle;
            m_Transform = new Transform();
            Attach(m_Transform);
            EngineCore.Register(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity throws a UnityException when
        /// the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                // Reading this from a destroyed GameObject returns false here, where Unity throws
                // a MissingReferenceException.
                return !m_Destroyed;
            }
        }

        public Scene scene => new Scene(m_Transform.root.m_GameObject.m_SceneHandle);

        // Objects of a loaded scene run their messages; assets never do.
        internal bool IsLive => activeInHierarchy && scene.IsValid();

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            EngineCore.ChangeStructure(this, () => m_ActiveSelf = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_Transform;
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (IsLive) EngineCore.Awaken(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.m_GameObject = this;
            m_Components.Add(component);
            EngineCore.Register(component);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t && IsAlive(c)) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && IsAlive(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component is Object o ? IsAlive(o) : component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t && IsAlive(c)) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(m_Transform, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            GameObject go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components)
                if (c is T item && IsAlive(c)) list.Add(item);
            foreach (Transform child in t.m_Children) Collect(child, includeInactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found is Object o ? IsAlive(o) : found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// This stub matches the whole name only, while Unity treats a name containing a slash as a
        /// hierarchy path and walks it down from a root.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineCore.SceneObjects())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }
    }
}
