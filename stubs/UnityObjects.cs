// Stand-in for the Unity engine's object model, which cannot be had here: a plain scene of game
// objects with components, a parent/child hierarchy and the rect layout of screen-space canvases.
// Not an engine: the host (example/) sends Update, LateUpdate and OnGUI itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool _destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        /// <summary>
        /// The object is marked destroyed at once and leaves its game object or the scene, so it
        /// compares equal to null right after the call. Unity delays the actual destruction until
        /// after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c._destroyed = true; c.gameObject._components.Remove(c); }
        }

        /// <summary>
        /// Clones a game object with its components and children, under the given parent. Fields that
        /// point into the original's tree point into the copy's, as in the engine.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy's behaviours get no Awake call here, while Unity runs Awake on active ones
            // during Instantiate. MemberwiseClone also copies every field, private and
            // unserialized ones included, whereas Unity copies only serialized fields.
            var map = new Dictionary<Object, Object>();
            GameObject copy = original.CloneTree(map);
            foreach (Object c in map.Values)
                for (Type t = c.GetType(); t != typeof(Component) && t != typeof(GameObject); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped))
                            f.SetValue(c, mapped);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent);
            return copy;
        }

        /// <summary>Active game objects of the scene, or their components of type T.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject._scene.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T t) found.Add(t);
                else found.AddRange(go._components.OfType<T>());
            }
            return found.ToArray();
        }

        internal Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> _scene = new List<GameObject>();
        internal List<Component> _components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            _scene.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform)) AddComponent(t);
        }

        /// <summary>
        /// Only sets the flag: no Awake, OnEnable or OnDisable is sent, unlike Unity, which calls
        /// them on activation and deactivation.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>Empties the scene (the host's way to start a new world).</summary>
        public static void ClearScene()
        {
            foreach (GameObject go in _scene.ToArray()) go._destroyed = true;
            _scene.Clear();
        }

        /// <summary>
        /// Matches only the exact name of an active object. Unity also accepts a path with slashes,
        /// a parent's name followed by a child's.
        /// </summary>
        public static GameObject Find(string name) => _scene.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and, for a behaviour, runs its Awake as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            // Awake runs here even when the object is inactive, and neither OnEnable nor Start is
            // called. Unity defers Awake on an inactive object until it is activated.
            c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public Component GetComponent(string type) => _components.FirstOrDefault(c => c.GetType().Name == type);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go._components.OfType<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, found, includeInactive);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject._components.OfType<T>());
            return found.ToArray();
        }

        /// <summary>
        /// Passing true makes this search inactive game objects too. Unity's parameterless
        /// GetComponentInParent only finds components on active game objects.
        /// </summary>
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(true).FirstOrDefault();

        /// <summary>Calls the named method, without parameters, on every component that has one.</summary>
        public void SendMessage(string methodName)
        {
            // A name that no component has is silently ignored here. Unity's default SendMessage
            // reports an error when no receiver is found.
            foreach (Component c in _components.ToArray())
                c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Cast<Transform>().ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null);
            _destroyed = true;
            foreach (Component c in _components) c._destroyed = true;
            _scene.Remove(this);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)CloneObject();
            map[this] = copy;
            copy._components = new List<Component>();
            foreach (Component c in _components)
            {
                var cc = (Component)c.CloneObject();
                map[c] = cc;
                cc.gameObject = copy;
                copy._components.Add(cc);
                if (cc is Transform t) { copy.transform = t; t._children = new List<Transform>(); t._parent = null; }
            }
            _scene.Add(copy);
            foreach (Transform child in transform) child.gameObject.CloneTree(map).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public void SendMessage(string methodName) => gameObject.SendMessage(methodName);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        /// <summary>
        /// A plain stored value: moving or reparenting the parent leaves it unchanged. In Unity,
        /// position is world space derived from the parent chain.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = Vector3.forward;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => _children.Count;

        public void SetParent(Transform newParent)
        {
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
        }

        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// Looks only at direct children, by exact name. Unity's Transform.Find also accepts a
        /// slash-separated path to deeper descendants.
        /// </summary>
        public Transform Find(string childName) => _children.FirstOrDefault(c => c.name == childName);
        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    /// <summary>
    /// Rect layout as the engine computes it: the parent's rect, the anchors, anchoredPosition,
    /// sizeDelta, pivot and localScale give the rect and its corners in screen pixels. A root with a
    /// Canvas covers the screen, divided by its scale factor.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        private RectTransform ParentRt => parent as RectTransform;
        private Canvas RootCanvas => ParentRt == null ? GetComponent<Canvas>() : null;

        public Rect rect
        {
            get
            {
                Canvas canvas = RootCanvas;
                Vector2 size;
                if (canvas != null) size = new Vector2(Screen.width / canvas.scaleFactor, Screen.height / canvas.scaleFactor);
                else
                {
                    Rect p = ParentRt != null ? ParentRt.rect : new Rect(0f, 0f, 0f, 0f);
                    size = new Vector2(p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Position of the pivot in the parent's rect space.</summary>
        private Vector2 LocalPivot()
        {
            if (ParentRt == null) return Vector2.zero;
            Rect p = ParentRt.rect;
            float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x, ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
            return new Vector2(p.x + p.width * ax, p.y + p.height * ay) + anchoredPosition;
        }

        /// <summary>A point of this rect's space in screen pixels.</summary>
        public Vector3 TransformPoint(Vector3 local)
        {
            Canvas canvas = RootCanvas;
            if (canvas != null) return new Vector3(Screen.width / 2f + local.x * canvas.scaleFactor, Screen.height / 2f + local.y * canvas.scaleFactor, 0f);
            Vector2 at = LocalPivot();
            var inParent = new Vector3(at.x + local.x * localScale.x, at.y + local.y * localScale.y, 0f);
            return ParentRt != null ? ParentRt.TransformPoint(inParent) : inParent;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in screen pixels (y up).</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    /// <summary>A screen-space canvas: its scale factor turns canvas units into pixels.</summary>
    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }
}
