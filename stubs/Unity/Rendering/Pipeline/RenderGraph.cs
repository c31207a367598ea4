// Stand-in for SRP Core's render graph (stubs/Unity): only the members this project calls; passes record, then run in order with command buffers that record draws.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags] public enum AccessFlags { None = 0, Read = 1, Write = 2 }

    public delegate void BaseRenderFunc<PassData, RenderGraphContext>(PassData data, RenderGraphContext renderGraphContext) where PassData : class, new();

    public struct RasterGraphContext { public RasterCommandBuffer cmd; }

    public struct RenderTargetInfo { public int width, height, volumeDepth, msaaSamples; public GraphicsFormat format; }

    public struct RenderGraphParameters
    {
        public string executionName;
        public int currentFrameIndex;
        public ScriptableRenderContext scriptableRenderContext;
        public CommandBuffer commandBuffer;
    }

    public struct TextureDesc
    {
        public int width, height;
        public GraphicsFormat colorFormat;
        public string name;
        public bool clearBuffer;
        public Color clearColor;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false) : this()
        { this.width = width; this.height = height; colorFormat = GraphicsFormat.R8G8B8A8_UNorm; filterMode = FilterMode.Point; wrapMode = TextureWrapMode.Clamp; name = ""; }
    }

    // What a handle points at: an imported RTHandle, or a texture the graph allocates at execution.
    internal sealed class TextureResource
    {
        public TextureDesc desc;
        public RTHandle handle;
        public bool imported;
    }

    public struct TextureHandle
    {
        internal TextureResource resource;
        internal TextureHandle(TextureResource r) { resource = r; }
        public static TextureHandle nullHandle => default;
        public bool IsValid() => resource != null;
        public static implicit operator RTHandle(TextureHandle h) => h.resource?.handle;
        public static implicit operator Texture(TextureHandle h) => h.resource?.handle;
    }

    public class RenderGraphDefaultResources
    {
        internal RenderGraph graph;
        static RTHandle s_White;
        public TextureHandle whiteTexture => graph.ImportTexture(s_White ??= RTHandles.Alloc(Texture2D.whiteTexture));
    }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    internal class GraphPass : IRasterRenderGraphBuilder
    {
        public string name;
        public ProfilingSampler sampler;
        public string owner;
        public readonly List<TextureResource> reads = new List<TextureResource>();
        public readonly TextureResource[] attachments = new TextureResource[8];
        public bool allowCulling = true, allowGlobal;
        public Action<RasterGraphContext> run;
        public object data;

        public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read)
        {
            if (!input.IsValid()) throw new ArgumentException($"Pass '{name}' uses an invalid texture handle.");
            reads.Add(input.resource);
        }
        public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write)
        {
            if (!tex.IsValid()) throw new ArgumentException($"Pass '{name}' sets an invalid render attachment.");
            attachments[index] = tex.resource;
        }
        public void AllowPassCulling(bool value) => allowCulling = value;
        public void AllowGlobalStateModification(bool value) => allowGlobal = value;
        public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
        {
            var d = (PassData)data;
            run = ctx => renderFunc(d, ctx);
        }
        public void Dispose() { }
    }

    public class RenderGraph
    {
        public string name;
        public bool nativeRenderPassesEnabled { get; set; }
        public RenderGraphDefaultResources defaultResources { get; }
        readonly List<GraphPass> m_Passes = new List<GraphPass>();
        readonly List<TextureResource> m_Created = new List<TextureResource>();
        readonly List<RTHandle> m_Pool = new List<RTHandle>();
        readonly List<RTHandle> m_InUse = new List<RTHandle>();
        readonly Dictionary<RTHandle, int> m_LastUse = new Dictionary<RTHandle, int>();
        int m_Frame;
        internal string m_Owner;
        // What the last execution recorded, pass by pass.
        internal readonly List<RecordedPass> executed = new List<RecordedPass>();

        public RenderGraph(string name = "RenderGraph") { this.name = name; defaultResources = new RenderGraphDefaultResources { graph = this }; }

        public void BeginRecording(in RenderGraphParameters parameters)
        {
            m_Passes.Clear();
            m_Created.Clear();
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<TData>(string passName, out TData passData, ProfilingSampler sampler = null) where TData : class, new()
        {
            passData = new TData();
            var pass = new GraphPass { name = passName, sampler = sampler, owner = m_Owner, data = passData };
            m_Passes.Add(pass);
            return pass;
        }

        public TextureHandle ImportTexture(RTHandle rt) => rt == null ? default : new TextureHandle(new TextureResource { handle = rt, imported = true, desc = DescOf(rt) });

        public TextureHandle CreateTexture(in TextureDesc desc)
        {
            var r = new TextureResource { desc = desc };
            m_Created.Add(r);
            return new TextureHandle(r);
        }

        public TextureDesc GetTextureDesc(TextureHandle texture) => texture.resource.desc;

        public RenderTargetInfo GetRenderTargetInfo(TextureHandle texture)
        {
            var d = texture.resource.desc;
            return new RenderTargetInfo { width = d.width, height = d.height, volumeDepth = 1, msaaSamples = 1, format = d.colorFormat };
        }

        static TextureDesc DescOf(RTHandle rt)
        {
            Texture t = rt;
            var desc = new TextureDesc(t != null ? t.width : 0, t != null ? t.height : 0) { name = rt.name };
            if (rt.rt != null) { desc.colorFormat = rt.rt.graphicsFormat; desc.filterMode = rt.rt.filterMode; desc.wrapMode = rt.rt.wrapMode; }
            return desc;
        }

        // Allocates the created textures (pooled across frames), then runs each pass in order.
        public void EndRecordingAndExecute()
        {
            executed.Clear();
            foreach (var r in m_Created)
            {
                var d = r.desc;
                int i = m_Pool.FindIndex(h => h.rt.width == d.width && h.rt.height == d.height && h.rt.graphicsFormat == d.colorFormat);
                if (i >= 0) { r.handle = m_Pool[i]; m_Pool.RemoveAt(i); }
                else r.handle = RTHandles.Alloc(new RenderTextureDescriptor(d.width, d.height, d.colorFormat, 0), d.filterMode, d.wrapMode, name: d.name);
                r.handle.rt.name = d.name;
                r.handle.rt.filterMode = d.filterMode;
                r.handle.rt.wrapMode = d.wrapMode;
                r.handle.m_Name = d.name;
                m_InUse.Add(r.handle);
            }
            var cleared = new HashSet<TextureResource>();
            foreach (var pass in m_Passes)
            {
                var rec = new RecordedPass { name = pass.name, sampler = pass.sampler?.name, owner = pass.owner };
                for (int i = 0; i < pass.attachments.Length; i++)
                    if (pass.attachments[i] != null)
                    {
                        var a = pass.attachments[i];
                        while (rec.targets.Count <= i) rec.targets.Add(null);
                        rec.targets[i] = a.handle;
                        if (!a.imported && a.desc.clearBuffer && cleared.Add(a)) RecordedPass.Fill(a.handle, a.desc.clearColor);
                    }
                foreach (var r in pass.reads) rec.reads.Add(r.handle);
                var cmd = new RasterCommandBuffer { log = rec, target = rec.target };
                var watch = Stopwatch.StartNew();
                pass.run?.Invoke(new RasterGraphContext { cmd = cmd });
                watch.Stop();
                rec.nanoseconds = watch.Elapsed.Ticks * 100;
                UnityEngine.Profiling.Recorder.Add(rec.nanoseconds, pass.name, pass.sampler, pass.owner);
                executed.Add(rec);
                Universal.UniversalRenderPipeline.s_Recording.Add(rec);
            }
            m_Passes.Clear();
            m_Created.Clear();
        }

        // The textures allocated this frame go back to the pool; those unused for 8 frames are released.
        public void EndFrame()
        {
            m_Frame++;
            foreach (var h in m_InUse) { m_Pool.Add(h); m_LastUse[h] = m_Frame; }
            m_InUse.Clear();
            m_Pool.RemoveAll(h => { if (m_Frame - m_LastUse[h] <= 8) return false; h.Release(); m_LastUse.Remove(h); return true; });
        }

        public void Cleanup()
        {
            EndFrame();
            foreach (var h in m_Pool) h.Release();
            m_Pool.Clear();
            m_LastUse.Clear();
        }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static class RenderGraphUtils
    {
        public enum BlitFilterMode { ClampNearest, ClampBilinear }

        class BlitData { public TextureHandle source, destination; public Vector2 scale, offset; }

        // Records a "Blit" draw reading source into destination; copies the pixels when both are plain textures.
        public static void AddBlitPass(this RenderGraph graph, TextureHandle source, TextureHandle destination, Vector2 scale, Vector2 offset,
            int sourceSlice = 0, int destinationSlice = 0, int numSlices = -1, int sourceMip = 0, int destinationMip = 0, int numMips = 1,
            BlitFilterMode filterMode = BlitFilterMode.ClampBilinear, string passName = "Blit Pass Utility")
        {
            using var builder = graph.AddRasterRenderPass<BlitData>(passName, out var data);
            data.source = source; data.destination = destination; data.scale = scale; data.offset = offset;
            builder.UseTexture(source);
            builder.SetRenderAttachment(destination, 0);
            builder.SetRenderFunc((BlitData d, RasterGraphContext ctx) => ctx.cmd.Blit(d.source, d.scale, d.offset));
        }
    }
}
