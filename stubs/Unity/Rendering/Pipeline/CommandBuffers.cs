// Stand-in for SRP's command buffers (stubs/Unity): only the members this project calls; commands are recorded (RecordedPass/RecordedDraw), not drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    // One recorded draw: what a test can read of what a pass drew.
    public sealed class RecordedDraw
    {
        public string kind;                 // DrawMesh, DrawProcedural, DrawRenderer or Blit
        public Material material;
        public int shaderPass, submesh;
        public Mesh mesh;
        public Renderer renderer;
        public MeshTopology topology;
        public int vertexCount, instanceCount;
        public Matrix4x4 matrix;
        public Texture target;
        public Texture source;              // Blit only
        public Dictionary<int, object> properties = new Dictionary<int, object>();   // copy of the property block
        public object Get(string property) => properties.TryGetValue(Shader.PropertyToID(property), out var v) ? v : null;
        public override string ToString() => $"{kind} {(material != null ? material.name : "")} pass {shaderPass}";
    }

    // One executed render-graph pass (or command buffer) with its draws.
    public sealed class RecordedPass
    {
        public string name, sampler, owner;  // owner: the profiling sampler name of the ScriptableRenderPass that recorded it
        public readonly List<Texture> targets = new List<Texture>();
        public readonly List<Texture> reads = new List<Texture>();
        public Texture target => targets.Count > 0 ? targets[0] : null;
        public readonly List<RecordedDraw> draws = new List<RecordedDraw>();
        public readonly List<KeyValuePair<int, object>> globals = new List<KeyValuePair<int, object>>();
        public Color? clearColor;
        public Matrix4x4 view = Matrix4x4.identity, projection = Matrix4x4.identity;
        public long nanoseconds;
        public override string ToString() => $"{name}: {draws.Count} draws";

        internal RecordedDraw Add(string kind, Texture target, Material material, int pass, Matrix4x4 matrix, MaterialPropertyBlock block)
        {
            var d = new RecordedDraw { kind = kind, target = target, material = material, shaderPass = pass, matrix = matrix };
            if (block != null) foreach (var kv in block.values) d.properties[kv.Key] = kv.Value;
            draws.Add(d);
            return d;
        }

        internal static void Fill(Texture target, Color color)
        {
            if (target is RenderTexture rt) rt.Fill(color);
        }
    }

    public class RasterCommandBuffer
    {
        internal RecordedPass log;
        internal Texture target;

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
            var d = log.Add("DrawMesh", target, material, shaderPass, matrix, properties);
            d.mesh = mesh; d.submesh = submeshIndex; d.instanceCount = 1;
        }

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null)
        {
            var d = log.Add("DrawProcedural", target, material, shaderPass, matrix, properties);
            d.topology = topology; d.vertexCount = vertexCount; d.instanceCount = instanceCount;
        }

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1)
        {
            var d = log.Add("DrawRenderer", target, material, shaderPass, renderer != null ? renderer.localToWorldMatrix : Matrix4x4.identity, null);
            d.renderer = renderer; d.submesh = submeshIndex; d.instanceCount = 1;
        }

        public void SetGlobalVector(int nameID, Vector4 value)
        {
            Shader.SetGlobalVector(nameID, value);
            log.globals.Add(new KeyValuePair<int, object>(nameID, value));
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (!clearColor) return;
            log.clearColor = backgroundColor;
            // The clear happens at once, when it is recorded, and clearDepth and depth are ignored
            // since there is no depth buffer; Unity records the clear and runs it when the buffer
            // executes.
            RecordedPass.Fill(target, backgroundColor);
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { log.view = view; log.projection = proj; }

        internal void Blit(Texture source, Vector2 scale, Vector2 offset)
        {
            var d = log.Add("Blit", target, null, 0, Matrix4x4.identity, null);
            d.source = source;
            d.properties[Shader.PropertyToID("_BlitTexture")] = source;
            d.properties[Shader.PropertyToID("_BlitScaleBias")] = new Vector4(scale.x, scale.y, offset.x, offset.y);
            // The copy happens at once, sampling with clamp and no material; in SRP the blit is
            // drawn by a shader when the pass executes.
            if (source != null && target is RenderTexture to) to.CopyFrom(source, scale, offset);
        }
    }

    public class CommandBuffer
    {
        public string name = "";
        internal RecordedPass log = new RecordedPass();
        internal Texture target;

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null)
        {
            var d = log.Add("DrawProcedural", target, material, shaderPass, matrix, properties);
            d.topology = topology; d.vertexCount = vertexCount; d.instanceCount = instanceCount;
        }

        public void Clear() { log = new RecordedPass(); target = null; }
    }

    public static class CommandBufferPool
    {
        /// <summary>
        /// Makes a new buffer on every call; Unity's pool reuses released buffers, whereas Release
        /// here only clears the one given.
        /// </summary>
        public static CommandBuffer Get(string name) => new CommandBuffer { name = name };
        public static void Release(CommandBuffer buffer) => buffer.Clear();
    }

    public struct ScriptableRenderContext
    {
        // The buffer's draws become one recorded pass of the camera being rendered.
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer)
        {
            if (commandBuffer.log.draws.Count == 0) return;
            commandBuffer.log.name = commandBuffer.name;
            Universal.UniversalRenderPipeline.s_Recording.Add(commandBuffer.log);
            // The log is handed over and replaced, so the buffer starts empty again; Unity copies
            // the buffer's commands and leaves the buffer itself unchanged.
            commandBuffer.log = new RecordedPass();
        }
    }
}
