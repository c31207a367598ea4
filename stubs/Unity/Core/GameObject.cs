// Stand-in for Unity's GameObject (stubs/Unity): only the members this project calls; holds components and the active flag, the player loop sends the messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            PlayerLoop.s_Objects.Add(this);
            PlayerLoop.Create(typeof(Transform), this);
        }

        public Transform transform => (Transform)m_Components[0];
        public int layer { get; set; }
        /// <summary>
        /// Any string is taken as a tag here, whereas Unity throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (transform.m_Parent == null || transform.m_Parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was == activeInHierarchy) return;
            if (value) PlayerLoop.Activate(this); else PlayerLoop.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// DisallowMultipleComponent is not checked here, so a second copy of such a component is
        /// added where Unity refuses it.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && !r.m_Type0.IsAbstract && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (componentType == typeof(RectTransform) && !(transform is RectTransform))
            {
                // A RectTransform takes the place of the Transform, as in Unity.
                var old = transform;
                var rt = (RectTransform)PlayerLoop.Create(componentType, this);
                m_Components.Remove(rt);
                m_Components[0] = rt;
                rt.m_LocalPosition = old.m_LocalPosition; rt.m_LocalRotation = old.m_LocalRotation; rt.m_LocalScale = old.m_LocalScale;
                rt.m_Children.AddRange(old.m_Children);
                foreach (var child in rt.m_Children) child.m_Parent = rt;
                if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
                rt.m_Parent = old.m_Parent;
                old.m_Destroyed = PlayerLoop.s_Dirty = true;
                return rt;
            }
            var c = PlayerLoop.Create(componentType, this);
            if (activeInHierarchy) PlayerLoop.Wake(c);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (c.GetType().Name == type) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t) return t;
            return default;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var c in m_Components) if (c is T t) found.Add(t);
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(found, includeInactive, true);
            return found.Count > 0 ? found[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(found, includeInactive, false);
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_Components) if (c is T found) return found;
            return default;
        }

        // Depth first, this object first; inactive children are left out unless asked for.
        bool Collect<T>(List<T> found, bool includeInactive, bool first)
        {
            foreach (var c in m_Components)
                if (c is T t) { found.Add(t); if (first) return true; }
            foreach (var child in transform.m_Children)
                if ((includeInactive || child.gameObject.m_ActiveSelf) && child.gameObject.Collect(found, includeInactive, first)) return true;
            return false;
        }
    }
}
