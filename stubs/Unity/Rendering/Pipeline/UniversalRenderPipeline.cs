// Stand-in for URP's pipeline (stubs/Unity): holds the renderer features, renders each camera through a render graph and keeps what the last camera recorded (LastPasses).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public static class UniversalRenderPipeline
    {
        public static List<ScriptableRendererFeature> RendererFeatures { get; } = new List<ScriptableRendererFeature>();
        // The passes the last rendered camera executed, in order, each with its draws.
        public static List<RecordedPass> LastPasses { get; private set; } = new List<RecordedPass>();
        public static Camera LastCamera { get; private set; }
        internal static List<RecordedPass> s_Recording = new List<RecordedPass>();
        static readonly RenderGraph s_Graph = new RenderGraph("UniversalRenderPipeline");
        static readonly Dictionary<Camera, RTHandle> s_Colors = new Dictionary<Camera, RTHandle>();

        public static void AddRendererFeature(ScriptableRendererFeature feature)
        {
            feature.Create();
            RendererFeatures.Add(feature);
        }

        public static void Clear()
        {
            foreach (var f in RendererFeatures) if (f != null) f.Dispose();
            RendererFeatures.Clear();
            foreach (var h in s_Colors.Values) h.Release();
            s_Colors.Clear();
            s_Graph.Cleanup();
            LastPasses = s_Recording = new List<RecordedPass>();
            LastCamera = null;
        }

        public static void RenderFrame()
        {
            Profiling.Recorder.BeginFrame();
            foreach (var camera in Camera.allCameras.OrderBy(c => c.depth).ToArray())
                if (camera != null && camera.isActiveAndEnabled) Render(camera);
        }

        public static void Render(Camera camera)
        {
            var context = new ScriptableRenderContext();
            LastPasses = s_Recording = new List<RecordedPass>();
            LastCamera = camera;
            RenderPipelineManager.BeginCamera(context, camera);
            VolumeManager.instance.Update(camera.transform);

            int width = camera.pixelWidth, height = camera.pixelHeight;
            var renderer = new ScriptableRenderer { m_Color = ColorTarget(camera, width, height) };
            var descriptor = new RenderTextureDescriptor(width, height, GraphicsFormat.R8G8B8A8_UNorm, 32);
            var data = new RenderingData
            {
                cameraData = new CameraData { camera = camera, renderer = renderer, cameraTargetDescriptor = descriptor, renderScale = 1f,
                    pixelRect = camera.pixelRect, pixelWidth = width, pixelHeight = height }
            };
            var features = RendererFeatures.Where(f => f != null && f.isActive).ToArray();
            foreach (var f in features) f.AddRenderPasses(renderer, ref data);
            foreach (var f in features) f.SetupRenderPasses(renderer, in data);

            using var frame = new ContextContainer();
            var cameraData = frame.Create<UniversalCameraData>();
            cameraData.camera = camera; cameraData.cameraTargetDescriptor = descriptor; cameraData.pixelRect = camera.pixelRect;
            cameraData.pixelWidth = width; cameraData.pixelHeight = height; cameraData.renderer = renderer;
            var resources = frame.Create<UniversalResourceData>();
            resources.cameraColor = resources.backBufferColor = s_Graph.ImportTexture(renderer.m_Color);
            s_Graph.BeginRecording(new RenderGraphParameters { executionName = camera.name, currentFrameIndex = Time.frameCount, scriptableRenderContext = context });
            foreach (var pass in renderer.activeRenderPassQueue.OrderBy(p => (int)p.renderPassEvent).ToArray())
            {
                s_Graph.m_Owner = pass.profilingSampler?.name;
                pass.RecordRenderGraph(s_Graph, frame);
            }
            s_Graph.m_Owner = null;
            s_Graph.EndRecordingAndExecute();
            s_Graph.EndFrame();
            RenderPipelineManager.EndCamera(context, camera);
        }

        // The camera's colour target: its target texture, else an intermediate texture of its pixel size.
        static RTHandle ColorTarget(Camera camera, int width, int height)
        {
            s_Colors.TryGetValue(camera, out var handle);
            if (camera.targetTexture != null)
            {
                if (handle == null || handle.rt != camera.targetTexture)
                {
                    if (handle != null && handle.m_Owned) handle.Release();
                    s_Colors[camera] = handle = RTHandles.Alloc(camera.targetTexture);
                }
                return handle;
            }
            if (handle != null && !handle.m_Owned) handle = null;
            RenderingUtils.ReAllocateHandleIfNeeded(ref handle, new RenderTextureDescriptor(width, height, GraphicsFormat.R8G8B8A8_UNorm, 0),
                FilterMode.Bilinear, TextureWrapMode.Clamp, name: "_CameraColorAttachment");
            return s_Colors[camera] = handle;
        }
    }
}
