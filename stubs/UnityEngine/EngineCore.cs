// Stand-in for the engine's native side: the object registry, activation and message dispatch,
// deferred destruction, coroutines and Instantiate's deep copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class EngineCore
    {
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> s_PendingDestroy = new List<(Object, float)>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        internal static readonly Dictionary<string, Object> s_Resources = new Dictionary<string, Object>();
        internal static readonly string[] s_Layers = new string[32];
        private static int s_Sequence;

        static EngineCore() => ResetLayers();

        internal static int NextSequence() => ++s_Sequence;

        internal static void ResetLayers()
        {
            Array.Clear(s_Layers, 0, s_Layers.Length);
            s_Layers[0] = "Default";
            s_Layers[1] = "TransparentFX";
            s_Layers[2] = "Ignore Raycast";
            s_Layers[4] = "Water";
            s_Layers[5] = "UI";
        }

        internal static void Register(GameObject go) => s_GameObjects.Add(go);

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
        }

        /// <summary>Every live object, assets included.</summary>
        internal static List<GameObject> AllObjects()
        {
            var list = new List<GameObject>(s_GameObjects.Count);
            foreach (GameObject go in s_GameObjects)
                if (!go.m_Destroyed) list.Add(go);
            return list;
        }

        /// <summary>Live objects that belong to a loaded scene.</summary>
        internal static List<GameObject> SceneObjects()
        {
            var list = new List<GameObject>(s_GameObjects.Count);
            foreach (GameObject go in s_GameObjects)
                if (!go.m_Destroyed && go.scene.IsValid()) list.Add(go);
            return list;
        }

        internal static List<T> LiveComponents<T>() where T : Component
        {
            var list = new List<T>();
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || !go.IsLive) continue;
                foreach (Component c in go.m_Components)
                    if (c is T t && !c.m_Destroyed) list.Add(t);
            }
            return list;
        }

        // ---- activation ----

        private static void Subtree(Transform t, List<GameObject> into)
        {
            into.Add(t.m_GameObject);
            foreach (Transform child in t.m_Children) Subtree(child, into);
        }

        /// <summary>Runs a structural change and sends the enable/disable messages it causes.</summary>
        internal static void ChangeStructure(GameObject go, Action change)
        {
            var subtree = new List<GameObject>();
            Subtree(go.m_Transform, subtree);
            var before = new bool[subtree.Count];
            for (int i = 0; i < subtree.Count; i++) before[i] = subtree[i].IsLive;
            change();
            for (int i = 0; i < subtree.Count; i++)
            {
                GameObject g = subtree[i];
                if (g.m_Destroyed || before[i] == g.IsLive) continue;
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (!(c is Behaviour b) || c.m_Destroyed) continue;
                    if (g.IsLive) Awaken(b);
                    else Disable(b);
                }
            }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is Behaviour b) || b.m_Destroyed) return;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                b.OnEngineAwake();
            }
            if (b.m_Enabled && !b.m_Destroyed && b.m_GameObject.IsLive && !b.m_EnableCalled) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.m_EnableCalled) return;
            b.m_EnableCalled = true;
            b.OnEngineEnable();
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.m_EnableCalled) return;
            b.m_EnableCalled = false;
            b.OnEngineDisable();
        }

        internal static void MoveToScene(GameObject root, int handle) =>
            ChangeStructure(root, () => root.m_SceneHandle = handle);

        // ---- messages ----

        private static MethodInfo Message(Type type, string name)
        {
            if (s_Messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_Messages[(type, name)] = found;
            return found;
        }

        internal static void Send(MonoBehaviour mb, string name)
        {
            MethodInfo method = Message(mb.GetType(), name);
            if (method == null) return;
            try
            {
                // The result is dropped, so a message declared to return IEnumerator, such as a
                // coroutine Start, only creates its iterator and never runs its body here, while
                // Unity runs such a Start as a coroutine.
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
            }
        }

        internal static void LogException(Exception e) => Debug.LogError(e);

        private static int Order(Type type)
        {
            if (s_Order.TryGetValue(type, out int order)) return order;
            order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            s_Order[type] = order;
            return order;
        }

        /// <summary>Enabled behaviours of live objects, in execution order.</summary>
        private static List<MonoBehaviour> Running()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            var list = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in s_Behaviours)
                if (b.m_EnableCalled && b.m_GameObject.IsLive) list.Add(b);
            list.Sort((a, b) =>
            {
                int c = Order(a.GetType()).CompareTo(Order(b.GetType()));
                // Behaviours with the same execution order run in creation order in this stub,
                // while Unity gives no fixed order among them.
                return c != 0 ? c : a.m_Sequence.CompareTo(b.m_Sequence);
            });
            return list;
        }

        private static void Broadcast(string name)
        {
            foreach (MonoBehaviour b in Running())
            {
                if (b.m_Destroyed || !b.m_EnableCalled) continue;
                if (name != "Start" && !b.m_Started) continue;
                Send(b, name);
            }
        }

        private static void CallStarts()
        {
            foreach (MonoBehaviour b in Running())
            {
                if (b.m_Started || b.m_Destroyed || !b.m_EnableCalled) continue;
                b.m_Started = true;
                Send(b, "Start");
            }
        }

        // ---- frame ----

        internal static void RunFrame(float deltaTime)
        {
            Time.s_Time += deltaTime;
            Time.s_DeltaTime = deltaTime;
            Time.s_UnscaledTime += deltaTime;
            float step = Time.fixedDeltaTime;
            // No catch-up limit applies, so one long frame runs every fixed step that fits into
            // it, while Unity caps this catch-up at Time.maximumDeltaTime.
            while (Time.s_FixedTime + step <= Time.s_Time + 1e-5f)
            {
                Time.s_FixedTime += step;
                Time.s_InFixedStep = true;
                try
                {
                    CallStarts();
                    Broadcast("FixedUpdate");
                    PhysicsWorld.Step(step);
                }
                finally { Time.s_InFixedStep = false; }
            }
            CallStarts();
            Broadcast("Update");
            StepCoroutines();
            AI.NavMeshAgent.UpdateAgents(deltaTime);
            Broadcast("LateUpdate");
            ProcessDestroys();
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float delay) => s_PendingDestroy.Add((obj, Time.time + Math.Max(0f, delay)));

        private static void ProcessDestroys()
        {
            var due = new List<Object>();
            for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
            {
                if (s_PendingDestroy[i].at > Time.s_Time + 1e-5f) continue;
                due.Insert(0, s_PendingDestroy[i].obj);
                s_PendingDestroy.RemoveAt(i);
            }
            foreach (Object obj in due)
                if (Object.IsAlive(obj)) DestroyNow(obj);
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            var subtree = new List<GameObject>();
            Subtree(go.m_Transform, subtree);
            foreach (GameObject g in subtree)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is Behaviour b) Disable(b);
            // Every OnDestroy runs while its siblings are still readable, then all are gone.
            foreach (GameObject g in subtree)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is Behaviour b && b.m_Awoken && !b.m_Destroyed) b.OnEngineDestroy();
            foreach (GameObject g in subtree)
                foreach (Component c in g.m_Components)
                    c.m_Destroyed = true;
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
            go.m_Transform.m_Parent = null;
            foreach (GameObject g in subtree) g.m_Destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                Disable(b);
                if (b.m_Awoken && !b.m_Destroyed) b.OnEngineDestroy();
            }
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
        }

        /// <summary>Destroys every object, assets and kept objects included, with their messages.</summary>
        internal static void DestroyAll()
        {
            foreach (GameObject go in AllObjects())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) DestroyGameObject(go);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_PendingDestroy.Clear();
            s_Coroutines.Clear();
            s_Resources.Clear();
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // This stub runs the routine even when the owner's object is inactive, while Unity
            // logs an error and does not start a coroutine on an inactive object.
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            Advance(co);
            if (!co.m_Done) s_Coroutines.Add(co);
            return co;
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                // Coroutines die with their behaviour or when its object is deactivated.
                if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.IsLive) { co.m_Done = true; continue; }
                if (Time.s_Time < co.m_WaitUntil) continue;
                Advance(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static void Advance(Coroutine co)
        {
            while (co.m_Stack.Count > 0)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    LogException(e);
                    co.m_Done = true;
                    return;
                }
                if (!more) { co.m_Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        co.m_WaitUntil = Time.s_Time + wait.m_Seconds;
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    // Any other yielded value, a Coroutine included, only resumes at the next
                    // frame's coroutine step here, while Unity waits for a yielded Coroutine to
                    // finish before resuming.
                    default:
                        co.m_WaitUntil = 0f;
                        return;
                }
            }
            co.m_Done = true;
        }

        // ---- instantiate ----

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.m_GameObject;
            if (srcRoot == null)
            {
                // MemberwiseClone copies every field, serialized or not, and leaves arrays and
                // other references shared with the original, while Unity's Instantiate of a
                // ScriptableObject copies only serialized data.
                var copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                copy.m_InstanceID = new Object().m_InstanceID;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(GameObject src, GameObject dst)>();
            GameObject dstRoot = CloneTree(srcRoot.m_Transform, null, map, pairs);
            dstRoot.name = srcRoot.name + "(Clone)";
            // The root stays inactive until every component is in place, so Awake sees a complete copy.
            dstRoot.m_ActiveSelf = false;
            var components = new List<(Component src, Component dst)>();
            foreach ((GameObject src, GameObject dst) in pairs)
                foreach (Component c in src.m_Components)
                {
                    if (c is Transform || c.m_Destroyed) continue;
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    dst.Attach(copy);
                    map[c] = copy;
                    components.Add((c, copy));
                }
            foreach ((Component src, Component dst) in components) CopyFields(src, dst, map);

            Transform t = dstRoot.m_Transform;
            // With a position given, it becomes the clone's local position and the parent argument
            // is never applied, while Unity's Instantiate with a position, rotation and parent
            // puts the clone under that parent at that world position.
            if (position.HasValue)
            {
                t.m_LocalPosition = position.Value;
                t.m_LocalRotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null || srcRoot.m_Transform.m_Parent != null)
            {
                Transform src = srcRoot.m_Transform;
                if (worldPositionStays || parent == null)
                {
                    t.m_LocalPosition = src.position;
                    t.m_LocalRotation = src.rotation;
                    t.m_LocalScale = src.lossyScale;
                    if (parent != null) t.SetParent(parent, true);
                }
                else t.SetParent(parent, false);
            }
            if (srcRoot.m_ActiveSelf) dstRoot.SetActive(true);
            return map.TryGetValue(original, out object result) ? (Object)result : dstRoot;
        }

        private static GameObject CloneTree(Transform src, Transform dstParent, Dictionary<object, object> map, List<(GameObject, GameObject)> pairs)
        {
            GameObject s = src.m_GameObject;
            var go = new GameObject(s.name) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
            go.m_ActiveSelf = s.m_ActiveSelf;
            Transform t = go.m_Transform;
            t.m_LocalPosition = src.m_LocalPosition;
            t.m_LocalRotation = src.m_LocalRotation;
            t.m_LocalScale = src.m_LocalScale;
            if (dstParent != null)
            {
                t.m_Parent = dstParent;
                dstParent.m_Children.Add(t);
            }
            map[s] = go;
            map[src] = t;
            pairs.Add((s, go));
            foreach (Transform child in src.m_Children) CloneTree(child, t, map, pairs);
            return go;
        }

        private static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type type = src.GetType(); type != null && type != typeof(Component) && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly) continue;
                    // Engine components copy their whole state; scripts copy what the engine serializes.
                    bool engine = type.Assembly == s_EngineAssembly;
                    if (!engine && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!engine && !Serializable(field.FieldType)) continue;
                    field.SetValue(dst, CopyValue(field.GetValue(src), map));
                }
            }
        }

        private static bool Serializable(Type type)
        {
            // Every value type counts here, including structs without [Serializable] and nullable
            // types, which Unity's serializer leaves out.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return Serializable(type.GetElementType());
            // A List of Lists or an array of arrays passes here, though Unity's serializer skips
            // such nested collections.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(type.GetGenericArguments()[0]);
            return type.IsSerializable && !(type.Namespace ?? "").StartsWith("System");
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType:
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
                }
            }
            Type type = value.GetType();
            if (type.IsValueType || !type.IsSerializable) return value;
            // Because the map is keyed by reference, two fields sharing one plain object still
            // share one copy, while Unity's default serialization gives each field its own copy.
            if (map.TryGetValue(value, out object done)) return done;
            object clone = Activator.CreateInstance(type, true);
            map[value] = clone;
            CopyFields(value, clone, map);
            return clone;
        }
    }
}
