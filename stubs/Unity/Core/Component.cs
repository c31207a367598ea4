// Stand-in for Unity's Component, Behaviour, MonoBehaviour and ScriptableObject (stubs/Unity): only the members this project calls; lifecycle state for the player loop.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        readonly GameObject m_GameObject;
        internal readonly PlayerLoop.Messages m_Info;
        internal bool m_Awoken, m_Running, m_Started;

        protected Component()
        {
            m_GameObject = PlayerLoop.s_Adding;
            m_Info = PlayerLoop.Info(GetType());
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled != value) { m_Enabled = value; PlayerLoop.EnabledChanged(this); } }
        }
        public bool isActiveAndEnabled => m_Running;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => PlayerLoop.Stop(routine);
    }

    public class ScriptableObject : Object
    {
        internal bool m_Live;

        protected ScriptableObject() { PlayerLoop.s_Objects.Add(this); }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.m_Live = true;
            PlayerLoop.Send(so, PlayerLoop.Awake);
            PlayerLoop.Send(so, PlayerLoop.OnEnable);
            return so;
        }
    }
}
