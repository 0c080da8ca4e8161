// Stand-in for the Unity engine (UnityEngine): objects, components, the transform hierarchy, meshes,
// audio, time, input and the frame loop, with the engine's own rules where GearManners leans on them:
// a destroyed object equals null, Awake runs when a behaviour first becomes active, Update runs on
// every active behaviour each frame, and OnDestroy runs on Destroy. No rendering, physics or sound
// output: Engine is the host's handle on the loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool m_destroyed;

        public virtual string name { get; set; }
        public int GetInstanceID() => _id;

        private static bool Dead(Object o) => (object)o == null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        internal Object Copy()
        {
            var o = (Object)MemberwiseClone();
            o._id = ++_nextId;
            return o;
        }

        /// <summary>Clones a GameObject with its components and children under parent, keeping its local pose.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject can be cloned in this stub, so passing a component throws
            // InvalidCastException, unlike Unity, which clones the component's whole GameObject
            // and returns the copied component.
            var go = Clone((GameObject)(Object)original, parent);
            go.Awaken();
            return (T)(Object)go;
        }

        private static GameObject Clone(GameObject src, Transform parent)
        {
            var go = (GameObject)src.Copy();
            // Every cloned child also gets "(Clone)" added here, because Clone recurses, unlike
            // Unity, which renames only the root of the copy.
            go.name = src.name + "(Clone)";
            go.m_components = new List<Component>();
            foreach (Component c in src.m_components)
                go.Attach(c.CopyComponent());
            go.transform.SetParent(parent, false);
            for (int i = 0; i < src.transform.childCount; i++)
                Clone(src.transform.GetChild(i).gameObject, go.transform);
            return go;
        }

        /// <summary>Destroys at once: OnDestroy runs on every awake behaviour first, then all of it equals null.</summary>
        public static void Destroy(Object o)
        {
            // Destruction takes effect immediately in this stub, unlike Unity, which defers
            // Destroy to the end of the current frame, so the object still compares unequal to
            // null for the rest of that frame.
            if (Dead(o)) return;
            if (o is Component c)
            {
                if (c is MonoBehaviour b && b.m_awake) Engine.Call(b, "OnDestroy");
                c.gameObject.m_components.Remove(c);
                c.m_destroyed = true;
                return;
            }

            var go = (GameObject)o;
            var all = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            foreach (GameObject g in all)
                foreach (MonoBehaviour b in g.m_components.OfType<MonoBehaviour>().ToList())
                    if (b.m_awake) Engine.Call(b, "OnDestroy");
            go.transform.SetParent(null, false);
            foreach (GameObject g in all)
            {
                foreach (Component comp in g.m_components) comp.m_destroyed = true;
                g.m_destroyed = true;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activating only runs Awake on behaviours that have not yet woken, and deactivating calls
        /// nothing, unlike Unity, which also calls OnEnable and OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
            Awaken();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Awaken();
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour b) Engine.s_behaviours.Add(b);
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.m_components.OfType<T>());
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, found);
        }

        /// <summary>Runs Awake on every behaviour below that is active and not yet awake.</summary>
        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour b in m_components.OfType<MonoBehaviour>().ToList())
            {
                if (b.m_awake) continue;
                b.m_awake = true;
                Engine.Call(b, "Awake");
            }
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Awaken();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component CopyComponent() => (Component)Copy();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake;

        internal override Component CopyComponent()
        {
            var b = (MonoBehaviour)base.CopyComponent();
            b.m_awake = false;
            return b;
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        /// <summary>
        /// Only direct children are matched, by exact name, unlike Unity, where the name may be a
        /// slash-separated path into deeper children.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);

        /// <summary>
        /// With worldPositionStays, only world position and rotation are kept here, unlike Unity,
        /// which also adjusts localScale to keep the world scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        internal override Component CopyComponent()
        {
            var t = (Transform)base.CopyComponent();
            t._parent = null;
            t._children = new List<Transform>();
            return t;
        }
    }

    /// <summary>A UI transform: a tile of sizeDelta centred on its position.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, sizeDelta;
        /// <summary>
        /// The anchors, offsets and pivot are ignored, so the rect is always sizeDelta centred on
        /// the origin, unlike Unity, where the rect follows the anchors, the offsets and the pivot.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
        public Matrix4x4[] bindposes = new Matrix4x4[0];
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class MeshRenderer : Component { }

    public class SkinnedMeshRenderer : Component
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>There are no speakers here: what would be played is printed.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) =>
            System.Console.WriteLine($"[sound] {clip.name} ({clip.length:0.00} s) at {position}");
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> _down = new Dictionary<KeyCode, int>();

        /// <summary>Where the host puts the mouse, in screen (world) units.</summary>
        public static Vector3 mousePosition;

        /// <summary>The host presses a key: it is down during the next frame only.</summary>
        public static void Press(KeyCode key) => _down[key] = Time.frameCount + 1;
        public static bool GetKeyDown(KeyCode key) => _down.TryGetValue(key, out int f) && f == Time.frameCount;
    }

    /// <summary>The engine's frame loop, run by the host.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        /// <summary>One frame: advances Time, then calls Update on every awake, enabled, active behaviour.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // Only Update is called each frame, with no Start, LateUpdate or FixedUpdate, unlike
            // Unity, which calls Start once before a behaviour's first Update.
            s_behaviours.RemoveAll(b => b == null);
            foreach (MonoBehaviour b in s_behaviours.ToList())
                if (b != null && b.m_awake && b.enabled && b.gameObject.activeInHierarchy)
                    Call(b, "Update");
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in s_behaviours.ToList())
                if (b != null && b.m_awake) Call(b, "OnApplicationQuit");
        }

        /// <summary>Calls a message method if the behaviour has one; like the engine, an error is logged and the loop goes on.</summary>
        internal static void Call(MonoBehaviour b, string message)
        {
            var m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[error] {b.GetType().Name}.{message}: {e.InnerException}"); }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }
}
