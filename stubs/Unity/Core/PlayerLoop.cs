// Stand-in for the host side of Unity's player loop (stubs/Unity): boots [RuntimeInitializeOnLoadMethod]s and runs frames, sending the script messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        public static bool QuitRequested;

        internal static readonly List<Object> s_Objects = new List<Object>();
        // Components with any message, by DefaultExecutionOrder and then creation.
        internal static readonly List<Component> s_Components = new List<Component>();
        internal static readonly List<Object> s_Doomed = new List<Object>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static GameObject s_Adding;
        internal static bool s_Dirty, s_InFrame;

        internal const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnDisable = 6, OnDestroy = 7, OnTransformChildrenChanged = 8;
        static readonly string[] s_Names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy", "OnTransformChildrenChanged" };

        internal sealed class Messages
        {
            internal readonly MethodInfo[] m = new MethodInfo[9];
            internal int order;
            internal bool any;
        }
        static readonly Dictionary<Type, Messages> s_Info = new Dictionary<Type, Messages>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Named = new Dictionary<(Type, string), MethodInfo>();

        internal static Messages Info(Type type)
        {
            if (s_Info.TryGetValue(type, out var info)) return info;
            info = new Messages { order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0 };
            for (int i = 0; i < s_Names.Length; i++) info.any |= (info.m[i] = Find(type, s_Names[i], false)) != null;
            return s_Info[type] = info;
        }

        static MethodInfo Find(Type type, string name, bool oneArg)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == name && (m.GetParameters().Length == 0 || oneArg && m.GetParameters().Length == 1)) return m;
            return null;
        }

        static object Call(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static object Send(object target, int message)
        {
            var m = (target is Component c ? c.m_Info : Info(target.GetType())).m[message];
            return m == null ? null : Call(m, target, null);
        }

        public static void Message(GameObject go, string method, object arg)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                // Disabled components are skipped here, unlike Unity's SendMessage, which also
                // calls them. A missing receiver gives no error here, where Unity logs one by
                // default.
                if (!(c is MonoBehaviour mb) || !mb.m_Enabled || mb.m_Destroyed) continue;
                var key = (c.GetType(), method);
                if (!s_Named.TryGetValue(key, out var m)) s_Named[key] = m = Find(key.Item1, method, true);
                if (m != null) Call(m, c, m.GetParameters().Length == 1 ? new[] { arg } : null);
            }
        }

        internal static Component Create(Type type, GameObject go)
        {
            var before = s_Adding;
            s_Adding = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { s_Adding = before; }
            go.m_Components.Add(c);
            s_Objects.Add(c);
            if (c.m_Info.any)
            {
                int i = s_Components.Count;
                while (i > 0 && s_Components[i - 1].m_Info.order > c.m_Info.order) i--;
                s_Components.Insert(i, c);
            }
            return c;
        }

        // Awake once, then OnEnable, for a component whose object is active.
        internal static void Wake(Component c)
        {
            if (c.m_Destroyed || !c.gameObject.activeInHierarchy) return;
            if (!c.m_Awoken) { c.m_Awoken = true; Send(c, Awake); }
            if (!c.m_Running && !c.m_Destroyed && (!(c is Behaviour b) || b.m_Enabled) && c.gameObject.activeInHierarchy)
            {
                c.m_Running = true;
                Send(c, OnEnable);
            }
        }

        static void Sleep(Component c)
        {
            if (c.m_Running) { c.m_Running = false; Send(c, OnDisable); }
            if (c is MonoBehaviour mb) StopAll(mb);
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray()) Wake(c);
            foreach (var child in go.transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray()) Sleep(c);
            foreach (var child in go.transform.m_Children.ToArray()) Deactivate(child.gameObject);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || !b.m_Awoken || !b.gameObject.activeInHierarchy) return;
            if (b.m_Enabled && !b.m_Running) { b.m_Running = true; Send(b, OnEnable); }
            else if (!b.m_Enabled && b.m_Running) { b.m_Running = false; Send(b, OnDisable); }
        }

        internal static void ChildrenChanged(Transform t)
        {
            foreach (var c in t.gameObject.m_Components.ToArray())
                if (c.m_Running) Send(c, OnTransformChildrenChanged);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_Destroyed) return;
            s_Dirty = true;
            switch (o)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    Kill(go);
                    var parent = go.transform.m_Parent;
                    if (parent == null) break;
                    parent.m_Children.Remove(go.transform);
                    ChildrenChanged(parent);
                    break;
                // Destroying a Transform is silently ignored in this stub; Unity logs an error and
                // leaves it in place.
                case Transform _:
                    break;
                case Component c:
                    Sleep(c);
                    if (c.m_Awoken) Send(c, OnDestroy);
                    c.m_Destroyed = true;
                    c.gameObject.m_Components.Remove(c);
                    break;
                case ScriptableObject so:
                    if (so.m_Live) { Send(so, OnDisable); Send(so, OnDestroy); }
                    so.m_Destroyed = true;
                    break;
                default:
                    o.m_Destroyed = true;
                    break;
            }
        }

        // OnDestroy for every component that was awake, children after their parent.
        static void Kill(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Awoken && !c.m_Destroyed) Send(c, OnDestroy);
                if (c is MonoBehaviour mb) StopAll(mb);
                c.m_Destroyed = true;
            }
            foreach (var child in go.transform.m_Children.ToArray()) Kill(child.gameObject);
            go.m_Destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner };
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c) { if (c != null) c.m_Done = true; }

        internal static void StopAll(MonoBehaviour mb)
        {
            foreach (var c in s_Coroutines) if (ReferenceEquals(c.m_Owner, mb)) c.m_Done = true;
        }

        // Runs the routine up to its next wait; nested routines run inside it, a finished one resumes its waiters.
        static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                var top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.m_Done = true; return; }
                if (c.m_Done) return;
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count > 0) continue;
                    c.m_Done = true;
                    foreach (var waiter in s_Coroutines.ToArray())
                        if (!waiter.m_Done && waiter.m_Wait == c) { waiter.m_Wait = null; Step(waiter); }
                    return;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                if (y is Coroutine other && other.m_Done) continue;
                c.m_Wait = y;
                c.m_Frame = y is WaitForEndOfFrame && s_InFrame ? Time.frameCount : Time.frameCount + 1;
                if (y is WaitForSeconds s) c.m_Until = Time.s_Time + s.m_Seconds;
                return;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done || (c.m_Wait is WaitForEndOfFrame) != endOfFrame || Time.frameCount < c.m_Frame) continue;
                if (c.m_Wait is WaitForSeconds && Time.s_Time + 1e-6 < c.m_Until || c.m_Wait is Coroutine w && !w.m_Done) continue;
                c.m_Wait = null;
                Step(c);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        static void StartAll()
        {
            for (bool any = true; any;)
            {
                any = false;
                foreach (var c in s_Components.ToArray())
                    if (!c.m_Started && c.m_Running && !c.m_Destroyed)
                    {
                        c.m_Started = any = true;
                        if (Send(c, Start) is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
                    }
            }
        }

        static void Each(int message)
        {
            foreach (var c in s_Components.ToArray())
                if (c.m_Started && c.m_Running && c.m_Info.m[message] != null) Send(c, message);
        }

        public static void Run(int frames = 1)
        {
            for (int f = 0; f < frames; f++)
            {
                Time.Advance();
                s_InFrame = true;
                StartAll();
                while (Time.s_Fixed + Time.fixedDeltaTime <= Time.s_Time + 1e-6)
                {
                    Time.s_Fixed += Time.fixedDeltaTime;
                    Time.s_InFixed = true;
                    Each(FixedUpdate);
                    Physics2D.Simulate(Time.fixedDeltaTime);
                    Time.s_InFixed = false;
                }
                Each(Update);
                RunCoroutines(false);
                Each(LateUpdate);
                s_InFrame = false;
                UniversalRenderPipeline.RenderFrame();
                RunCoroutines(true);
                while (s_Doomed.Count > 0)
                {
                    var doomed = s_Doomed.ToArray();
                    s_Doomed.Clear();
                    foreach (var o in doomed) DestroyNow(o);
                }
                if (s_Dirty)
                {
                    s_Dirty = false;
                    s_Objects.RemoveAll(o => o.m_Destroyed);
                    s_Components.RemoveAll(c => c.m_Destroyed);
                }
            }
        }

        public static void Boot()
        {
            foreach (var when in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                RunInitializers(when);
        }

        public static void SceneLoaded() => RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);

        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            // The loaded assemblies that reference this one, and the ones they reference in turn.
            var stub = typeof(Object).Assembly;
            string name = stub.GetName().Name;
            var seen = new HashSet<Assembly>();
            var todo = new Stack<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (todo.Count > 0)
            {
                var a = todo.Pop();
                if (a.IsDynamic || !seen.Add(a) || a != stub && !Array.Exists(a.GetReferencedAssemblies(), r => r.Name == name)) continue;
                foreach (var r in a.GetReferencedAssemblies())
                    try { todo.Push(Assembly.Load(r)); } catch (Exception) { }
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in types)
                    if (!t.ContainsGenericParameters)
                        foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                            if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == when) Call(m, null, null);
            }
        }

        public static void Reset()
        {
            foreach (var o in s_Objects.ToArray())
                if (o is GameObject go && go.transform.m_Parent == null) DestroyNow(go);
            foreach (var o in s_Objects.ToArray()) DestroyNow(o);
            s_Objects.Clear();
            s_Components.Clear();
            s_Doomed.Clear();
            s_Coroutines.Clear();
            s_Dirty = s_InFrame = QuitRequested = false;
            Time.Reset();
            Screen.SetResolution(1280, 720);
        }
    }
}
