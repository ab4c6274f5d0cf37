// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform and RectTransform, with destroyed objects reading as null, deferred
// Destroy and Instantiate copying a whole tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private readonly int id = ++lastId;
        [NonSerialized] private string objectName = string.Empty;

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => id;

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => id;

        public static void Destroy(Object obj)
        {
            if (obj && !World.pendingDestroy.Contains(obj)) World.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // This marks the whole root tree even when called on a child. Unity only honours
            // DontDestroyOnLoad for root objects and logs a warning for any other.
            if (go) go.transform.root.gameObject.sceneField = SceneManager.dontDestroyOnLoad;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only GameObjects and components are accepted here. Unity also clones other objects,
            // such as ScriptableObjects.
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only GameObjects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            var copy = World.CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => World.Find(type, false).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => (T)World.Find(typeof(T), false).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool active = true;
        [NonSerialized] internal Scene sceneField;

        public GameObject(string name, params Type[] components) : this(name, SceneManager.GetActiveScene(), components) { }

        internal GameObject(string name, Scene scene, params Type[] types)
        {
            this.name = name;
            sceneField = scene;
            World.objects.Add(this);
            var transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.owner = this;
            components.Add(transform);
            foreach (var type in types)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject.sceneField;
        internal bool isAsset => !scene.IsValid();

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Deactivating sends nothing, and reactivating only wakes components that were never
            // awoken, so each component gets OnEnable once. Unity sends OnDisable on deactivation
            // and OnEnable on every activation.
            if (value) World.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = World.Create(type, this);
            if (activeInHierarchy && !isAsset) World.Awake(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            World.Collect(this, includeInactive, list);
            return list.ToArray();
        }

        /// <summary>
        /// This walks up the parents whatever their active state. Unity's default overload skips
        /// components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        [NonSerialized] internal bool awoken, started;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field here, so toggling it sends no OnEnable or OnDisable. Unity sends
        /// them when enabled changes on an active object.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => World.StartCoroutine(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        [NonSerialized] internal Transform parentField;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Transform parent => parentField;
        public Transform root => parentField == null ? this : parentField.root;

        public Vector3 position
        {
            // Only the parent's world position is added; its rotation and scale are ignored,
            // though Unity's Transform applies both.
            get => parentField == null ? localPosition : parentField.position + localPosition;
            set => localPosition = parentField == null ? value : value - parentField.position;
        }

        /// <summary>
        /// This is the same as localRotation here, with no parent rotation folded in, unlike Unity.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            var scene = gameObject.scene;
            parentField?.children.Remove(this);
            parentField = newParent;
            if (newParent != null) newParent.children.Add(this);
            else gameObject.sceneField = scene;
            // Only the position is kept here. With worldPositionStays, Unity also keeps the world
            // rotation and scale.
            if (worldPositionStays) position = world;
            World.Wake(gameObject);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public int GetSiblingIndex() => parentField == null ? 0 : parentField.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentField == null) return;
            parentField.children.Remove(this);
            parentField.children.Insert(Math.Max(0, Math.Min(index, parentField.children.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal float resumeAt;
        internal int steppedFrame;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // The engine's side: live objects, messages, cloning, the frame loop and coroutines.
    internal static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static Component Create(Type type, GameObject go)
        {
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) || type == typeof(Canvas))
                MakeRect(go);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = go;
            go.components.Add(c);
            return c;
        }

        // UI components live on a RectTransform, as in the engine.
        private static void MakeRect(GameObject go)
        {
            var t = go.transform;
            if (t is RectTransform) return;
            var rect = new RectTransform { owner = go, localPosition = t.localPosition, localRotation = t.localRotation, localScale = t.localScale };
            rect.parentField = t.parentField;
            if (t.parentField != null) t.parentField.children[t.parentField.children.IndexOf(t)] = rect;
            foreach (var child in t.children) { child.parentField = rect; rect.children.Add(child); }
            go.components[0] = rect;
        }

        internal static bool Send(Component c, string message)
        {
            var type = c.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return false;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        internal static void Awake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
        }

        // Awake for every component of an active tree that hasn't had it yet.
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy || go.isAsset) return;
            foreach (var c in go.components.ToList()) Awake(c);
            foreach (var child in go.transform.children.ToList()) Wake(child.gameObject);
        }

        internal static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }

        internal static IEnumerable<Object> Find(Type type, bool all)
        {
            foreach (var go in objects.ToList())
            {
                if (go.destroyed || !all && (go.isAsset || !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components.ToList())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyComponent(c);
                go.destroyed = true;
                go.transform.parentField?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.owner.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            // Only OnDestroy is sent here. Unity sends OnDisable first to an enabled behaviour on
            // an active object.
            if (c.awoken && !c.owner.isAsset) Send(c, "OnDestroy");
            c.destroyed = true;
            coroutines.RemoveAll(r => r.owner == c);
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component, Component)>();
            var copy = CloneObjects(source, null, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, from.GetType(), map);
            return copy;
        }

        private static GameObject CloneObjects(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, SceneManager.GetActiveScene(), source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.active = source.active;
            map[source] = go;
            if (parent != null) { go.transform.parentField = parent; parent.children.Add(go.transform); }
            foreach (var c in source.components)
            {
                if (c.destroyed) continue;
                var to = c is Transform ? go.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                if (!(c is Transform)) { to.owner = go; go.components.Add(to); }
                map[c] = to;
                pairs.Add((c, to));
            }
            foreach (var child in source.transform.children) CloneObjects(child.gameObject, go.transform, map, pairs);
            return go;
        }

        // Copies what the engine serialises: public fields and [SerializeField] ones, deeply.
        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serializable(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface) return false;
            // Arrays and lists are never copied, so a clone keeps its constructor's default for
            // them. Unity serialises arrays and List<T> of serialisable element types and copies
            // them.
            if (t.IsArray || typeof(IList).IsAssignableFrom(t)) return false;
            return t.IsValueType || t.IsSerializable || typeof(Events.UnityEventBase).IsAssignableFrom(t);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            // A fresh empty event replaces the original here, dropping the persistent listeners
            // that Unity copies with the clone.
            if (value is Events.UnityEventBase) return Activator.CreateInstance(t);
            var result = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            CopyFields(value, result, t, map);
            return result;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            Step(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            co.steppedFrame = Time.frameCount;
            try { co.done = !co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); co.done = true; }
            if (!co.done && co.routine.Current is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
        }

        internal static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            var behaviours = Find(typeof(MonoBehaviour), false).Cast<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (var b in behaviours)
                if (!b.started && b) { b.started = true; Send(b, "Start"); }
            // FixedUpdate runs once per frame here, with the frame's step. Unity runs it on a
            // fixed timestep, zero or several times a frame. Unity also sends LateUpdate after
            // Update, which is never sent here.
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled) Send(b, "FixedUpdate");
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled) Send(b, "Update");
            foreach (var co in coroutines.ToList())
            {
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; coroutines.Remove(co); continue; }
                if (co.steppedFrame == Time.frameCount || Time.time < co.resumeAt) continue;
                Step(co);
                if (co.done) coroutines.Remove(co);
            }
            // A Destroy asked for during this pass (an OnDestroy's) is carried out in it too.
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToList();
                pendingDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }
    }
}
