// Stand-in for URP's renderer features, passes and frame data (stubs/Unity): only the members this project calls; UniversalRenderPipeline drives them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        AfterRenderingOpaques = 300, BeforeRenderingTransparents = 450, BeforeRenderingPostProcessing = 550,
    }

    [Flags] public enum ScriptableRenderPassInput { None = 0, Color = 4 }

    public abstract class ScriptableRendererFeature : ScriptableObject, IDisposable
    {
        bool m_Active = true;
        public bool isActive => m_Active;
        public void SetActive(bool active) => m_Active = active;
        public abstract void Create();
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
        public virtual void SetupRenderPasses(ScriptableRenderer renderer, in RenderingData renderingData) { }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        protected internal ProfilingSampler profilingSampler { get; set; }
        protected ScriptableRenderPass() { profilingSampler = new ProfilingSampler(GetType().Name); }
        public virtual void Execute(ScriptableRenderContext context, ref RenderingData renderingData) { }
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public class ScriptableRenderer
    {
        internal readonly List<ScriptableRenderPass> activeRenderPassQueue = new List<ScriptableRenderPass>();
        internal RTHandle m_Color;
        public RTHandle cameraColorTargetHandle => m_Color;
        public void EnqueuePass(ScriptableRenderPass pass) => activeRenderPassQueue.Add(pass);
    }

    public struct CameraData
    {
        public Camera camera;
        public ScriptableRenderer renderer;
        public RenderTextureDescriptor cameraTargetDescriptor;
        public float renderScale;
        public bool isSceneViewCamera;
        public Rect pixelRect;
        public int pixelWidth, pixelHeight;
        // The camera colour target here is always an intermediate texture, never the back buffer.
        public bool IsHandleYFlipped(RTHandle handle) => true;
    }

    public struct RenderingData
    {
        public CameraData cameraData;
    }

    public class UniversalCameraData : ContextItem
    {
        public Camera camera;
        public RenderTextureDescriptor cameraTargetDescriptor;
        public Rect pixelRect;
        public int pixelWidth, pixelHeight;
        public ScriptableRenderer renderer;
    }

    public class UniversalResourceData : ContextItem
    {
        public TextureHandle activeColorTexture => cameraColor;
        public TextureHandle cameraColor { get; internal set; }
        public TextureHandle backBufferColor { get; internal set; }
        public bool isActiveTargetBackBuffer { get; internal set; }
    }

    public static class RenderingUtils
    {
        // Allocates (or reallocates) when the handle is missing or its texture no longer matches.
        public static bool ReAllocateHandleIfNeeded(ref RTHandle handle, in RenderTextureDescriptor descriptor, FilterMode filterMode = FilterMode.Point,
            TextureWrapMode wrapMode = TextureWrapMode.Repeat, int anisoLevel = 1, float mipMapBias = 0f, string name = "")
        {
            var rt = handle?.rt;
            if (rt != null && rt.width == descriptor.width && rt.height == descriptor.height && rt.graphicsFormat == descriptor.graphicsFormat
                && rt.filterMode == filterMode && rt.wrapMode == wrapMode && handle.name == name)
                return false;
            handle?.Release();
            handle = RTHandles.Alloc(descriptor, filterMode, wrapMode, anisoLevel, mipMapBias, name);
            return true;
        }
    }

    public class PixelPerfectCamera : MonoBehaviour
    {
        public enum GridSnapping { None, PixelSnapping, UpscaleRenderTexture }
        public enum CropFrame { None }
        public int assetsPPU { get; set; } = 100;
        public int refResolutionX { get; set; } = 320;
        public int refResolutionY { get; set; } = 180;
        public GridSnapping gridSnapping { get; set; }
        public CropFrame cropFrame { get; set; }
    }

    public class ShadowCaster2D : MonoBehaviour
    {
        public Vector3[] shapePath { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal.Internal
{
    // The project only names this namespace in a using directive.
    internal static class InternalNamespace { }
}
