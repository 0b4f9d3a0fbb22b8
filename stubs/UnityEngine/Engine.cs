// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, ScriptableObject, Time, coroutines and scenes. Written from the
// callers in src/; Engine is the stand-in's own driver that runs a frame the way the engine would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int nextId;
        int id;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { id = ++nextId; Engine.live.Add(this); }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b)
        {
            bool da = Dead(a), db = Dead(b);
            if (da || db) return da && db;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroy takes effect at once here, with OnDisable and OnDestroy run inside the call;
        /// Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => Engine.Destroy(obj);
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) { Engine.Destroy(obj); return; }
            Engine.Later(Time.time + t, () => Engine.Destroy(obj));
        }
        public static void DontDestroyOnLoad(Object target)
        {
            // A child object marks its whole root as kept here; Unity only accepts root objects
            // and warns for others.
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored: the copy always keeps its local values under the parent,
        /// as when Unity is passed false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = (T)Engine.Clone(original, null);
            (c as GameObject ?? (c as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var c = (T)Engine.Clone(original, parent);
            (c as GameObject ?? (c as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return c;
        }
        public static Object Instantiate(Object original) => Engine.Clone(original, null);

        public static T FindObjectOfType<T>() where T : Object => Engine.Find(typeof(T), false).Cast<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).Cast<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Engine.Find(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Engine.Find(type, false).ToArray();
        /// <summary>
        /// sortMode is ignored; results always come in instance-id order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        internal Object CloneShallow()
        {
            var c = (Object)MemberwiseClone();
            c.id = ++nextId; c.destroyed = false;
            Engine.live.Add(c);
            return c;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only constructs the instance; unlike Unity, no Awake or OnEnable is called on the new
        /// ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool active = true, keep;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene => keep ? new Scene("DontDestroyOnLoad") : SceneManager.GetActiveScene();
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            foreach (var t in components) AddComponent(t);
        }
        internal void SetTransform(Transform t) => transform = t;

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }
        public bool CompareTag(string t) => tag == t;

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (object)component is Object o && o; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type, false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform.children.ToList())
                foreach (var g in ch.gameObject.Tree(includeInactive)) yield return g;
        }

        /// <summary>
        /// The options argument is ignored, so a missing receiver is never reported, unlike Unity
        /// with RequireReceiver.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in components.ToList()) Engine.Call(c, methodName, value);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var root in Engine.Roots().Where(g => g.name == parts[0] && g.activeInHierarchy))
                {
                    var t = root.transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Engine.Live<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.Live<GameObject>().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            // Cylinder, Plane and Quad get a BoxCollider here; Unity gives the cylinder a
            // CapsuleCollider and the plane and quad a MeshCollider.
            g.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : type == PrimitiveType.Capsule ? typeof(CapsuleCollider) : typeof(BoxCollider));
            return g;
        }
    }

    public class Component : Object
    {
        GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public new string name { get => go?.name; set { if (go != null) go.name = value; } }
        public string tag { get => go?.tag; set => go.tag = value; }
        internal virtual void Attach(GameObject g) { go = g; g.components.Add(this); }
        public bool CompareTag(string t) => go != null && go.tag == t;
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => go.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(methodName, value, options);
        internal void Rebind(GameObject g) => go = g;
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (gameObject != null && gameObject.activeInHierarchy && Engine.IsAwake(this))
                    Engine.Call(this, value ? "OnEnable" : "OnDisable", null);
            }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waiting;
        internal float waitUntil;
        internal bool done;
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> p;
        public WaitUntil(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => !p();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> p;
        public WaitWhile(Func<bool> predicate) { p = predicate; }
        public override bool keepWaiting => p();
    }
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Always done at once with progress 1, whereas a Unity operation can take frames to
        /// finish.
        /// </summary>
        public bool isDone => true;
        public float progress => 1f;
        public event Action<AsyncOperation> completed { add => value(this); remove { } }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
        public Coroutine StartCoroutine(string methodName)
            => StartCoroutine((IEnumerator)GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null));
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Engine.routines.Where(c => c.owner == this && c.stack.Contains(routine))) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in Engine.routines.Where(c => c.owner == this)) c.done = true; }
        public void Invoke(string methodName, float time) => Engine.Later(Time.time + time, () => { if (this) Engine.Call(this, methodName, null); });
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        public bool hasChanged { get; set; }

        internal override void Attach(GameObject g) { base.Attach(g); }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Only position and rotation are restored; Unity also adjusts localScale to keep the
            // world scale.
            if (worldPositionStays) { position = wp; rotation = wr; }
            hasChanged = true;
            if (was != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, !was);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => localPos; set { localPos = value; hasChanged = true; } }
        public Quaternion localRotation { get => localRot; set { localRot = value; hasChanged = true; } }
        public Vector3 localScale { get => localScl; set { localScl = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void Rotate(Vector3 euler) => localRotation = localRot * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) => LookAt(target.position);
    }

    public static class Time
    {
        public static float time, deltaTime = 1f / 60f, unscaledTime, unscaledDeltaTime = 1f / 60f, timeSinceLevelLoad,
            fixedDeltaTime = 0.02f, fixedTime, smoothDeltaTime = 1f / 60f, timeScale = 1f, maximumDeltaTime = 1f / 3f;
        public static int frameCount;
        /// <summary>
        /// Follows unscaledTime, so it moves only when Engine.Step runs, not with the wall clock as
        /// in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Application.Raise(message?.ToString(), LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Application.Raise(message?.ToString(), LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Application.Raise(message?.ToString(), LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Application.Raise(e.ToString(), LogType.Exception);
    }

    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian = 18, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>
        /// Fixed to English unless a caller assigns it; Unity reports the device language.
        /// </summary>
        public static SystemLanguage systemLanguage = SystemLanguage.English;
        public static bool isPlaying = true;
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        internal static void Raise(string msg, LogType type)
        {
            Console.WriteLine(msg);
            // The stack trace is always passed empty here, where Unity supplies the trace of the
            // logging call.
            logMessageReceived?.Invoke(msg, "", type);
        }
        /// <summary>
        /// Raises quitting at once and leaves the process running; Unity shuts the player down.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.live.Where(type.IsInstanceOfType).ToArray();
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        /// <summary>
        /// Always null: nothing is loaded in this stub, whereas Unity returns the asset at that
        /// path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    /// <summary>Stand-in driver: runs frames as the engine would and keeps the live objects.</summary>
    public static class Engine
    {
        internal static readonly HashSet<Object> live = new HashSet<Object>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly HashSet<Component> awake = new HashSet<Component>(), started = new HashSet<Component>();
        static readonly List<(float at, Action act)> timers = new List<(float, Action)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Set by the IMGUI stand-in: runs each OnGUI call between a begin and an end of its record.</summary>
        internal static Action guiBegin, guiEnd;

        public static IEnumerable<T> Live<T>() => live.OfType<T>().Where(o => (object)o is Object u && !u.destroyed).ToList();
        internal static IEnumerable<GameObject> Roots() => Live<GameObject>().Where(g => g.transform.parent == null);
        internal static bool IsAwake(Component c) => awake.Contains(c);

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject) || type.IsSubclassOf(typeof(GameObject)))
                return live.OfType<GameObject>().Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy)).OrderBy(g => g.GetInstanceID()).ToList();
            if (typeof(Component).IsAssignableFrom(type))
                return live.OfType<Component>().Where(c => !c.destroyed && type.IsInstanceOfType(c) && c.gameObject != null
                    && (includeInactive || c.gameObject.activeInHierarchy)).OrderBy(c => c.GetInstanceID()).ToList();
            return live.Where(o => !o.destroyed && type.IsInstanceOfType(o)).OrderBy(o => o.GetInstanceID()).ToList();
        }

        static MethodInfo Method(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var x = t; x != null && m == null; x = x.BaseType)
                m = x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(i => i.Name == name && i.GetParameters().Length <= 1);
            return methods[(t, name)] = m;
        }
        /// <summary>Calls a message method; a coroutine-returning Start or message is started as one.</summary>
        internal static void Call(Component c, string name, object arg)
        {
            var m = Method(c.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && c is MonoBehaviour mb) Start(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (!awake.Add(c)) { if (c is Behaviour b0 && b0.enabled) Call(c, "OnEnable", null); return; }
            Call(c, "Awake", null);
            if (!c.destroyed && (!(c is Behaviour b) || b.enabled)) Call(c, "OnEnable", null);
        }
        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            foreach (var go in g.Tree(true).ToList())
                foreach (var c in go.components.ToList())
                {
                    if (nowActive && go.activeInHierarchy) Wake(c);
                    else if (!nowActive && awake.Contains(c) && (!(c is Behaviour b) || b.enabled)) Call(c, "OnDisable", null);
                }
        }

        internal static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is Transform t) obj = t.gameObject;
            if (obj is GameObject g)
            {
                foreach (var ch in g.transform.children.ToList()) Destroy(ch.gameObject);
                foreach (var c in g.components.ToList()) DestroyComponent(c);
                g.transform.parentT?.children.Remove(g.transform);
                g.destroyed = true; live.Remove(g);
                return;
            }
            if (obj is Component comp) { DestroyComponent(comp); return; }
            obj.destroyed = true; live.Remove(obj);
        }
        static void DestroyComponent(Component comp)
        {
            if (comp.destroyed) return;
            if (awake.Contains(comp) && comp.gameObject.activeInHierarchy && (!(comp is Behaviour b) || b.enabled)) Call(comp, "OnDisable", null);
            if (awake.Contains(comp)) Call(comp, "OnDestroy", null);
            comp.gameObject.components.Remove(comp);
            awake.Remove(comp); started.Remove(comp);
            foreach (var r in routines.Where(r => r.owner == comp)) r.done = true;
            comp.destroyed = true; live.Remove(comp);
        }

        internal static void Later(float at, Action act) => timers.Add((at, act));

        /// <summary>Instantiate: copies a GameObject with its components and children, then points the copies'
        /// references to objects inside the original at their copies.</summary>
        internal static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject || original is Component)
            {
                var srcGo = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                var copy = CloneTree(srcGo, map);
                foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
                copy.name = srcGo.name + "(Clone)";
                copy.keep = false;
                if (parent != null) copy.transform.SetParent(parent, false);
                if (copy.activeInHierarchy) ActiveChanged(copy, true);
                return map[original];
            }
            // A copied non-scene object keeps its name here; Unity adds "(Clone)" to the name of
            // every instantiated object.
            return original.CloneShallow();
        }
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.CloneShallow();
            var comps = go.components = new List<Component>();
            map[src] = go;
            foreach (var c in src.components)
            {
                var cc = (Component)c.CloneShallow();
                cc.Rebind(go); comps.Add(cc); map[c] = cc;
                if (cc is Transform tr) { go.SetTransform(tr); tr.parentT = null; tr.children = new List<Transform>(); }
            }
            foreach (var ch in src.transform.children)
            {
                var cg = CloneTree(ch.gameObject, map);
                cg.transform.parentT = go.transform;
                go.transform.children.Add(cg.transform);
            }
            return go;
        }
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Besides Object references and arrays, reference fields such as lists stay
                    // shared with the original after the memberwise copy, and non-serialized
                    // fields keep their values; Unity copies only serialized data and leaves the
                    // rest at their defaults.
                    if (f.FieldType.IsValueType || f.IsInitOnly && t.Assembly == typeof(Engine).Assembly) continue;
                    var v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
                    else if (v is Array a && !(v is string))
                    {
                        var na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e && map.TryGetValue(e, out var ne)) na.SetValue(ne, i);
                        f.SetValue(c, na);
                    }
                }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            routines.Add(co);
            Advance(co);
            return co;
        }

        static bool Waiting(Coroutine co)
        {
            switch (co.waiting)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < co.waitUntil;
                case Coroutine inner: return !inner.done;
                case CustomYieldInstruction y: return y.keepWaiting;
                // WaitForEndOfFrame, WaitForFixedUpdate and any other yielded value resume on the
                // next frame's coroutine pass, after Update, like yield null; Unity resumes the
                // first two at the end of the frame and after FixedUpdate.
                default: return false;
            }
        }
        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                // An inactive owner ends the coroutine silently, even right at StartCoroutine,
                // where Unity logs an error and does not start it.
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { co.done = true; return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more) { co.stack.Pop(); if (co.stack.Count == 0) { co.done = true; return; } continue; }
                var y = top.Current;
                co.waiting = y;
                if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.stack.Push(nested); co.waiting = null; continue; }
                return;
            }
        }

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate and OnGUI on every live, enabled behaviour.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            // deltaTime is dt times timeScale with no clamp to maximumDeltaTime, and
            // smoothDeltaTime is never updated, unlike Unity.
            Time.deltaTime = dt * Time.timeScale; Time.unscaledDeltaTime = dt;
            Time.time += Time.deltaTime; Time.unscaledTime += dt; Time.timeSinceLevelLoad += Time.deltaTime; Time.fixedTime = Time.time;
            var due = timers.Where(x => x.at <= Time.time).ToList();
            foreach (var x in due) { timers.Remove(x); x.act(); }
            foreach (var b in Running()) if (started.Add(b)) Call(b, "Start", null);
            // FixedUpdate runs exactly once per Step and fixedTime equals time; Unity runs it as
            // many times as fixedDeltaTime steps fit the elapsed time, possibly none.
            foreach (var b in Running()) Call(b, "FixedUpdate", null);
            foreach (var b in Running()) Call(b, "Update", null);
            foreach (var co in routines.ToList()) if (!co.done && !Waiting(co)) Advance(co);
            routines.RemoveAll(c => c.done);
            foreach (var b in Running()) Call(b, "LateUpdate", null);
            guiBegin?.Invoke();
            foreach (var b in Running()) Call(b, "OnGUI", null);
            guiEnd?.Invoke();
        }
        /// <summary>Runs n frames.</summary>
        public static void Run(int frames, float dt = 1f / 60f) { for (int i = 0; i < frames; i++) Step(dt); }

        static List<Behaviour> Running() => live.OfType<Behaviour>()
            .Where(b => !b.destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy && awake.Contains(b))
            .OrderBy(b => b.GetInstanceID()).ToList();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToList()) c(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 a) { foreach (var c in calls.ToList()) c(a); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly string n;
        internal Scene(string name) { n = name; }
        public string name => n ?? "";
        public static bool operator ==(Scene a, Scene b) => a.n == b.n;
        public static bool operator !=(Scene a, Scene b) => a.n != b.n;
        public override bool Equals(object o) => o is Scene s && s.n == n;
        public override int GetHashCode() => n?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        static Scene active = new Scene("SampleSceneRelay");
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        /// <summary>Makes the named scene current and raises the scene events; objects not kept by
        /// DontDestroyOnLoad are destroyed in single mode.</summary>
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var old = active;
            // The load finishes inside this call, with old roots destroyed and all events raised;
            // Unity completes LoadScene on the next frame.
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in Engine.Roots().Where(g => !g.keep).ToList()) Object.Destroy(g);
                sceneUnloaded?.Invoke(old);
                active = new Scene(name);
                Time.timeSinceLevelLoad = 0f;
                activeSceneChanged?.Invoke(old, active);
            }
            sceneLoaded?.Invoke(new Scene(name), mode);
        }
    }
}
