// Stand-in for Unity's Instantiate: copies a GameObject hierarchy with its components, points
// references inside the copied hierarchy at the copies, then wakes the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject src, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            foreach (Object o in map.Values)
                if (o is Component c && !(c is Transform)) Remap(c, c.GetType(), map);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.Activate();
            return copy;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject g = new GameObject(src.name);
            g.layer = src.layer;
            g.tag = src.tag;
            if (!src.activeSelf) g.SetActive(false);
            Transform t = g.transform, st = src.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[src] = g;
            map[st] = t;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                // Each component is copied field by field, so private and non-serialized fields
                // carry over as well; Unity's Instantiate copies only serialized fields and leaves
                // the others at their initial values.
                Component k = (Component)c.Copy();
                k.go = g;
                if (k is Behaviour b) { b.awoken = false; b.started = false; }
                g.components.Add(k);
                map[c] = k;
            }
            foreach (Transform ch in st.children)
                CopyTree(ch.gameObject, map).transform.SetParent(t, false);
            return g;
        }

        static void Remap(object target, Type type, Dictionary<Object, Object> map)
        {
            for (Type x = type; x != null && x != typeof(Component) && x != typeof(Behaviour) && x != typeof(MonoBehaviour) && x != typeof(object); x = x.BaseType)
                foreach (FieldInfo f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    f.SetValue(target, Map(f.GetValue(target), map));
                }
        }

        static object Map(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            // Only direct fields, arrays and List<T> of Object are pointed at the copies, so
            // references held inside nested classes or structs still point at the original
            // hierarchy, unlike Unity, which remaps them as well.
            if (v is Array a && !a.GetType().GetElementType().IsValueType && a.GetType().GetElementType() != typeof(string))
            {
                Array n = (Array)a.Clone();
                for (int i = 0; i < n.Length; i++) n.SetValue(Map(n.GetValue(i), map), i);
                return n;
            }
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(t.GetGenericArguments()[0]))
            {
                IList n = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) n.Add(Map(e, map));
                return n;
            }
            return v;
        }
    }
}
