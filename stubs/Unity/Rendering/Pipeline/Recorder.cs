// Stand-in for Unity's profiling Recorder (stubs/Unity): only the members this project calls; CPU time of the render-graph passes run under its name in the last frame, no GPU time.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Profiling
{
    public sealed class Recorder
    {
        static readonly Dictionary<string, Recorder> s_All = new Dictionary<string, Recorder>();
        static readonly HashSet<ProfilingSampler> s_Samplers = new HashSet<ProfilingSampler>();
        long m_Nanoseconds;
        int m_Count;

        public static Recorder Get(string samplerName)
        {
            if (!s_All.TryGetValue(samplerName, out var r)) s_All[samplerName] = r = new Recorder();
            return r;
        }

        public bool enabled { get; set; }
        public long elapsedNanoseconds => m_Nanoseconds;
        public long gpuElapsedNanoseconds => 0;

        // Called at the start of each rendered frame: the values then describe that frame.
        internal static void BeginFrame()
        {
            foreach (var r in s_All.Values) { r.m_Nanoseconds = 0; r.m_Count = 0; }
            foreach (var s in s_Samplers) s.m_Nanoseconds = 0;
        }

        // A pass counts for its own name, its sampler's name and the name of the ScriptableRenderPass that recorded it.
        internal static void Add(long nanoseconds, string pass, ProfilingSampler sampler, string owner)
        {
            if (sampler != null) { s_Samplers.Add(sampler); sampler.m_Nanoseconds += nanoseconds; }
            Add(nanoseconds, pass);
            if (sampler != null && sampler.name != pass) Add(nanoseconds, sampler.name);
            if (owner != null && owner != pass && owner != sampler?.name) Add(nanoseconds, owner);
        }

        static void Add(long nanoseconds, string name)
        {
            if (name != null && s_All.TryGetValue(name, out var r) && r.enabled) { r.m_Nanoseconds += nanoseconds; r.m_Count++; }
        }
    }
}
