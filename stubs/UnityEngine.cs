/*
 * Stand-in for the Unity engine (UnityEngine): only the members that the plug-in and the example
 * call. Objects, components and transforms form a real hierarchy; Awake, Update, LateUpdate,
 * OnDestroy and coroutines run from EngineLoop.Step, which the host drives once a frame. Meshes,
 * textures and materials keep what is set on them; nothing is drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain C#. Each new GameObject registers as a root.
    /// EngineLoop.Step sends messages found by reflection. Destroy queues objects until Step ends
    /// or FlushDestroy runs. Instantiate rebuilds the tree and copies serialized fields by
    /// reflection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        internal bool m_destroyed;
        internal readonly int m_id = ++_nextId;
        public virtual string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            switch (original)
            {
                case GameObject go:
                    return (T)(Object)GameObject.Clone(go, parent, null, null);
                case Component c:
                    GameObject copy = GameObject.Clone(c.gameObject, parent, null, null);
                    return (T)(Object)copy.GetComponents<Component>().First(x => x.GetType() == c.GetType());
                case Mesh mesh:
                    return (T)(Object)mesh.Copy();
                default:
                    T clone = (T)original.MemberwiseClone();
                    clone.name = original.name + "(Clone)";
                    return clone;
            }
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = GameObject.Clone(source, null, position, rotation);
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.GetComponents<Component>().First(x => x.GetType() == original.GetType());
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) EngineLoop.m_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go: go.DestroyNow(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.m_destroyed = true; break;
            }
        }

        /// <summary>
        /// Empty body: the object is not moved anywhere, unlike Unity, which keeps it alive across
        /// scene loads in a separate scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
    }

    /// The frame loop of the engine: the host calls Step once a frame.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> m_roots = new List<GameObject>();
        internal static readonly List<Object> m_pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (MonoBehaviour b in Live()) b.Call("Update");
            foreach (Coroutine c in m_coroutines.ToArray())
            {
                // An owner that is inactive or disabled only pauses its coroutines until it is
                // active again. In Unity, deactivating the GameObject stops its coroutines, and
                // disabling the behaviour alone does not pause them.
                if (c.m_owner == null || !c.m_owner.isActiveAndEnabled) { if (c.m_owner == null) m_coroutines.Remove(c); continue; }
                c.Tick();
                if (c.m_done) m_coroutines.Remove(c);
            }
            foreach (MonoBehaviour b in Live()) b.Call("LateUpdate");
            foreach (ParticleSystem p in AllLive<ParticleSystem>()) p.Simulate(deltaTime);
            UI.Graphic.RebuildDirty();
            FlushDestroy();
        }

        public static void FlushDestroy()
        {
            while (m_pendingDestroy.Count > 0)
            {
                Object[] pending = m_pendingDestroy.ToArray();
                m_pendingDestroy.Clear();
                foreach (Object o in pending) Object.DestroyImmediate(o);
            }
        }

        /// Every live GameObject, roots first, in creation order.
        public static IEnumerable<GameObject> AllObjects() => m_roots.ToArray().SelectMany(r => r.Tree());

        internal static IEnumerable<T> AllLive<T>() where T : Component =>
            AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        private static IEnumerable<MonoBehaviour> Live() =>
            AllLive<MonoBehaviour>().Where(b => b.enabled && b.m_awoken).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            EngineLoop.m_roots.Add(this);
            foreach (Type t in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(t);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.m_children.ToArray())
                foreach (GameObject g in child.gameObject.Tree()) yield return g;
        }

        /// <summary>
        /// No message is sent on either change, unlike Unity, which calls OnDisable when an object
        /// is deactivated and OnEnable when it is activated.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            if (value) WakeTree();
        }

        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (GameObject g in Tree().ToArray())
                if (g.activeInHierarchy)
                {
                    foreach (MonoBehaviour b in g.m_components.OfType<MonoBehaviour>().ToArray()) b.Wake();
                    foreach (ParticleSystem p in g.m_components.OfType<ParticleSystem>()) p.Wake();
                }
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(transform is RectTransform))
            {
                RectTransform rect = new RectTransform();
                transform.MoveTo(rect);
                m_components[m_components.IndexOf(transform)] = rect;
                rect.m_gameObject = this;
                transform = rect;
                return rect;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            if ((c is UI.Graphic || c is Canvas) && !(transform is RectTransform)) AddComponent(typeof(RectTransform));
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            if (c is ParticleSystem p && activeInHierarchy) p.Wake();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour b && b.m_awoken) b.Call("OnDestroy");
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        internal void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray()) if (!(c is Transform)) RemoveComponent(c);
            m_destroyed = true;
            transform.m_destroyed = true;
            if (transform.parent != null) transform.parent.m_children.Remove(transform);
            EngineLoop.m_roots.Remove(this);
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// Deep copy of the tree: components get the serialized fields of the original, with
        /// references inside the copied tree pointed at their copies.
        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.WakeTree();
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.m_active = original.m_active;
            copy.layer = original.layer;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component c in original.m_components)
            {
                if (c is Transform) continue;
                Component made = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(made);
                map[c] = made;
            }
            foreach (Transform child in original.transform.m_children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool engine = from.GetType().Assembly == typeof(Object).Assembly;
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.Name == "m_gameObject" || f.IsInitOnly) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        value = copy;
                    }
                    f.SetValue(to, value);
                }
            }
        }

        /// <summary>
        /// The name is compared as a whole, unlike Unity, which treats a name containing '/' as a
        /// path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.AllObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public string tag => m_gameObject.tag;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        [NonSerialized] private Transform m_parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal void MoveTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
            other.m_parent = m_parent;
            other.m_children.AddRange(m_children);
            foreach (Transform c in m_children) c.m_parent = other;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = other;
        }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            Quaternion worldRotation = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            else EngineLoop.m_roots.Remove(gameObject);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            else EngineLoop.m_roots.Add(gameObject);
            if (worldPositionStays)
            {
                position = world;
                rotation = worldRotation;
            }
            gameObject.WakeTree();
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 local)
        {
            Vector3 p = localRotation * Vector3.Scale(localScale, local) + localPosition;
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 p = m_parent == null ? world : m_parent.InverseTransformPoint(world);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == other) return true;
            return false;
        }

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;

        /// <summary>
        /// Only Awake is called here. This stub never calls OnEnable or Start, whereas Unity calls
        /// OnEnable after Awake and Start before a behaviour's first Update.
        /// </summary>
        internal void Wake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            Call("Awake");
        }

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            EngineLoop.m_coroutines.Add(c);
            c.Tick();
            if (c.m_done) EngineLoop.m_coroutines.Remove(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_done = true;
            EngineLoop.m_coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineLoop.m_coroutines.Where(c => c.m_owner == this).ToArray()) StopCoroutine(c);
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public class WaitForSecondsRealtime : WaitForSeconds
    {
        public WaitForSecondsRealtime(float seconds) : base(seconds) { }
    }

    /// A running IEnumerator: stepped once a frame, with nested enumerators, coroutines and
    /// waits honoured.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private float m_waitUntil = -1f;
        private Coroutine m_waitFor;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal void Tick()
        {
            if (m_done || Time.time < m_waitUntil || (m_waitFor != null && !m_waitFor.m_done)) return;
            m_waitFor = null;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                if (!top.MoveNext())
                {
                    m_stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    case WaitForSeconds wait: m_waitUntil = Time.time + wait.m_seconds; return;
                    case Coroutine other: m_waitFor = other; return;
                    default: return;
                }
            }
            m_done = true;
        }
    }

    public static class Time
    {
        /// <summary>
        /// timeScale is stored but never applied, so Step advances time and deltaTime unscaled,
        /// unlike Unity, where both are multiplied by timeScale.
        /// </summary>
        public static float time, deltaTime = 0.02f, unscaledTime, realtimeSinceStartup, timeScale = 1f;
        public static int frameCount;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Resources
    {
        /// <summary>
        /// Any path yields a new object named after the path, unlike Unity, which fails for a path
        /// that names no built-in resource.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "", "", "viewblock", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "", "" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | (1 << i));
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Vector3 e = local.extents;
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public class Rigidbody : Component { }
    public class Joint : Component { }

    /// Colliders are tested by their world-space bounding boxes.
    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            EngineLoop.AllLive<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (c.bounds.IntersectRay(origin, dir, out float distance) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = distance, point = origin + dir * distance });
            }
            return hits.ToArray();
        }

        /// <summary>
        /// The orientation argument is ignored and the box is treated as axis-aligned, unlike
        /// Unity, which rotates the box by it.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds box = new Bounds(center, halfExtents * 2f);
            return Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        /// <summary>
        /// Empty body, unlike Unity, which pushes pending transform changes to the physics engine.
        /// Queries here read transforms directly.
        /// </summary>
        public static void SyncTransforms() { }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
        /// <summary>
        /// A new shader is returned for any name, unlike Unity, which returns null when no shader
        /// has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => m_values.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => m_values["_MainTex"] = value; }
        /// <summary>
        /// This is true only for properties already set on this material, unlike Unity, which
        /// checks the properties the shader declares.
        /// </summary>
        public bool HasProperty(string property) => m_values.ContainsKey(property);
        public void SetColor(string property, Color value) => m_values[property] = value;
        public Color GetColor(string property) => m_values.TryGetValue(property, out object c) && c is Color color ? color : Color.clear;
        public void SetFloat(string property, float value) => m_values[property] = value;
        public float GetFloat(string property) => m_values.TryGetValue(property, out object f) && f is float v ? v : 0f;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public void Clear() => m_values.Clear();
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetVector(string name, Vector4 value) => m_values[name] = value;
        public Color GetColor(string name) => m_values.TryGetValue(name, out object c) ? (Color)c : Color.clear;
        public Vector4 GetVector(string name) => m_values.TryGetValue(name, out object v) ? (Vector4)v : default;
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;
        public int appliedCount;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Texture2D.SetPixels: wrong array size");
            m_pixels = (Color[])colors.Clone();
        }

        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
        public void Apply() => appliedCount++;

        /// Copies from RenderTexture.active into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    m_pixels[(destY + y) * width + destX + x] = from.m_pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        internal Color[] m_pixels;
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture.name };
    }

    public class Font : Object { }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Vector2[] m_uv2 = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private int[] m_triangles = new int[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public bool isReadable = true;

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public Vector2[] uv2 { get => (Vector2[])m_uv2.Clone(); set => m_uv2 = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }

        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                if (value.Any(i => i < 0 || i >= m_vertices.Length)) throw new ArgumentException("Mesh.triangles: index out of bounds of the vertices");
                m_triangles = (int[])value.Clone();
            }
        }

        public int vertexCount => m_vertices.Length;
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetUVs(int channel, List<Vector2> list) { if (channel == 0) uv = list.ToArray(); else uv2 = list.ToArray(); }
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                sums[a] += n; sums[b] += n; sums[c] += n;
            }
            m_normals = sums.Select(n => n.normalized).ToArray();
            RecalculateBounds();
        }

        /// <summary>
        /// Empty body: no tangents are computed, unlike Unity.
        /// </summary>
        public void RecalculateTangents() { }

        internal Mesh Copy()
        {
            Mesh copy = (Mesh)MemberwiseClone();
            copy.name = name + "(Clone)";
            return copy;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// The getter returns the shared mesh itself, unlike Unity, which gives the filter its own
        /// copy the first time mesh is read.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        internal MaterialPropertyBlock m_block = new MaterialPropertyBlock();

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] materials
        {
            get
            {
                // A fresh copy of every material is made on every read, unlike Unity, which
                // instantiates them only on the first read and returns the same instances
                // afterwards.
                sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            m_block = new MaterialPropertyBlock();
            foreach (KeyValuePair<string, object> pair in block.m_values) m_block.m_values[pair.Key] = pair.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.Clear();
            foreach (KeyValuePair<string, object> pair in m_block.m_values) block.m_values[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];

        /// <summary>
        /// Vertices and triangles are copied unchanged, with no skinning, unlike Unity, which bakes
        /// the mesh in its current bone pose.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting = true;
        public float time = 1f;
        public Gradient colorGradient = new Gradient();
        public int positionCount;
        public void Clear() => positionCount = 0;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public class LightFlicker : MonoBehaviour { }

    public class AudioClip : Object { }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop is called, unlike Unity, which clears it when a clip
        /// that does not loop ends. No sound is produced.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// A pinhole camera: projects points to screen pixels. Render fills the target with the
    /// background colour, since nothing is drawn.
    public class Camera : Behaviour
    {
        public float fieldOfView = 65f;
        public float nearClipPlane = 0.1f;
        public float farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = Color.black;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        public static Camera main => EngineLoop.AllLive<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");

        private float PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            if (Mathf.Abs(local.z) < 1e-6f) local.z = 1e-6f;
            float scale = PixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(PixelWidth * 0.5f + local.x / local.z * scale, PixelHeight * 0.5f + local.y / local.z * scale, local.z);
        }

        public void Render()
        {
            if (targetTexture == null) return;
            for (int i = 0; i < targetTexture.m_pixels.Length; i++) targetTexture.m_pixels[i] = backgroundColor;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Billboard : MonoBehaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}
