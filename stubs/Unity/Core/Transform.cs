// Stand-in for Unity's Transform and RectTransform (stubs/Unity): only the members this project calls; a parent/child tree of local position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Transform parent => m_Parent;
        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.m_Children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (parent == m_Parent) return;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            bool was = gameObject.activeInHierarchy;
            var old = m_Parent;
            Attach(parent);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                if (parent != null) { var ps = parent.lossyScale; s = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z); }
                m_LocalScale = s;
            }
            if (was != gameObject.activeInHierarchy)
            {
                if (was) PlayerLoop.Deactivate(gameObject); else PlayerLoop.Activate(gameObject);
            }
            if (old != null) PlayerLoop.ChildrenChanged(old);
            if (parent != null) PlayerLoop.ChildrenChanged(parent);
        }

        internal void Attach(Transform parent)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
        }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        /// <summary>
        /// This property is read-only in this stub, unlike Unity, where localEulerAngles can also
        /// be set. eulerAngles, right and up below are likewise get-only here.
        /// </summary>
        public Vector3 localEulerAngles => m_LocalRotation.eulerAngles;

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Rotate(float xAngle, float yAngle, float zAngle) => m_LocalRotation *= Quaternion.Euler(xAngle, yAngle, zAngle);
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// This is a plain settable value in this stub. In Unity, rect is read-only and derived
        /// from the anchors, pivot and parent size.
        /// </summary>
        public Rect rect { get; set; }
    }
}
