// Stand-in for the game engine's objects, scene and frame loop (the engine is not served here).
// EngineHost is the engine's part that a host program calls: it runs frames, presses keys and
// acts on the IMGUI panel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return this == (other as Object); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            GameObject go = obj as GameObject;
            Component c = obj as Component;
            if (go != null) go.DestroyTree();
            else if (c != null) c.gameObject.DestroyComponent(c);
            else obj.destroyed = true;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; private set; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            live.Add(this);
        }

        public Transform transform { get; private set; }
        // Every object here lives in the one loaded scene, and nothing deactivates objects.
        public Scene scene { get { return new Scene(destroyed ? 0 : 1); } }
        public bool activeInHierarchy { get { return !destroyed; } }
        internal IEnumerable<Component> Components { get { return components; } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // Awake and OnEnable run at once; Start waits for the next frame.
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            EngineHost.Call(c, "Awake");
            EngineHost.Call(c, "OnEnable");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (!c.destroyed && c is T) return (T)(object)c;
            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal void DestroyComponent(Component c)
        {
            EngineHost.Call(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        // OnDestroy runs on every component of the tree before any of them is gone, so a
        // component can still put things back on its neighbours.
        internal void DestroyTree()
        {
            List<GameObject> tree = new List<GameObject>();
            Collect(transform, tree);
            foreach (GameObject go in tree)
                foreach (Component c in go.components.ToArray()) EngineHost.Call(c, "OnDestroy");
            transform.SetParent(null, true);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
                live.Remove(go);
            }
        }

        private static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t.gameObject);
            foreach (Transform child in t.children) Collect(child, into);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        private Matrix4x4 ParentMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one);
                for (Transform t = parent; t != null; t = t.parent)
                    m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * m;
                return m;
            }
        }

        public Vector3 position
        {
            get { return ParentMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = ParentMatrix.inverse.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        // Directions ignore position and scale.
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
    }

    public class SkinnedMeshRenderer : Component
    {
        private Transform[] boneArray = new Transform[0];

        public Mesh sharedMesh { get; set; }
        // The engine hands out and takes copies of the bone array.
        public Transform[] bones { get { return (Transform[])boneArray.Clone(); } set { boneArray = (Transform[])value.Clone(); } }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return GameObject.live.SelectMany(go => go.Components).OfType<T>().ToArray();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
    }

    public static class EngineHost
    {
        private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        // Runs one frame of the given length: Start once, then Update, LateUpdate and OnGUI on
        // every live script, in execution order. Scripts added during the frame join the next.
        public static void RunFrame(float seconds)
        {
            Time.deltaTime = seconds;
            Time.unscaledDeltaTime = seconds;
            Time.smoothDeltaTime = Time.smoothDeltaTime <= 0f ? seconds : Time.smoothDeltaTime + (seconds - Time.smoothDeltaTime) * 0.2f;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Input.BeginFrame();

            List<MonoBehaviour> scripts = GameObject.live.SelectMany(go => go.Components).OfType<MonoBehaviour>()
                .OrderBy(ExecutionOrder).ToList();
            foreach (MonoBehaviour b in scripts)
            {
                if (b.destroyed || b.started) continue;
                b.started = true;
                Call(b, "Start");
            }
            foreach (string phase in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in scripts)
                    if (!b.destroyed) Call(b, phase);
            GUI.BeginFrame();
            foreach (MonoBehaviour b in scripts)
                if (!b.destroyed) Call(b, "OnGUI");
            GUI.EndFrame();
        }

        // Presses a key for the next frame, on whichever of Key and KeyCode has that name.
        public static bool PressKey(string name) { return Input.Press(name); }

        // The next frame's drawing clicks the button or toggle whose text holds the word.
        public static void QueueClick(string word) { GUI.Queue(word, null); }

        // The next frame's drawing moves the slider whose line's label holds the word.
        public static void QueueSlide(string word, float value) { GUI.Queue(word, value); }

        // The panel as last drawn, or null when nothing was drawn.
        public static string Screen { get { return GUI.screen; } }

        // True when the last frame's drawing found no control for the queued click or slide.
        public static bool GuiActionMissed { get { return GUI.missed; } }

        private static int ExecutionOrder(MonoBehaviour b)
        {
            DefaultExecutionOrder o = (DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder));
            return o == null ? 0 : o.order;
        }

        // Engine messages are found by name, private or not; an exception in one is logged and
        // the frame goes on, as in the engine.
        internal static void Call(Component c, string message)
        {
            string id = c.GetType().FullName + "." + message;
            MethodInfo m;
            if (!methods.TryGetValue(id, out m))
            {
                for (Type t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[id] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine(string.Format("[Error  : Engine] {0}.{1}: {2}", c.GetType().Name, message, e.InnerException)); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int handle;
        public Scene(int handle) { this.handle = handle; }
        public bool IsValid() { return handle != 0; }
    }
}
