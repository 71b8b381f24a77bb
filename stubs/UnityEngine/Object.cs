// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour and MonoBehaviour,
// with Unity's null rules (a destroyed object equals null) and its life cycle (Awake on
// AddComponent, Start before the first Update, Update on each frame step, OnDestroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }


    public class Object
    {
        static int nextId;
        internal static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        int id = ++nextId;
        string objName = "";

        public Object() { live.Add(this); }

        public virtual string name { get { return objName; } set { objName = value; } }

        // A field-by-field copy that is a new, live object (Instantiate's first step).
        internal Object Copy()
        {
            Object o = (Object)MemberwiseClone();
            o.id = ++nextId;
            o.destroyed = false;
            live.Add(o);
            return o;
        }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }
        public override bool Equals(object o) { return o is Object other ? this == other : o == null && destroyed; }
        public override int GetHashCode() { return id; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (t > 0f) { Loop.Later(Time.time + t, () => DestroyImmediate(obj)); return; }
            // With no delay the object is destroyed at once, while Unity waits until after the
            // current Update loop.
            DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            // Unity refuses to destroy a Transform component and logs an error; here a Transform
            // would be removed like any other component.
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) c.Kill();
            else { obj.destroyed = true; live.Remove(obj); }
        }
        /// <summary>
        /// This does nothing in this stub; in Unity it keeps the object alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            return live.OfType<T>().Where(o => !o.destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(); }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // The copy is woken with Awake before its position and rotation are set, whereas in
            // Unity, Awake already sees the given pose.
            T copy = Instantiate(original, null, false);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }
        /// <summary>
        /// worldPositionStays is ignored, because Cloner always parents with false and keeps the
        /// original's local pose; Unity with true keeps the original's world pose instead.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = Cloner.Clone(src, parent);
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.GetComponent(original.GetType());
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { return !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public bool CompareTag(string t) { return tag == t; }

        /// <summary>
        /// Only Awake is sent on activation; Unity also calls OnEnable and OnDisable when the
        /// active state changes.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Activate();
        }

        // Awake of behaviours that haven't woken yet, down the hierarchy.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) if (c is Behaviour b) b.Wake();
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.Activate();
        }

        internal Component AddComponentInternal(Type t)
        {
            Component c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            components.Add(c);
            return c;
        }
        public Component AddComponent(Type t)
        {
            Component c = AddComponentInternal(t);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type t) { return components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c)); }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component[] GetComponents(Type t) { return components.Where(c => !c.destroyed && t.IsInstanceOfType(c)).ToArray(); }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform ch in transform.children.ToArray())
                foreach (GameObject g in ch.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false)
        {
            return SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(t)).ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public Component GetComponentInChildren(Type t, bool includeInactive = false) { return GetComponentsInChildren(t, includeInactive).FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInParent(Type t)
        {
            for (Transform x = transform; x != null; x = x.parent)
            {
                Component c = x.gameObject.GetComponent(t);
                if (c != null) return c;
            }
            return null;
        }
        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

        internal void Kill()
        {
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.Kill();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            foreach (Component c in components.AsEnumerable().Reverse().ToArray()) c.Kill();
            destroyed = true;
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public override string name { get { return go.name; } set { go.name = value; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        public bool CompareTag(string t) { return go.tag == t; }
        public Component GetComponent(Type t) { return go.GetComponent(t); }
        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponentInChildren(Type t, bool includeInactive = false) { return go.GetComponentInChildren(t, includeInactive); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return go.GetComponentInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) { return go.GetComponentsInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }
        public Component GetComponentInParent(Type t) { return go.GetComponentInParent(t); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }

        internal virtual void Kill()
        {
            if (destroyed) return;
            destroyed = true;
            live.Remove(this);
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started;
        /// <summary>
        /// Setting enabled only flips the flag, while Unity calls OnEnable or OnDisable on the
        /// change.
        /// </summary>
        public bool enabled { get { return isEnabled; } set { isEnabled = value; } }
        public bool isActiveAndEnabled { get { return isEnabled && go.activeInHierarchy; } }

        internal void Wake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Loop.Call(this, "Awake");
        }

        internal override void Kill()
        {
            if (destroyed) return;
            if (awoken) Loop.Call(this, "OnDestroy");
            base.Kill();
        }
    }

    public class MonoBehaviour : Behaviour { }
}
