// Stand-in for Unity's engine (UnityEngine.dll): objects, game objects, components and transforms,
// with Unity's waking of behaviours (Awake, then OnEnable, found by name, when an object first becomes
// active in the hierarchy) and its copying of whole hierarchies. Destroy acts at once here.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0 }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool aNone = ReferenceEquals(a, null) || a.destroyed, bNone = ReferenceEquals(b, null) || b.destroyed;
            return aNone || bNone ? aNone && bNone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override string ToString() { return name; }

        internal Object Clone() { return (Object)MemberwiseClone(); }

        // Only game objects are copied here: nothing asks for a copy of anything else.
        public static T Instantiate<T>(T original) where T : Object
        {
            // A component passed here fails the cast to GameObject and throws, where Unity copies
            // the component's whole game object and returns the copy's matching component.
            return (T)(Object)Copy((GameObject)(Object)original, null);
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored: the copy keeps its local position, rotation and scale
            // under the new parent, as false does in Unity, whereas true in Unity keeps its world
            // pose.
            return Copy(original, parent);
        }

        // The copy of a whole hierarchy, named as Unity names it, with references inside it pointing at
        // the copies; it is woken once it is in place.
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Tree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component k) Point(k, map);
            copy.transform.Hang(parent);
            GameObject.Wake(copy);
            return copy;
        }

        private static GameObject Tree(GameObject from, Dictionary<Object, Object> map)
        {
            var g = new GameObject(from.name, false) { layer = from.layer, tag = from.tag, hideFlags = from.hideFlags };
            g.activeSelf = from.activeSelf;
            map[from] = g;
            foreach (var c in from.components)
            {
                // MemberwiseClone copies every field, unserialized private ones too, which Unity's
                // copy leaves at their defaults; arrays of non-Object types and other collections
                // stay shared with the original.
                var k = (Component)c.Clone();
                k.gameObject = g;
                k.woken = false;
                if (k is Transform t) { t.parent_ = null; t.children = new List<Transform>(); }
                g.components.Add(k);
                map[c] = k;
            }
            foreach (var child in from.transform.children)
                Tree(child.gameObject, map).transform.Hang(g.transform);
            return g;
        }

        private static readonly Dictionary<Type, List<FieldInfo>> fieldsOf = new Dictionary<Type, List<FieldInfo>>();

        // Every field of a copied component that holds something of the copied hierarchy is pointed at
        // the copy; arrays and lists are copied with it.
        private static void Point(Component k, Dictionary<Object, Object> map)
        {
            if (!fieldsOf.TryGetValue(k.GetType(), out var fields))
            {
                fields = new List<FieldInfo>();
                for (var t = k.GetType(); t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        fields.Add(f);
                fieldsOf[k.GetType()] = fields;
            }
            foreach (var f in fields)
            {
                var v = f.GetValue(k);
                if (v is Object o) { if (map.TryGetValue(o, out var to)) f.SetValue(k, to); }
                else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                {
                    var b = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) b.SetValue(Mapped(a.GetValue(i), map), i);
                    f.SetValue(k, b);
                }
                else if (v is System.Collections.IList l && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                {
                    var m = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) m.Add(Mapped(e, map));
                    f.SetValue(k, m);
                }
            }
        }

        private static object Mapped(object o, Dictionary<Object, Object> map)
        {
            return o is Object u && map.TryGetValue(u, out var to) ? to : o;
        }

        public static void Destroy(Object o) { DestroyImmediate(o); }

        public static void DestroyImmediate(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                // Nothing destroyed here is sent OnDisable or OnDestroy, unlike Unity.
                foreach (var c in g.components) c.destroyed = true;
                g.transform.Hang(null);
                GameObject.live.Remove(g);
            }
            else if (o is Component c && !(o is Transform)) c.gameObject.components.Remove(c);
            else if (o is Transform) return;
            // A Transform never gets here: it is left alone without a word, where Unity refuses to
            // destroy a transform and logs an error.
            o.destroyed = true;
        }

        /// <summary>
        /// Does nothing, where Unity moves the object into a scene that lasts across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            // Only components are searched, so asking for GameObject gives an empty array here,
            // where Unity returns the active game objects.
            foreach (var g in GameObject.live.ToArray())
                if (g.activeInHierarchy)
                    foreach (var c in g.components) if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        /// <summary>
        /// Any string is taken as a tag; Unity throws when a tag that is not defined is set.
        /// </summary>
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            live.Add(this);
            if (withTransform) components.Add(new Transform { gameObject = this });
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }

        public bool activeInHierarchy
        {
            get { return !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Turning an object off sends no OnDisable, and turning it on again sends no second
            // OnEnable to behaviours already woken, unlike Unity.
            activeSelf = value;
            if (value) Wake(this);
        }

        public bool CompareTag(string tag) { return this.tag == tag; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Wake(this);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default(T); }
        public T[] GetComponents<T>() { var all = new List<T>(); foreach (var c in components) if (c is T t) all.Add(t); return all.ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var all = new List<T>();
            Gather(this, includeInactive, all);
            return all.ToArray();
        }

        private static void Gather<T>(GameObject g, bool includeInactive, List<T> all)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.components) if (c is T t) all.Add(t);
            foreach (var child in g.transform.children) Gather(child.gameObject, includeInactive, all);
        }

        // Awake and then OnEnable, once, for every behaviour below an object that is active in the
        // hierarchy and not yet woken.
        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.components.ToArray())
            {
                if (c.woken || c.destroyed || !(c is MonoBehaviour)) continue;
                c.woken = true;
                // Start is never sent, unlike Unity.
                MonoBehaviour.Send(c, "Awake");
                if (!c.destroyed) MonoBehaviour.Send(c, "OnEnable");
                if (g.destroyed) return;
            }
            foreach (var child in g.transform.children.ToArray()) Wake(child.gameObject);
        }
    }

    public class Component : Object
    {
        internal bool woken;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        public bool CompareTag(string tag) { return gameObject.CompareTag(tag); }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: setting it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<string, MethodInfo> found = new Dictionary<string, MethodInfo>();

        // A message found by its name on the behaviour's kind or the kinds it comes from, as Unity does.
        public static void Send(Component c, string message)
        {
            string key = c.GetType().AssemblyQualifiedName + ":" + message;
            if (!found.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                found[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.Log(e.InnerException.GetType().Name + ": " + e.InnerException.Message + "\n" + e.InnerException.StackTrace); }
        }
    }

    public class Transform : Component
    {
        internal Transform parent_;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parent_; } set { SetParent(value, true); } }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (var name in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in at.children) if (child.name == name) { next = child; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parent_) if (t == parent) return true;
            return false;
        }

        internal void Hang(Transform to)
        {
            if (parent_ != null) parent_.children.Remove(this);
            parent_ = to;
            if (to != null) to.children.Add(this);
        }

        public void SetParent(Transform to, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            Hang(to);
            if (worldPositionStays)
            {
                localPosition = to == null ? p : Quaternion.Inverse(to.rotation) * Vector3.Divide(p - to.position, to.lossyScale);
                localRotation = to == null ? r : Quaternion.Inverse(to.rotation) * r;
                localScale = to == null ? s : Vector3.Divide(s, to.lossyScale);
            }
            GameObject.Wake(gameObject);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent_ == null ? local : parent_.TransformPoint(local);
        }

        public Vector3 position { get { return parent_ == null ? localPosition : parent_.TransformPoint(localPosition); } }
        public Quaternion rotation { get { return parent_ == null ? localRotation : parent_.rotation * localRotation; } }
        public Vector3 lossyScale { get { return parent_ == null ? localScale : Vector3.Scale(parent_.lossyScale, localScale); } }
    }
}
