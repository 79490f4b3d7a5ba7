// Stand-in for the Unity engine's object model: Object with "destroyed is null" equality,
// GameObject/Component/Transform hierarchy, MonoBehaviour messages and coroutines, driven by
// EngineLoop (the stand-in's own frame driver, which the example host steps).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int id = ++nextId;
        internal bool destroyed;

        public Object() { lock (Live) Live.Add(this); }
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }
        public override int GetHashCode() { return id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.destroyed, yNull = ReferenceEquals(y, null) || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !ReferenceEquals(exists, null) && !exists.destroyed; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null)) return;
            if (t <= 0f) EngineLoop.PendingDestroy.Add(obj);
            else EngineLoop.StartTimer(t, () => Destroy(obj));
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        /// <summary>
        /// allowDestroyingAssets is ignored, so any object is destroyed at once. Unity refuses to
        /// destroy assets unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (!ReferenceEquals(obj, null)) obj.DestroyNow(); }
        /// <summary>
        /// Empty in this stub. Unity moves the root object into a scene kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            lock (Live) Live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = (T)Instantiate((Object)original);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) t.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Instantiate((Object)original);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original)
        {
            if (original is GameObject go) return go.Clone(null);
            if (original is Component c) return c.gameObject.Clone(null).GetComponent(c.GetType());
            Object copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            typeof(Object).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, ++nextId);
            lock (Live) Live.Add(copy);
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }
        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
        /// <summary>
        /// includeInactive is ignored, so inactive objects are always left out. Unity includes them
        /// when it is true.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return FindObjectsOfType<T>(); }
        public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }
        public static Object[] FindObjectsOfType(Type type)
        {
            lock (Live) return Live.Where(o => type.IsInstanceOfType(o) && !o.destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy) && (!(o is GameObject g) || g.activeInHierarchy)).ToArray();
        }
    }

    public partial class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) { return this.tag == tag; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) NotifyActive(activeInHierarchy);
        }
        internal void NotifyActive(bool nowActive)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour m) m.OnActiveChanged(nowActive);
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.NotifyActive(nowActive);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            if (c is RectTransform rect && transform != null) { rect.CopyFrom(transform); components.Remove(transform); transform = rect; }
            components.Add(c);
            if (c is MonoBehaviour m) m.OnAdded();
            return c;
        }
        internal void RemoveComponent(Component c) { components.Remove(c); }
        internal IReadOnlyList<Component> AllComponents => components;

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed); }
        public Component GetComponent(string type) { return components.FirstOrDefault(c => c.GetType().Name == type && !c.destroyed); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() { return components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray(); }
        public Component[] GetComponents(Type type) { return components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type) { return GetComponentsInChildren(type, false).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return GetComponentsInChildren(type, includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>()); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents(type));
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, type, includeInactive, found);
        }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }
        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }
        /// <summary>
        /// includeInactive is ignored and inactive parents are searched too. Unity skips components
        /// on inactive GameObjects unless includeInactive is true. GetComponentsInParent below
        /// ignores the flag the same way.
        /// </summary>
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        /// <summary>
        /// Only an exact name match on an active object is found. Unity's Find also takes a path
        /// with '/' to walk the hierarchy, which this stub treats as part of the name.
        /// </summary>
        public static GameObject Find(string name)
        {
            lock (Live) return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(name + (parent == null ? "(Clone)" : ""));
            copy.activeSelfValue = activeSelfValue;
            copy.layer = layer; copy.tag = tag;
            copy.transform.CopyFrom(transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in components.Where(c => !(c is Transform)))
            {
                Component cc = (Component)c.CloneObject();
                cc.gameObject = copy;
                copy.components.Add(cc);
            }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Clone(copy.transform);
            foreach (Component cc in copy.components.ToArray()) if (cc is MonoBehaviour m) m.OnAdded();
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null);
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        private GameObject owner;
        public GameObject gameObject { get { return owner; } internal set { owner = value; } }
        public Transform transform => owner.transform;
        public new string name { get { return owner.name; } set { owner.name = value; } }
        public string tag { get { return owner.tag; } set { owner.tag = value; } }
        public bool CompareTag(string tag) { return owner.CompareTag(tag); }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return owner.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { owner.GetComponents(results); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return owner.GetComponentInChildren(type); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { owner.GetComponentsInChildren(results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { owner.GetComponentsInChildren(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return owner.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return owner.GetComponentInParent<T>(includeInactive); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return owner.GetComponentsInParent<T>(includeInactive); }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour m) m.OnRemoved();
            base.DestroyNow();
            owner?.RemoveComponent(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool enabledValue = true;
        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour m && gameObject != null && gameObject.activeInHierarchy) m.OnActiveChanged(value);
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledNotified;
        private readonly List<Coroutine> routines = new List<Coroutine>();

        public bool useGUILayout { get; set; } = true;

        internal void OnAdded()
        {
            EngineLoop.Behaviours.Add(this);
            if (gameObject.activeInHierarchy) Wake();
        }
        private void Wake()
        {
            if (!awoken) { awoken = true; EngineLoop.Send(this, "Awake"); }
            if (enabled && !enabledNotified && !destroyed) { enabledNotified = true; EngineLoop.Send(this, "OnEnable"); }
        }
        internal void OnActiveChanged(bool nowActive)
        {
            if (nowActive && enabled) Wake();
            else if (!nowActive && enabledNotified) { enabledNotified = false; StopAllCoroutines(); EngineLoop.Send(this, "OnDisable"); }
        }
        internal void OnRemoved()
        {
            if (enabledNotified) { enabledNotified = false; EngineLoop.Send(this, "OnDisable"); }
            StopAllCoroutines();
            if (awoken) EngineLoop.Send(this, "OnDestroy");
            EngineLoop.Behaviours.Remove(this);
        }

        /// <summary>
        /// The routine runs to its first yield even when the GameObject is inactive. Unity refuses
        /// to start a coroutine on an inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine, this);
            routines.Add(c);
            c.Advance();
            return c;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Stop(); routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in routines.Where(c => c.Routine == routine).ToArray()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (Coroutine c in routines.ToArray()) c.Stop(); routines.Clear(); }
        internal void Forget(Coroutine c) { routines.Remove(c); }

        public void Invoke(string methodName, float time)
        {
            EngineLoop.StartTimer(time, () => { if (this) EngineLoop.Send(this, methodName); });
        }
        public static void print(object message) { Debug.Log(message); }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour owner;
        internal object waitingOn;
        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { Routine = routine; this.owner = owner; stack.Push(routine); EngineLoop.Routines.Add(this); }
        internal IEnumerator Routine { get; }
        public bool Done { get; private set; }
        internal void Stop() { Done = true; EngineLoop.Routines.Remove(this); }

        internal bool Ready()
        {
            switch (waitingOn)
            {
                case null: return true;
                case WaitForSeconds w: return Time.time >= w.until;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= w.until;
                case Coroutine c: return c.Done;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case AsyncOperation a: return a.isDone;
                default: return true;
            }
        }

        /// <summary>Runs the routine to its next yield; a nested enumerator runs in place.</summary>
        internal void Advance()
        {
            while (!Done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); owner?.Forget(this); return; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) w.until = Time.time + w.seconds;
                if (y is WaitForSecondsRealtime wr) wr.until = Time.realtimeSinceStartup + wr.seconds;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { stack.Push(nested); continue; }
                waitingOn = y;
                return;
            }
            Stop();
            owner?.Forget(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds; internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal readonly float seconds; internal float until;
        public WaitForSecondsRealtime(float time) { seconds = time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    /// <summary>
    /// Neither class has a case in Coroutine.Ready, so a routine yielding one resumes at the
    /// coroutine phase of the next Step. Unity resumes it at the end of the frame or after a fixed
    /// step instead.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; set; } = true;
        public float progress => isDone ? 1f : 0f;
        /// <summary>
        /// Unity calls a handler added after the operation is done right away. Here it is only
        /// stored, and it is raised only by a later Complete call.
        /// </summary>
        public event Action<AsyncOperation> completed;
        /// <summary>Stand-in only: marks the operation done and raises completed.</summary>
        public void Complete() { isDone = true; completed?.Invoke(this); }
    }

    /// <summary>
    /// Stand-in only: the engine's frame loop. Step() runs one frame: Start for new behaviours,
    /// Update, coroutines, LateUpdate, timers, then pending destroys.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<KeyValuePair<float, Action>> timers = new List<KeyValuePair<float, Action>>();

        public static void Step() { Step(1f / 60f); }
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour m in Live(b => !b.started)) { m.started = true; Send(m, "Start"); }
            // FixedUpdate runs exactly once per Step, before Update, whatever deltaTime is. Unity
            // runs it on a fixed timestep, zero or more times per frame.
            foreach (MonoBehaviour m in Live(b => true)) Send(m, "FixedUpdate");
            foreach (MonoBehaviour m in Live(b => true)) Send(m, "Update");
            foreach (Coroutine c in Routines.ToArray()) if (!c.Done && c.Ready()) c.Advance();
            foreach (MonoBehaviour m in Live(b => true)) Send(m, "LateUpdate");
            foreach (KeyValuePair<float, Action> t in timers.Where(t => t.Key <= Time.time).ToArray()) { timers.Remove(t); t.Value(); }
            foreach (Object o in PendingDestroy.ToArray()) { PendingDestroy.Remove(o); o.DestroyNow(); }
            Input.EndFrame();
        }
        public static void Step(int frames, float deltaTime) { for (int i = 0; i < frames; i++) Step(deltaTime); }

        internal static void StartTimer(float delay, Action action) { timers.Add(new KeyValuePair<float, Action>(Time.time + delay, action)); }

        private static MonoBehaviour[] Live(Func<MonoBehaviour, bool> filter)
        {
            return Behaviours.Where(b => b && b.awoken && b.isActiveAndEnabled && filter(b)).ToArray();
        }

        /// <summary>Calls a message method (Awake, Start, Update...) if the behaviour has one; a
        /// Start that returns IEnumerator runs as a coroutine. Exceptions are logged, as the engine does.</summary>
        public static void Send(MonoBehaviour target, string message)
        {
            MethodInfo method = null;
            for (Type t = target.GetType(); t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, null);
                if (result is IEnumerator routine) target.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
