// Stand-in for Unity's scene objects: Object (with Unity's destroyed-is-null equality), GameObject,
// Component, Behaviour, MonoBehaviour and Transform as a real hierarchy of positions, rotations
// and scales. The frame loop that calls the MonoBehaviour messages lives in EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Destroyed at the end of the running frame; between frames at once.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (EngineLoop.InFrame) EngineLoop.DestroyLater(obj);
            else DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            // Any component is removed here, the Transform included, which leaves the object
            // without the Transform at index 0; Unity refuses to destroy a Transform component and
            // logs an error instead.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject?.RemoveComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>Copies a GameObject with its children and components, placed at the given pose, at the scene root.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only GameObjects are copied in this stub; Unity's Instantiate also accepts a
            // component, clones that component's whole GameObject and returns the matching
            // component of the copy.
            var go = original as GameObject ?? throw new ArgumentException("only GameObjects are copied");
            GameObject copy = go.CopyTree(null);
            copy.name = go.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AwakeTree();
            return (T)(Object)copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            _components.Add(t);
            All.Add(this);
        }

        public Transform transform => (Transform)_components[0];
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub; Unity also sends OnEnable or OnDisable and, on
        /// activation, Awakes scripts that have not yet awoken.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>
        /// Matches whole names only; Unity's Find also treats a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            All.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.AwakeIfActive();
            return c;
        }

        internal IEnumerable<Component> Components => _components;

        private void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.SendOnDestroy();
            c.destroyed = true;
            _components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyTree();
            foreach (MonoBehaviour mb in _components.OfType<MonoBehaviour>().ToList()) mb.SendOnDestroy();
            foreach (Component c in _components) c.destroyed = true;
            destroyed = true;
            transform.SetParent(null, false);
            All.Remove(this);
        }

        internal GameObject CopyTree(Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, _active = _active };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in _components.Skip(1)) copy.Attach(c.Copy());
            foreach (Transform child in transform.Children) child.gameObject.CopyTree(copy.transform);
            return copy;
        }

        internal void AwakeTree()
        {
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(true)) mb.AwakeIfActive();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        /// <summary>
        /// Fields are copied shallowly, so the copy's reference fields point at the same objects as
        /// the original's; Unity's Instantiate gives serialized lists and arrays their own copies
        /// and repoints references to objects inside the copied hierarchy at their clones.
        /// </summary>
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here; in Unity, changing enabled on a MonoBehaviour sends OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, destroySent;
        internal readonly int order;
        private static int s_created;

        public MonoBehaviour()
        {
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(GetType(), typeof(DefaultExecutionOrder));
            order = attr?.order ?? 0;
            Sequence = ++s_created;
        }

        internal int Sequence { get; private set; }

        internal override Component Copy()
        {
            var c = (MonoBehaviour)base.Copy();
            c.awoken = c.started = c.destroySent = false;
            c.Sequence = ++s_created;
            return c;
        }

        internal bool Live => !destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal void AwakeIfActive()
        {
            if (awoken || !Live) return;
            awoken = true;
            EngineLoop.Send(this, "Awake");
        }

        internal void SendOnDestroy()
        {
            if (destroySent || !awoken) return;
            destroySent = true;
            EngineLoop.Send(this, "OnDestroy");
        }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        internal IReadOnlyList<Transform> Children => _children;

        public Vector3 position
        {
            get => parent != null ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent != null ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent != null ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        internal Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent != null ? parent.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parent != null ? parent.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) => rotation = Quaternion.LookRotation(target - position, worldUp);

        /// <summary>The world box of a local box (centre, size) under this transform: its centre and three half-axes.</summary>
        internal void Box(Vector3 center, Vector3 size, out Vector3 c, out Vector3[] axes)
        {
            c = TransformPoint(center);
            Vector3 cc = c;
            axes = new[] { Vector3.right * size.x, Vector3.up * size.y, Vector3.forward * size.z }
                .Select(a => TransformPoint(center + a * 0.5f) - cc).ToArray();
        }

        internal Bounds WorldBounds(Vector3 center, Vector3 size)
        {
            Box(center, size, out Vector3 c, out Vector3[] axes);
            var ext = new Vector3(
                axes.Sum(a => Math.Abs(a.x)), axes.Sum(a => Math.Abs(a.y)), axes.Sum(a => Math.Abs(a.z)));
            return new Bounds(c, ext * 2f);
        }
    }

    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
        internal float ResumeAt;
        internal int StartedFrame;
    }

    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds) { Seconds = seconds; }
        internal float Seconds { get; }
    }
}
