// Stand-in for Unity's UnityEngine.Object (stubs/Unity): only the members this project calls; destroyed objects compare equal to null, Instantiate copies hierarchies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        internal string m_Name;
        internal bool m_Destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject.m_Name : m_Name;
            set { if (this is Component c) c.gameObject.m_Name = value; else m_Name = value; }
        }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.m_Destroyed;
            if (b is null) return a.m_Destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_Destroyed;

        /// <summary>
        /// The object is queued for the player loop, which destroys it after rendering and the
        /// end-of-frame coroutines, so it is still drawn that frame; Unity destroys it after the
        /// Update loop and before rendering.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) PlayerLoop.s_Doomed.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) PlayerLoop.DestroyNow(obj); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var o in PlayerLoop.s_Objects)
                if (o is T t && !o.m_Destroyed && (findObjectsInactive == FindObjectsInactive.Include
                    || (o as GameObject ?? (o as Component)?.gameObject)?.activeInHierarchy != false))
                    found.Add(t);
            return found.ToArray();
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, true, position, rotation);

        static T Clone<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            if (go == null)
            {
                var copy = (Object)New(original.GetType());
                CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var root = CloneTree(go, map, null);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(c, pair.Value, map, 0);
                    if (c is Behaviour b) ((Behaviour)pair.Value).m_Enabled = b.m_Enabled;
                }
            root.name = go.name + "(Clone)";
            if (parent != null) root.transform.Attach(parent);
            if (place) root.transform.SetPositionAndRotation(position, rotation);
            if (root.activeInHierarchy) PlayerLoop.Activate(root);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, Transform parent)
        {
            var dst = new GameObject(src.name) { m_ActiveSelf = src.m_ActiveSelf, layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            if (src.transform is RectTransform rt) dst.AddComponent<RectTransform>().rect = rt.rect;
            Transform s = src.transform, d = dst.transform;
            d.m_LocalPosition = s.m_LocalPosition; d.m_LocalRotation = s.m_LocalRotation; d.m_LocalScale = s.m_LocalScale;
            if (parent != null) d.Attach(parent);
            map[src] = dst; map[s] = d;
            for (int i = 1; i < src.m_Components.Count; i++)
                map[src.m_Components[i]] = PlayerLoop.Create(src.m_Components[i].GetType(), dst);
            foreach (var child in s.m_Children) CloneTree(child.gameObject, map, d);
            return dst;
        }

        static readonly Assembly s_Stub = typeof(Object).Assembly;

        static object New(Type t) => t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // Unity's serialization rules for the project's types; every field of the stand-in's own types.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            for (var t = src.GetType(); t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsNotSerialized || t.Assembly != s_Stub && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || !Serialized(f.FieldType)))
                        continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), map, depth));
                }
        }

        /// <summary>
        /// Any struct counts here, and so do arrays of arrays and lists of lists, whereas Unity
        /// skips custom structs not marked [Serializable] and serializes no nested arrays or lists.
        /// </summary>
        static bool Serialized(Type t) => t.IsPrimitive || t.IsEnum || t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.IsArray && Serialized(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serialized(t.GetGenericArguments()[0])
            || t.IsClass && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly && (t.Assembly == s_Stub || t.IsDefined(typeof(SerializableAttribute), false));

        static object CloneValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (v == null || v is string || v is Delegate || depth > 10) return v;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                var e = t.GetElementType();
                if (a.Rank == 1 && !e.IsPrimitive && !e.IsEnum)
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CloneValue(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) list.Add(CloneValue(e, map, depth + 1));
                return list;
            }
            if (t.Assembly == typeof(object).Assembly) return v;
            var n = New(t);
            CopyFields(v, n, map, depth + 1);
            return n;
        }
    }
}
