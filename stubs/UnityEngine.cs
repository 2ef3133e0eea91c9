// Stand-in for UnityEngine's object model, frame loop, time and input: only what this plug-in calls, in plain form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        [NonSerialized] readonly int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => instanceId;
        static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored and assets are destroyed too; Unity refuses to destroy
        /// an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the root of any object's hierarchy; Unity applies DontDestroyOnLoad only to
            // root game objects and ignores others with a warning.
            if (go) go.transform.root.gameObject.sceneHandle = Scene.DontDestroyOnLoadHandle;
        }
        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var sourceGo = original as GameObject ?? ((Component)original).gameObject;
                var copy = Cloning.CopyHierarchy(sourceGo, parent, worldStays, position, rotation);
                if (original is GameObject) return copy.Item1;
                return copy.Item2[(Component)original];
            }
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            Cloning.CopyFields(original, clone, null, original.GetType().Assembly == typeof(Object).Assembly);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.Live().Where(g => g.activeInHierarchy).SelectMany(g => g.Objects<T>()).ToArray();
    }

    /// <summary>Copies objects the way Instantiate does: engine objects keep all their state, script fields that Unity serializes are copied, and references into the copied hierarchy point at the copy.</summary>
    static class Cloning
    {
        internal static Tuple<GameObject, Dictionary<Component, Component>> CopyHierarchy(GameObject source, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var components = new Dictionary<Component, Component>();
            var pending = new List<Tuple<Component, Component>>();
            GameObject Make(GameObject src, GameObject dstParent)
            {
                var go = new GameObject(src.name, src.transform is RectTransform) { layer = src.layer, tag = src.tag };
                go.activeSelfField = src.activeSelf;
                map[src] = go; map[src.transform] = go.transform; components[src.transform] = go.transform;
                pending.Add(Tuple.Create((Component)src.transform, (Component)go.transform));
                if (dstParent) go.transform.AttachTo(dstParent.transform);
                foreach (var c in src.components.ToArray())
                {
                    if (c is Transform || c.destroyed) continue;
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    map[c] = copy; components[c] = copy;
                    go.components.Add(copy); copy.gameObjectField = go;
                    if (copy is Behaviour b) Engine.Register(b);
                    pending.Add(Tuple.Create(c, copy));
                }
                foreach (Transform child in src.transform.children.ToArray()) if (!child.gameObject.destroyed) Make(child.gameObject, go);
                return go;
            }
            var root = Make(source, null);
            root.name = source.name + "(Clone)";
            foreach (var pair in pending) CopyFields(pair.Item1, pair.Item2, map, pair.Item1.GetType().Assembly == typeof(Object).Assembly);
            var t = root.transform;
            t.localPosition = source.transform.localPosition; t.localRotation = source.transform.localRotation; t.localScale = source.transform.localScale;
            if (parent)
            {
                if (worldStays) t.SetParent(parent, true);
                else t.AttachTo(parent);
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            root.Wake();
            return Tuple.Create(root, components);
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var fields)) return fields;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && !f.IsInitOnly));
                return fieldCache[type] = list.ToArray();
            }
        }
        static bool UnitySerialized(FieldInfo f) => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType);
        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsGenericType) return false;
            return t.IsValueType || t.IsSerializable || t.Assembly == typeof(Object).Assembly && !t.IsInterface;
        }

        /// <summary>Engine types copy every field they own; script types copy only fields Unity would serialize and keep their initial values otherwise.</summary>
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool engine)
        {
            foreach (var f in Fields(from.GetType()))
            {
                bool engineField = f.DeclaringType.Assembly == typeof(Object).Assembly;
                if (!engineField && !UnitySerialized(f)) continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || depth > 8) return value;
            if (value is Object obj) return map != null && map.TryGetValue(obj, out var mapped) ? mapped : obj;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(CopyValue(item, map, depth + 1));
                return copy;
            }
            if (type.IsGenericType || !type.IsValueType && !type.IsSerializable && type.Assembly != typeof(Object).Assembly) return value;
            var clone = FormatterServices.GetUninitializedObject(type);
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(clone, CopyValue(f.GetValue(value), map, depth + 1));
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> all = new List<GameObject>();
        internal static IEnumerable<GameObject> Live() { lock (all) return all.Where(g => !g.destroyed).ToArray(); }
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfField = true;
        [NonSerialized] internal int sceneHandle = Scene.ActiveHandle;
        [NonSerialized] internal bool asset;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
        {
            foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            var t = rect ? new RectTransform() : new Transform();
            t.gameObjectField = this;
            components.Add(t);
            lock (all) all.Add(this);
        }
        /// <summary>A prefab the game ships: never in a scene, so nothing on it wakes.</summary>
        internal static GameObject Asset(string name) { var go = new GameObject(name, false) { asset = true, sceneHandle = 0 }; return go; }

        public Transform transform => (Transform)components[0];
        public Scene scene => new Scene { handle = transform.root.gameObject.sceneHandle };
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parent ? transform.parent.gameObject.activeInHierarchy : !asset);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform) return transform;
                var rect = new RectTransform(); rect.gameObjectField = this;
                rect.CopyFrom(transform); components[0] = rect;
                return rect;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectField = this;
            components.Add(c);
            if (c is Behaviour b) Engine.Added(b);
            return c;
        }

        internal IEnumerable<T> Objects<T>() => components.Where(c => !c.destroyed).OfType<T>();
        public T GetComponent<T>() => Objects<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Objects<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Descend(includeInactive).SelectMany(g => g.Objects<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descend(includeInactive).SelectMany(g => g.Objects<T>()).ToArray();
        /// <summary>
        /// Climbs through inactive ancestors too; Unity by default returns only components on
        /// active game objects.
        /// </summary>
        public T GetComponentInParent<T>() => Ascend().SelectMany(g => g.Objects<T>()).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ascend().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Objects<T>()).ToArray();

        internal IEnumerable<GameObject> Descend(bool includeInactive)
        {
            if (destroyed || !includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Descend(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Ascend() { for (var t = transform; t; t = t.parent) yield return t.gameObject; }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
                return Live().Where(g => !g.transform.parent && g.activeInHierarchy).Select(g => g.transform.Find(name.Substring(name.IndexOf('/') + 1)) is Transform t && g.name == name.Substring(0, name.IndexOf('/')) ? t.gameObject : null).FirstOrDefault(g => g && g.activeInHierarchy);
            return Live().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        /// <summary>Runs Awake and OnEnable on a hierarchy that has just become active.</summary>
        internal void Wake() { if (activeInHierarchy) Engine.ActiveChanged(this, true); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in Enumerable.Reverse(components.ToArray()))
            {
                if (c is Behaviour b) Engine.Removed(b, wasActive);
                c.destroyed = true;
            }
            if (transform.parent) transform.parent.children.Remove(transform);
            destroyed = true;
            lock (all) all.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectField;
        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField?.transform;
        public override string name { get => gameObjectField ? gameObjectField.name : base.name; set { if (gameObjectField) gameObjectField.name = value; } }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform destroys its whole game object here; Unity does not permit
            // destroying a Transform and logs an error instead.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is Behaviour b) Engine.Removed(b, gameObject.activeInHierarchy);
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool awoken, started, enabledNotified;
        bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set { if (enabledField == value) return; enabledField = value; Engine.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled => !destroyed && enabledField && gameObject && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction { internal bool done; internal IEnumerator routine; internal MonoBehaviour owner; }
    public class YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy) throw new InvalidOperationException("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            return Engine.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            // Awake and OnEnable are not called here, unlike Unity's CreateInstance.
            o.name = "";
            return o;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Returns components and game objects, inactive ones included, but no ScriptableObjects or
        /// other assets, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => GameObject.Live().SelectMany(g => g.Objects<T>()).Concat(GameObject.Live().OfType<T>()).ToArray();
    }

    public static class Debug
    {
        public static void LogError(object message) { Engine.Errors.Add(message?.ToString()); Console.WriteLine("[Unity error] " + message); }
        public static void LogException(Exception exception) => LogError(exception);
    }

    public static class Time
    {
        internal static bool inFixed;
        internal static float timeField, fixedTimeField, unscaledTimeField, frameDelta;
        public static float timeScale { get; set; } = 1f;
        public static float time => inFixed ? fixedTimeField : timeField;
        public static float fixedTime => fixedTimeField;
        public static float unscaledTime => unscaledTimeField;
        /// <summary>
        /// Advances only by FrameSeconds per simulated frame, not with wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTimeField;
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta * timeScale;
        public static float unscaledDeltaTime => frameDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public struct LayerMask
    {
        int mask;
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int m) => new LayerMask { mask = m };
        /// <summary>
        /// Layer names are fixed here; Unity takes them from the project's tag and layer settings.
        /// </summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Ragdoll", "", "", "World", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
    }

    /// <summary>The engine's player loop for the host and the tests: frames, fixed steps, messages, coroutines and deferred destruction.</summary>
    public static class Engine
    {
        public static readonly List<string> Errors = new List<string>();
        public static float FrameSeconds = 1f / 60f;
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Tuple<Object, float>> doomed = new List<Tuple<Object, float>>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static readonly object gate = new object();

        static MethodInfo Message(Type type, string name)
        {
            lock (messages)
            {
                if (!messages.TryGetValue(type, out var map)) messages[type] = map = new Dictionary<string, MethodInfo>();
                if (map.TryGetValue(name, out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return map[name] = m;
            }
        }
        static int Order(Type type)
        {
            lock (orders)
            {
                if (!orders.TryGetValue(type, out var o)) orders[type] = o = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                return o;
            }
        }
        /// <summary>Calls a message on a behaviour; an exception is logged, as Unity does, and the loop goes on.</summary>
        internal static void Send(Behaviour b, string name)
        {
            var m = Message(b.GetType(), name);
            if (m == null) return;
            // A message that returns IEnumerator, such as a coroutine Start, only creates the
            // iterator here and none of its body runs, whereas Unity starts it as a coroutine.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Register(Behaviour b) { lock (gate) behaviours.Add(b); }
        internal static void Added(Behaviour b)
        {
            Register(b);
            if (b.gameObject.activeInHierarchy) { Awake(b); Enable(b); }
        }
        static void Awake(Behaviour b) { if (b.awoken || b.destroyed) return; b.awoken = true; Send(b, "Awake"); }
        static void Enable(Behaviour b)
        {
            if (b.destroyed || b.enabledNotified || !b.isActiveAndEnabled) return;
            b.enabledNotified = true; Send(b, "OnEnable");
        }
        static void Disable(Behaviour b)
        {
            if (!b.enabledNotified) return;
            b.enabledNotified = false; Send(b, "OnDisable");
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.gameObject || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) { Awake(b); Enable(b); } else Disable(b);
        }
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            var list = go.Descend(true).Where(g => g.activeInHierarchy == nowActive).SelectMany(g => g.components.OfType<Behaviour>()).ToArray();
            if (nowActive)
            {
                foreach (var b in list) { if (!b.destroyed && b.gameObject.activeInHierarchy) { Awake(b); Enable(b); } }
            }
            else
            {
                foreach (var b in list) Disable(b);
                lock (gate) foreach (var c in coroutines) if (c.owner && !c.owner.gameObject.activeInHierarchy) c.done = true;
            }
        }
        internal static void Removed(Behaviour b, bool wasActive)
        {
            if (wasActive) Disable(b);
            if (b.awoken) Send(b, "OnDestroy");
            lock (gate) { behaviours.Remove(b); foreach (var c in coroutines) if (c.owner == b) c.done = true; }
        }
        internal static void ScheduleDestroy(Object obj, float delay) { lock (gate) doomed.Add(Tuple.Create(obj, Time.timeField + delay)); }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = owner };
            lock (gate) coroutines.Add(c);
            Step(c);
            return c;
        }

        // What each running coroutine waits on: a nested routine, a frame or another coroutine.
        static readonly Dictionary<Coroutine, Stack<IEnumerator>> stacks = new Dictionary<Coroutine, Stack<IEnumerator>>();
        static readonly Dictionary<Coroutine, object> waits = new Dictionary<Coroutine, object>();
        static readonly Dictionary<Coroutine, int> waitFrames = new Dictionary<Coroutine, int>();
        static void Step(Coroutine c)
        {
            if (!stacks.TryGetValue(c, out var stack)) { stack = new Stack<IEnumerator>(); stack.Push(c.routine); stacks[c] = stack; }
            while (!c.done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; break; }
                if (!moved) { stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waitFrames[c] = Time.frameCount;
                waits[c] = current;
                return;
            }
            c.done = true;
        }
        static bool Ready(Coroutine c)
        {
            waits.TryGetValue(c, out var w);
            if (waitFrames.TryGetValue(c, out var frame) && frame == Time.frameCount) return false;
            // Any yielded value other than an IEnumerator or a Coroutine, such as null or a
            // YieldInstruction, resumes on the next frame; Unity's WaitForSeconds and
            // WaitForFixedUpdate instead wait for their time or step.
            return !(w is Coroutine other) || other.done;
        }
        static void RunCoroutines()
        {
            Coroutine[] list;
            lock (gate) list = coroutines.ToArray();
            foreach (var c in list)
            {
                if (c.done || !Ready(c)) continue;
                waits.Remove(c);
                Step(c);
            }
            lock (gate)
            {
                foreach (var c in coroutines.Where(x => x.done).ToArray()) { stacks.Remove(c); waits.Remove(c); waitFrames.Remove(c); }
                coroutines.RemoveAll(x => x.done);
            }
        }

        static Behaviour[] Active(string message)
        {
            Behaviour[] list;
            lock (gate) list = behaviours.ToArray();
            // Scripts with the same execution order run in creation order here; Unity guarantees
            // no order between them.
            return list.Where(b => Message(b.GetType(), message) != null).OrderBy(b => Order(b.GetType())).ThenBy(b => b.GetInstanceID()).ToArray();
        }
        static void Call(string message)
        {
            foreach (var b in Active(message))
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.started && message != "Start") continue;
                Send(b, message);
            }
        }
        static void StartAll()
        {
            Behaviour[] list;
            lock (gate) list = behaviours.ToArray();
            foreach (var b in list.OrderBy(b => Order(b.GetType())).ThenBy(b => b.GetInstanceID()))
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
        }

        /// <summary>Called once a frame for each enabled camera before it would render.</summary>
        public static Action RenderStep;

        /// <summary>One frame: fixed steps, Update, coroutines, LateUpdate, the render step, then deferred destruction.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.frameDelta = FrameSeconds;
            Time.unscaledTimeField += FrameSeconds;
            Time.timeField += FrameSeconds * Time.timeScale;
            StartAll();
            bool stepped = false;
            // Fixed steps catch up without a cap, while Unity limits the catch-up by
            // Time.maximumDeltaTime.
            while (Time.fixedTimeField + Time.fixedDeltaTime <= Time.timeField + 1e-5f)
            {
                stepped = true;
                Time.fixedTimeField += Time.fixedDeltaTime;
                Time.inFixed = true;
                try { StartAll(); Call("FixedUpdate"); }
                finally { Time.inFixed = false; }
            }
            StartAll();
            Call("Update");
            RunCoroutines();
            Call("LateUpdate");
            RenderStep?.Invoke();
            Input.EndFrame(stepped);
            Tuple<Object, float>[] due;
            lock (gate) { due = doomed.Where(d => d.Item2 <= Time.timeField).ToArray(); foreach (var d in due) doomed.Remove(d); }
            // Objects are destroyed after the render step here; Unity destroys them after the
            // Update loop but before rendering.
            foreach (var d in due) if (d.Item1) d.Item1.DestroyNow();
        }
        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }
        public static void Seconds(float seconds) { float end = Time.unscaledTimeField + seconds - 1e-4f; while (Time.unscaledTimeField < end) Frame(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keys pressed or held by the host or a test; a press is seen for one frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static void Hold(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
        public static void Press(KeyCode key) { Hold(key); pressed.Add(key); }
        public static void ReleaseAll() { foreach (var k in held.ToArray()) Release(k); }
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        /// <summary>A press is held until a fixed step has seen it, so physics-step input never misses it.</summary>
        internal static void EndFrame(bool fixedStepped)
        {
            down.Clear();
            if (!fixedStepped) return;
            foreach (var k in pressed) held.Remove(k);
            pressed.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal const int ActiveHandle = 1, DontDestroyOnLoadHandle = 2;
        internal int handle;
        public bool IsValid() => handle != 0;
    }
}
