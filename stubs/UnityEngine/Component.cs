// Stand-in for the engine's Component, Behaviour and MonoBehaviour (messages, enabled state,
// coroutines with WaitForSeconds).
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        // True between the engine's enable and disable calls.
        [NonSerialized] internal bool m_EnableCalled;
        [NonSerialized] internal bool m_Awoken;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject == null || !m_GameObject.IsLive || !m_Awoken) return;
                if (value) EngineCore.Enable(this);
                else EngineCore.Disable(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.IsLive && m_EnableCalled;

        // Engine-side hooks for built-in behaviours (agents, lights); MonoBehaviour sends messages.
        internal virtual void OnEngineEnable() { }
        internal virtual void OnEngineDisable() { }
        internal virtual void OnEngineAwake() { }
        internal virtual void OnEngineDestroy() { }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal readonly int m_Sequence = EngineCore.NextSequence();

        public Coroutine StartCoroutine(IEnumerator routine) => EngineCore.StartCoroutine(this, routine);

        internal override void OnEngineAwake() => EngineCore.Send(this, "Awake");
        internal override void OnEngineEnable() => EngineCore.Send(this, "OnEnable");
        internal override void OnEngineDisable() => EngineCore.Send(this, "OnDisable");
        internal override void OnEngineDestroy() => EngineCore.Send(this, "OnDestroy");
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly System.Collections.Generic.Stack<IEnumerator> m_Stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal float m_WaitUntil;
        internal bool m_Done;
    }
}
