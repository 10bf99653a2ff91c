// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects and their component
// hierarchy, behaviours with Awake/OnEnable/Update/LateUpdate/OnDestroy, time, and the host's frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Models Unity objects in memory: a game object owns its components, Transform links form the
    /// hierarchy, and activating a subtree wakes its behaviours, which PlayerLoop.Step then updates
    /// each step. A destroyed object compares equal to null.
    /// </summary>
    public class Object
    {
        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;

        /// <summary>A copy of the original with every field duplicated (arrays and references shared).</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // This is a shallow copy, so a cloned GameObject shares its component list and
            // transform with the original, whereas Unity clones the whole hierarchy.
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Destruction is immediate here, unlike Unity, which defers it to the end of the
            // frame; a destroyed component gets no OnDestroy call.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target) { }

        // A destroyed object compares equal to null, as the engine's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Unity returns the name followed by the type in parentheses, while this stub returns the
        /// name alone.
        /// </summary>
        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public GameObject() : this("New Game Object") { }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour mb)
            {
                PlayerLoop.Register(mb);
                if (activeInHierarchy) mb.Activate();
            }
            return component;
        }

        internal void RemoveComponent(Component c) => _components.Remove(c);

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        internal IEnumerable<Component> Components => _components;

        public void SetActive(bool value)
        {
            // Deactivating calls no OnDisable in this stub, unlike Unity.
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (!wasActive && activeInHierarchy) transform.ActivateTree();
        }

        internal void DestroyTree()
        {
            transform.SetParent(null, false);
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyTree();
            foreach (var mb in _components.OfType<MonoBehaviour>().ToList()) mb.Invoke("OnDestroy");
            foreach (var c in _components) c.destroyed = true;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return null;
            var own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.Children)
            {
                var found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this runs no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Awake and OnEnable run when the behaviour becomes active; the frame loop calls Update and LateUpdate.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Invoke("Awake");
            }
            Invoke("OnEnable");
        }

        internal void Invoke(string method)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(this, null); }
                    catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        internal IReadOnlyList<Transform> Children => _children;

        public Vector3 position
        {
            // Rotation and scale are ignored, so world position is only the sum of local offsets,
            // unlike Unity's transform.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            bool wasActive = gameObject.activeInHierarchy;
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) position = world;
            if (!wasActive && gameObject.activeInHierarchy) ActivateTree();
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current._children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal void ActivateTree()
        {
            if (!gameObject.activeSelf) return;
            foreach (var mb in gameObject.Components.OfType<MonoBehaviour>().ToList()) mb.Activate();
            foreach (var child in _children.ToList()) child.ActivateTree();
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 _offsetMin, _offsetMax;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin { get => _offsetMin; set { _offsetMin = value; sizeDelta = _offsetMax - _offsetMin; } }
        public Vector2 offsetMax { get => _offsetMax; set { _offsetMax = value; sizeDelta = _offsetMax - _offsetMin; } }

        /// <summary>The size is sizeDelta plus the stretched share of the parent's rect.</summary>
        public Rect rect
        {
            get
            {
                var parentRect = parent as RectTransform;
                float w = sizeDelta.x + (parentRect != null ? parentRect.rect.width * (anchorMax.x - anchorMin.x) : 0f);
                float h = sizeDelta.y + (parentRect != null ? parentRect.rect.height * (anchorMax.y - anchorMin.y) : 0f);
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            var p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = p + new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = p + new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = p + new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>The host's loop: advances time and calls Update, then LateUpdate, on live active behaviours.</summary>
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        internal static void Register(MonoBehaviour mb) => Behaviours.Add(mb);

        public static void Step(float unscaledDelta = 1f / 60f)
        {
            Time.deltaTime = unscaledDelta * Time.timeScale;
            Time.unscaledTime += unscaledDelta;
            Time.time += Time.deltaTime;
            Behaviours.RemoveAll(b => b.destroyed);
            var live = Behaviours.Where(b => b.enabled && b.gameObject.activeInHierarchy).ToList();
            // Start is never called in this stub, unlike Unity, which runs it before a behaviour's
            // first Update.
            foreach (var b in live) b.Invoke("Update");
            foreach (var b in live.Where(b => !b.destroyed)) b.Invoke("LateUpdate");
        }

        public static void Run(float seconds, float unscaledDelta = 0.1f)
        {
            for (float t = 0f; t < seconds; t += unscaledDelta) Step(unscaledDelta);
        }
    }
}
