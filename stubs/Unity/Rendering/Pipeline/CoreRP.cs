// Stand-in for SRP Core's RTHandle, CoreUtils, ProfilingSampler, ContextContainer and RenderPipelineManager (stubs/Unity): only the members this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class RTHandle
    {
        internal RenderTexture m_RT;
        internal Texture m_External;
        internal string m_Name = "";
        internal bool m_Owned;
        public RenderTexture rt => m_RT;
        public string name => m_Name;

        public void Release()
        {
            // A wrapped texture the handle does not own is left alone.
            if (m_RT != null && m_Owned) { m_RT.Release(); Object.Destroy(m_RT); }
            m_RT = null;
            m_External = null;
        }

        public static implicit operator Texture(RTHandle handle) => handle == null ? null : handle.m_RT != null ? handle.m_RT : handle.m_External;
        public override string ToString() => m_Name;
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(RenderTexture texture, bool transferOwnership = false) =>
            new RTHandle { m_RT = texture, m_Owned = transferOwnership, m_Name = texture != null ? texture.name : "" };

        public static RTHandle Alloc(Texture texture) =>
            texture is RenderTexture rt ? Alloc(rt) : new RTHandle { m_External = texture, m_Name = texture != null ? texture.name : "" };

        public static RTHandle Alloc(in RenderTextureDescriptor descriptor, FilterMode filterMode = FilterMode.Point, TextureWrapMode wrapMode = TextureWrapMode.Repeat,
            int anisoLevel = 1, float mipMapBias = 0f, string name = "")
        {
            // mipMapBias is ignored; Unity sets it on the allocated texture.
            var rt = new RenderTexture(descriptor) { name = name, filterMode = filterMode, wrapMode = wrapMode, anisoLevel = anisoLevel };
            rt.Create();
            return new RTHandle { m_RT = rt, m_Name = name, m_Owned = true };
        }
    }

    public static class CoreUtils
    {
        public static void Destroy(Object obj) { if (obj != null) Object.Destroy(obj); }
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle buffer) => cmd.target = buffer;
    }

    public class ProfilingSampler
    {
        public string name { get; }
        public bool enableRecording { get; set; }
        internal long m_Nanoseconds;
        public ProfilingSampler(string name) { this.name = name; }
        /// <summary>
        /// Always 0 because nothing is timed on a GPU here; Unity reports the measured GPU time.
        /// </summary>
        public float gpuElapsedTime => 0f;
    }

    public abstract class ContextItem { public virtual void Reset() { } }

    public class ContextContainer : IDisposable
    {
        readonly Dictionary<Type, ContextItem> m_Items = new Dictionary<Type, ContextItem>();
        public T Get<T>() where T : ContextItem, new() => m_Items.TryGetValue(typeof(T), out var item) ? (T)item : throw new InvalidOperationException($"Type {typeof(T).FullName} has not been created yet.");
        public T Create<T>() where T : ContextItem, new() { var item = new T(); m_Items[typeof(T)] = item; return item; }
        public void Dispose() => m_Items.Clear();
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void BeginCamera(ScriptableRenderContext context, Camera camera) => beginCameraRendering?.Invoke(context, camera);
        internal static void EndCamera(ScriptableRenderContext context, Camera camera) => endCameraRendering?.Invoke(context, camera);
    }
}
