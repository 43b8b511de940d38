// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// coroutines, Debug, Time, Resources, LayerMask. Nothing renders; FrameLoop (not Unity's) is what the
// stand-in host calls to run Unity's messages each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; }
        public Object() { name = ""; Live.Add(this); }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object o) { return ReferenceEquals(this, o) || (o == null && destroyed); }
        public override int GetHashCode() { return id; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }

        /// <summary>Destroys at once: a GameObject takes its components and children along; OnDestroy runs.</summary>
        public static void Destroy(Object o) { if (o != null) o.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }
        /// <summary>A copy of the object: value fields copied, arrays cloned (meshes, materials, textures).</summary>
        public static T Instantiate<T>(T original) where T : Object { return (T)original.CloneObject(); }
        public static Object Instantiate(Object original) { return original.CloneObject(); }
        /// <summary>
        /// Copies keep the original's name here, whereas Unity names an instantiated copy after the
        /// original with "(Clone)" appended.
        /// </summary>
        protected virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, ++nextId);
            for (var t = copy.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType.IsArray && f.GetValue(copy) is Array a) f.SetValue(copy, a.Clone());
            Live.Add(copy);
            return copy;
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray(); }
        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Live.Where(type.IsInstanceOfType).ToArray(); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform(); transform.gameObject = this; components.Add(transform);
            foreach (var t in types) AddComponent(t);
        }
        public GameObject gameObject { get { return this; } }
        /// <summary>Nothing in the stand-in deactivates an object, so every one is active.</summary>
        public bool activeInHierarchy { get { return true; } }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; c.name = name; components.Add(c);
            if (c is MonoBehaviour mb) mb.Awaken();
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return components.Where(c => c != null).OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.Where(c => c != null).OfType<T>().ToArray(); }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (var t in transform.children.ToArray()) t.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            base.DestroyNow();
        }
        /// <summary>
        /// Instantiating a GameObject throws here, whereas Unity copies the object together with
        /// its components and children.
        /// </summary>
        protected override Object CloneObject() { throw new NotSupportedException("stand-in: GameObject copies are not made"); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform destroys its whole GameObject here, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (this is Transform && !gameObject.destroyed) { gameObject.DestroyNow(); return; }
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        internal bool started;
        internal void Awaken() { FrameLoop.Message(this, "Awake"); }
        /// <summary>Runs the routine at once up to its first yield; a nested StartCoroutine is waited for.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(); c.stack.Push(routine); routines.Add(c);
            Step(c);
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in routines) c.done = true; routines.Clear(); }
        internal static void Step(Coroutine c)
        {
            while (c.stack.Count > 0 && !c.done)
            {
                var top = c.stack.Peek();
                var current = top.Current;
                if (current is Coroutine inner && !inner.done) return;
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (top.Current is Coroutine) continue;
                // Any other yielded value, null or a wait object alike, resumes at the next Frame;
                // in Unity a wait object such as WaitForSeconds holds the routine for its time.
                return;
            }
            c.done = true;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            StopAllCoroutines();
            FrameLoop.Message(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    /// <summary>Not Unity's: what the stand-in host calls to run one frame of Unity's messages.</summary>
    public static class FrameLoop
    {
        /// <summary>Calls a message (public or not, no parameters) by name, as Unity does.</summary>
        public static void Message(object target, string method)
        {
            for (var t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    var result = m.Invoke(target, null);
                    if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
                }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }
        static IEnumerable<MonoBehaviour> Running()
        {
            return Object.Live.OfType<MonoBehaviour>().Where(b => !b.destroyed && b.isActiveAndEnabled).ToList();
        }
        /// <summary>Advances Time by dt, then Start (once), coroutines, Update and LateUpdate.</summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            foreach (var b in Running()) if (!b.started && !b.destroyed) { b.started = true; Message(b, "Start"); }
            // Coroutines are stepped before Update here; Unity resumes a routine that yielded null
            // after all Update calls and before LateUpdate.
            foreach (var b in Running())
                foreach (var c in b.routines.ToList()) { if (b.destroyed) break; Step(c); if (c.done) b.routines.Remove(c); }
            foreach (var b in Running()) if (!b.destroyed && b.started) Message(b, "Update");
            foreach (var b in Running()) if (!b.destroyed && b.started) Message(b, "LateUpdate");
        }
        static void Step(Coroutine c)
        {
            try { MonoBehaviour.Step(c); }
            catch (Exception e) { c.done = true; Debug.LogException(e); }
        }
        /// <summary>Every live object, oldest first.</summary>
        public static IEnumerable<Object> Objects { get { return Object.Live.ToList(); } }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        internal Transform() { }
        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p != null) p.children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentTransform) if (t == p) return true; return false; }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 lossyScale { get { var p = parentTransform == null ? Vector3.one : parentTransform.lossyScale; return Vector3.Scale(p, localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "Atmosphere", "Scaled Scenery", "UIDialog", "UIVectors", "UI_Mask", "Screens", "Local Scenery" };
        public static int NameToLayer(string n) { return Array.IndexOf(names, n); }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get { return deltaTime; } }
        /// <summary>The stand-in's clock: the frames' time, so that a run is the same every time.</summary>
        public static float realtimeSinceStartup { get { return time; } }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; }
    }

    public static class Debug
    {
        /// <summary>Where each line goes: the console unless the host hands another writer.</summary>
        public static Action<string> Sink = Console.WriteLine;
        public static void Log(object message) { Sink(Convert.ToString(message)); }
        /// <summary>
        /// The level shows only as a text prefix here; Unity keeps it as the entry's log type and
        /// does not add such prefixes.
        /// </summary>
        public static void LogWarning(object message) { Sink("[WRN] " + message); }
        public static void LogError(object message) { Sink("[ERR] " + message); }
        public static void LogException(Exception e) { Sink("[EXC] " + e); }
    }
}
