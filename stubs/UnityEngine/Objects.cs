// Stand-in for the Unity engine's object model (host stand-in, not the engine): objects,
// game objects, components, the transform hierarchy, behaviours with their messages and
// coroutines, and the frame loop (EngineLoop) that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Time, destroys, coroutines and messages advance only when the host calls EngineLoop.Step
    /// with a frame time, not on a clock of their own, and objects live in plain lists that
    /// EngineLoop walks each frame.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object other ? this == other : (o == null && destroyed);
        public override int GetHashCode() => _id;

        public static void Destroy(Object o, float delay = 0f) { if (o) EngineLoop.QueueDestroy(o, delay); }
        public static void DestroyImmediate(Object o) { if (o) o.DestroyNow(); }
        /// <summary>
        /// Does nothing here, unlike Unity, which moves the object into a scene that survives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void DestroyNow() { destroyed = true; }
        internal virtual Object CloneObject() { var c = (Object)MemberwiseClone(); return c; }

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateAny(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateAny(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = (T)InstantiateAny(original, null);
            Transform t = c is GameObject g ? g.transform : (c as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return c;
        }
        private static Object InstantiateAny(Object original, Transform parent)
        {
            if (original is GameObject go) return GameObject.Clone(go, parent);
            // Returns the copy's first component of comp's type, so when the object holds several
            // of that type it may not be the clone of comp, unlike Unity.
            if (original is Component comp) return GameObject.Clone(comp.gameObject, parent).GetComponent(comp.GetType());
            var c = original.CloneObject();
            c.name = original.name + "(Clone)";
            return c;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.AllGameObjects().Where(g => g.activeInHierarchy)
                .SelectMany(g => typeof(GameObject).IsAssignableFrom(typeof(T)) ? new Object[] { g } : g.components.ToArray())
                .OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, unlike Unity, which rejects tags not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types.Any(t => t == typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            EngineLoop.Register(this);
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) EngineLoop.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // Every Transform type, RectTransform included, gives back the existing transform, so
            // a plain Transform is never swapped for a RectTransform as Unity does.
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            EngineLoop.Created(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null && !c.Equals(null); }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        /// <summary>
        /// Also searches inactive ancestors, unlike Unity, whose default skips components on
        /// inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !c.Equals(null)) return c;
            }
            return default;
        }
        private static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.components.Where(c => c).OfType<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, inactive, list);
        }
        /// <summary>
        /// Matches only the exact name; a path with slashes is not walked down the hierarchy as
        /// Unity does.
        /// </summary>
        public static GameObject Find(string name) =>
            EngineLoop.AllGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.Where(c => !(c is Transform)).ToArray()) c.DestroyNow();
            transform.SetParent(null);
            destroyed = transform.destroyed = true;
            EngineLoop.Unregister(this);
        }

        // Deep copy of a hierarchy; references between objects of the copied hierarchy point to
        // the copies, as the engine does.
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, parent, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map.ToArray())
            {
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            }
            foreach (var pair in map)
            {
                if (pair.Value is Component c && !(c is Transform)) EngineLoop.Created(c);
            }
            return copy;
        }
        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, _activeSelf = src._activeSelf };
            if (src.transform is RectTransform rt)
            {
                go.components.Remove(go.transform);
                var nrt = new RectTransform();
                go.transform = nrt;
                nrt.gameObject = go;
                go.components.Insert(0, nrt);
                nrt.anchorMin = rt.anchorMin; nrt.anchorMax = rt.anchorMax; nrt.pivot = rt.pivot;
                nrt.sizeDelta = rt.sizeDelta; nrt.anchoredPosition = rt.anchoredPosition;
            }
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform || !c) continue;
                var nc = (Component)c.CloneObject();
                nc.Attach(go);
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.children.ToArray()) CloneTree(child.gameObject, go.transform, map);
            return go;
        }
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields typed as an Object are remapped; references inside arrays or
                    // lists still point at the original hierarchy, unlike Unity, which remaps
                    // those too, and fields of other types stay shallow copies from
                    // MemberwiseClone.
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object n))
                        f.SetValue(c, n);
                }
            }
        }
    }

    public class Component : Object
    {
        private GameObject _go;
        public GameObject gameObject => _go;
        public virtual Transform transform => _go?.transform;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public string tag => _go.tag;
        internal virtual void Attach(GameObject go) { _go = go; destroyed = false; }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type t) => _go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => _go.TryGetComponent(out c);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
        public bool CompareTag(string t) => _go.CompareTag(t);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform destroys its whole game object, unlike Unity, which refuses
            // to destroy a Transform.
            if (this is Transform) { _go.DestroyNow(); return; }
            EngineLoop.Destroyed(this);
            destroyed = true;
            _go?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && EngineLoop.IsAwake(this))
                    EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal object waiting;
        internal int yieldFrame = -1;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        internal float until = -1f;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                return Time.realtimeSinceStartup < _until;
            }
        }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _p;
        public WaitUntil(Func<bool> p) { _p = p; }
        public override bool keepWaiting => !_p();
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
        /// <summary>
        /// Runs as a coroutine, so StopAllCoroutines cancels it, unlike Unity, where Invoke is
        /// cancelled only with CancelInvoke.
        /// </summary>
        public void Invoke(string method, float delay) => StartCoroutine(InvokeLater(method, delay));
        private IEnumerator InvokeLater(string method, float delay)
        {
            yield return new WaitForSeconds(delay);
            EngineLoop.Send(this, method);
        }
        public bool useGUILayout { get; set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// Advances only by the dt passed to EngineLoop.Step, not by wall-clock time as in Unity,
        /// so WaitForSecondsRealtime also waits in stepped time.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground { get; set; }
        public static bool isBatchMode { get; set; }
        public static bool isQuitting { get; private set; }
        /// <summary>
        /// Only sets isQuitting; EngineLoop.Step does not check it, so frames keep running, unlike
        /// Unity, where the player shuts down.
        /// </summary>
        public static void Quit() { isQuitting = true; }
        internal static void RaiseLog(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    public static class Debug
    {
        public static void Log(object m) { Console.WriteLine(m); Application.RaiseLog(m?.ToString(), "", LogType.Log); }
        public static void LogWarning(object m) { Console.WriteLine(m); Application.RaiseLog(m?.ToString(), "", LogType.Warning); }
        public static void LogError(object m) { Console.Error.WriteLine(m); Application.RaiseLog(m?.ToString(), "", LogType.Error); }
        public static void LogException(Exception e) { Console.Error.WriteLine(e); Application.RaiseLog(e.Message, e.StackTrace, LogType.Exception); }
    }

    /// <summary>
    /// The host's frame loop, driven by whoever plays the game's part (the example or a test):
    /// each Step runs FixedUpdate, Update, coroutines, LateUpdate and end-of-frame work, then the
    /// destroys queued during the frame.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<Behaviour> _behaviours = new List<Behaviour>();
        private static readonly HashSet<Behaviour> _awake = new HashSet<Behaviour>();
        private static readonly HashSet<Behaviour> _started = new HashSet<Behaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> _destroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static float _fixedAccum;

        /// <summary>Called after Update and before LateUpdate each frame; the game's own late update (MonoUpdaters) hooks here.</summary>
        public static event Action BeforeLateUpdate;

        internal static void Register(GameObject g) => _objects.Add(g);
        internal static void Unregister(GameObject g) => _objects.Remove(g);
        public static IEnumerable<GameObject> AllGameObjects() => _objects.Where(g => g).ToArray();
        internal static bool IsAwake(Behaviour b) => _awake.Contains(b);

        internal static void Created(Component c)
        {
            if (!(c is Behaviour b)) return;
            _behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }
        private static void Wake(Behaviour b)
        {
            if (!_awake.Add(b)) return;
            Send(b, "Awake");
            if (b && b.enabled) Send(b, "OnEnable");
        }
        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            foreach (Behaviour b in g.GetComponentsInChildren<Behaviour>(true))
            {
                if (!_behaviours.Contains(b)) continue;
                if (nowActive && b.gameObject.activeInHierarchy)
                {
                    if (!_awake.Contains(b)) Wake(b);
                    else if (b.enabled) Send(b, "OnEnable");
                }
                else if (!nowActive && _awake.Contains(b) && b.enabled) Send(b, "OnDisable");
            }
        }
        internal static void Destroyed(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (_awake.Contains(b))
            {
                if (b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            _behaviours.Remove(b);
            _awake.Remove(b);
            _started.Remove(b);
            foreach (Coroutine co in _coroutines) if (co.owner == b) co.done = true;
        }
        internal static void QueueDestroy(Object o, float delay) => _destroys.Add((o, Time.time + delay));

        public static void Send(Object target, string message)
        {
            Type type = target.GetType();
            if (!_methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            _coroutines.Add(co);
            Advance(co, null);
            return co;
        }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in _coroutines) if (co.owner == owner && co.stack.Contains(routine)) co.done = true;
        }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in _coroutines) if (co.owner == owner) co.done = true;
        }

        // Runs the coroutine on until it yields something to wait for; phase is the point of the
        // frame (null, "end" or "fixed") at which this call is made.
        private static void Advance(Coroutine co, string phase)
        {
            while (!co.done)
            {
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; return; }
                object w = co.waiting;
                if (w is WaitForSeconds ws) { if (ws.until < 0f) ws.until = Time.time + ws.seconds; if (Time.time < ws.until) return; }
                else if (w is WaitForEndOfFrame) { if (phase != "end") return; }
                else if (w is WaitForFixedUpdate) { if (phase != "fixed") return; }
                else if (w is Coroutine inner) { if (!inner.done) return; }
                else if (w is CustomYieldInstruction cy) { if (cy.keepWaiting) return; }
                else if (w == null && co.yieldFrame == Time.frameCount) return;
                co.waiting = null;
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.stack.Push(nested); continue; }
                co.waiting = y;
                if (y == null) { co.yieldFrame = Time.frameCount; return; }
                phase = null;
            }
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledDeltaTime = dt;
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;

            foreach (Behaviour b in Live()) if (!_started.Contains(b)) { _started.Add(b); Send(b, "Start"); }
            _fixedAccum += Time.deltaTime;
            float saved = Time.deltaTime;
            // Runs as many fixed steps as the accumulated time allows, with no per-frame cap like
            // Unity's Time.maximumDeltaTime.
            while (_fixedAccum >= Time.fixedDeltaTime)
            {
                _fixedAccum -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (Behaviour b in Live()) Send(b, "FixedUpdate");
                RunCoroutines("fixed");
            }
            Time.deltaTime = saved;
            foreach (Behaviour b in Live()) if (_started.Contains(b) && b) Send(b, "Update");
            RunCoroutines(null);
            BeforeLateUpdate?.Invoke();
            foreach (Behaviour b in Live()) if (_started.Contains(b) && b) Send(b, "LateUpdate");
            RunCoroutines("end");
            foreach (var d in _destroys.Where(d => d.at <= Time.time).ToArray())
            {
                _destroys.Remove(d);
                if (d.obj) d.obj.DestroyNow();
            }
        }
        private static Behaviour[] Live() => _behaviours.Where(b => b && b.enabled && b.gameObject.activeInHierarchy && _awake.Contains(b)).ToArray();
        private static void RunCoroutines(string phase)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (phase == null || (phase == "end" && co.waiting is WaitForEndOfFrame) ||
                    (phase == "fixed" && co.waiting is WaitForFixedUpdate))
                    Advance(co, phase);
            }
            _coroutines.RemoveAll(c => c.done);
        }
    }
}
