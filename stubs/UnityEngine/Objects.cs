// Plain stand-in for the game engine's object model: objects, game objects, components,
// behaviours and the frame loop that drives them, written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        // A destroyed object compares equal to null and converts to false.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        /// <summary>
        /// Reference equality only, so a destroyed object's Equals(null) is false here, while
        /// Unity's Equals gives true.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => _name;

        // Game objects only: that is all the plug-in and the game copy.
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            // Only game objects: any other original throws InvalidCastException here, while
            // Unity's Instantiate also copies components and assets.
            var source = (GameObject)(Object)original;
            return source.Clone(parent, source.name + "(Clone)") as T;
        }

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, int count, Transform parent) where T : Object
        {
            var op = new AsyncInstantiateOperation<T>(original, count, parent);
            FrameLoop.Pending.Add(op);
            return op;
        }

        /// <summary>
        /// Destroys at once; Unity's Destroy waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
                return;
            if (obj is GameObject go)
                go.DestroyTree();
            else if (obj is Component c)
                c.gameObject.RemoveComponent(c);
            else
                obj.destroyed = true;
        }
    }

    public abstract class AsyncInstantiateOperation
    {
        internal abstract bool Step(int count);
    }

    // Spreads the copies over frames, 100 each frame, unless waited for.
    public class AsyncInstantiateOperation<T> : AsyncInstantiateOperation where T : Object
    {
        private readonly T _original;
        private readonly Transform _parent;
        private readonly List<T> _made = new List<T>();
        private readonly int _count;

        internal AsyncInstantiateOperation(T original, int count, Transform parent)
        {
            _original = original;
            _count = count;
            _parent = parent;
        }

        public bool isDone => _made.Count >= _count;

        public void WaitForCompletion() => Step(_count);

        internal override bool Step(int count)
        {
            for (int i = 0; i < count && !isDone; i++)
                _made.Add(Object.Instantiate(_original, _parent));
            return isDone;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        /// <summary>
        /// Unity's default name for an unnamed game object is "New Game Object".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            // Kept out of the component list, so GetComponent<Transform>() gives null here, unlike
            // Unity.
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _activeSelf = value;
            if (activeInHierarchy)
                WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy)
                c.Wake();
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
            if (c is Behaviour b)
                FrameLoop.Behaviours.Add(b);
        }

        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (type.IsInstanceOfType(c))
                    return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            foreach (Component c in _components)
                if (c is T t)
                    found.Add(t);
            foreach (Transform child in transform.children)
                child.gameObject.Collect(found, includeInactive);
        }

        private void WakeTree()
        {
            foreach (Component c in _components.ToArray())
                c.Wake();
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelf)
                    child.gameObject.WakeTree();
        }

        // Copies the object with its components and children; the copy wakes when it is active.
        internal GameObject Clone(Transform parent, string cloneName)
        {
            var copy = new GameObject(cloneName);
            copy._activeSelf = _activeSelf;
            copy.transform.position = transform.position;
            if (parent != null)
                copy.transform.SetParent(parent);
            foreach (Component c in _components)
                copy.Attach(c.Copy());
            foreach (Transform child in transform.children)
                child.gameObject.Clone(copy.transform, child.gameObject.name);
            // Given a parent, the copy is not woken, so its Awake waits for SetActive; Unity runs
            // Awake at once on an instance active in the hierarchy.
            if (parent == null && copy.activeInHierarchy)
                copy.WakeTree();
            return copy;
        }

        internal void RemoveComponent(Component c)
        {
            _components.Remove(c);
            c.Kill();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyTree();
            foreach (Component c in _components.ToArray())
                c.Kill();
            _components.Clear();
            transform.SetParent(null);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        private bool _awake;

        public GameObject gameObject { get; internal set; }
        public virtual Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        internal bool awake => _awake;

        internal Component Copy()
        {
            // Shallow copy: references into the original's hierarchy still point there, while
            // Unity's Instantiate remaps them to the copy.
            var c = (Component)MemberwiseClone();
            c._awake = false;
            return c;
        }

        internal void Wake()
        {
            if (_awake || destroyed)
                return;
            _awake = true;
            FrameLoop.Call(this, "Awake");
        }

        internal void Kill()
        {
            if (destroyed)
                return;
            if (_awake)
                FrameLoop.Call(this, "OnDestroy");
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            // Runs at once up to its first yield, then one step a frame.
            if (co.Step())
                FrameLoop.Coroutines.Add(co);
            return co;
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator _routine;
        internal Coroutine(IEnumerator routine) => _routine = routine;
        /// <summary>
        /// One step a frame, whatever is yielded; Unity honours WaitForSeconds and nested
        /// coroutines.
        /// </summary>
        internal bool Step() => _routine.MoveNext();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public override Transform transform => this;
        /// <summary>
        /// Not tied to the parent: moving a parent leaves its children in place, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; }
    }

    public class Collider : Component
    {
    }

    public class Renderer : Component
    {
        /// <summary>
        /// Returns the stored array itself; Unity returns a fresh copy.
        /// </summary>
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// Read-only in Unity.
        /// </summary>
        public int vertexCount { get; set; }
        public int subMeshCount { get; set; } = 1;
    }

    public class Material : Object
    {
        public bool enableInstancing { get; set; }
    }

    public struct LOD
    {
        public Renderer[] renderers;

        public LOD(Renderer[] renderers) => this.renderers = renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public int lodCount => _lods.Length;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    // Clock of the frame loop: every frame advances by a fixed 1/60 s, so runs repeat.
    public static class Time
    {
        public const float FrameSeconds = 1f / 60f;

        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = FrameSeconds;
        public static float deltaTime { get; internal set; } = FrameSeconds;
        public static int frameCount { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
    }

    // Host part: the engine's frame loop. Each frame calls Update on every live, active
    // behaviour in creation order, steps each coroutine once, then advances the clock.
    public static class FrameLoop
    {
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<AsyncInstantiateOperation> Pending = new List<AsyncInstantiateOperation>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            try
            {
                m?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                // An exception leaves Step mid-frame; Unity logs it and runs the other behaviours.
                throw e.InnerException ?? e;
            }
        }

        public static void Step()
        {
            Behaviours.RemoveAll(b => b.destroyed);
            // Start, OnEnable and LateUpdate never run here, unlike Unity.
            foreach (Behaviour b in Behaviours.ToArray())
                if (!b.destroyed && b.awake && b.gameObject.activeInHierarchy)
                    Call(b, "Update");
            // Coroutines outlive their destroyed behaviour until Reset; Unity stops them.
            foreach (Coroutine co in Coroutines.ToArray())
                if (!co.Step())
                    Coroutines.Remove(co);
            foreach (AsyncInstantiateOperation op in Pending.ToArray())
                if (op.Step(100))
                    Pending.Remove(op);
            Time.frameCount++;
            Time.time += Time.FrameSeconds;
            Time.realtimeSinceStartup += Time.FrameSeconds;
            Time.unscaledTime += Time.FrameSeconds;
            Time.timeSinceLevelLoad += Time.FrameSeconds;
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / Time.FrameSeconds);
            for (int i = 0; i < frames; i++)
                Step();
        }

        // Destroys every live behaviour (OnDestroy runs), as leaving the game does; the clocks
        // since start go on.
        public static void Reset()
        {
            foreach (Behaviour b in Behaviours.ToArray())
                if (!b.destroyed)
                    Object.DestroyImmediate(b.gameObject);
            Behaviours.Clear();
            Coroutines.Clear();
            Pending.Clear();
            Time.timeSinceLevelLoad = 0f;
        }
    }
}
