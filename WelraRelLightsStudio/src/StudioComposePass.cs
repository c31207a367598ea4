/*
 * Draws one full-screen triangle into the camera colour target with a chosen material pass, giving
 * the shader a map texture, a camera frame given as an origin plus right and up vectors, and a
 * haze colour. Setup stores these values and must run before either draw path. Execute serves the
 * immediate path and RecordRenderGraph serves the render-graph path, and both fill the same
 * property block. When flipping is requested and the target needs it, the frame is mirrored
 * vertically before drawing.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace WelraRel.LightsStudio
{
    internal sealed class StudioComposePass : ScriptableRenderPass
    {
        /// <summary>
        /// Shared by every instance and by both paths, so each draw clears it first and no texture
        /// or vector from an earlier draw remains.
        /// </summary>
        static readonly MaterialPropertyBlock s_Block = new MaterialPropertyBlock();
        /// <summary>
        /// Scale (1,1) with bias (0,0), so the shader's scale-bias input leaves coordinates
        /// unchanged.
        /// </summary>
        static readonly Vector4 s_IdentityScaleBias = new Vector4(1f, 1f, 0f, 0f);
        Material m_Material;
        int m_Pass = StudioIds.PassCompose;
        RTHandle m_Map;
        Vector2 m_Origin, m_Right, m_Up;
        bool m_FlipBackBuffer;
        Color m_Haze;

        public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
        {
            ref var cameraData = ref renderingData.cameraData;
            var target = cameraData.renderer.cameraColorTargetHandle;
            Vector2 origin = m_Origin, up = m_Up;
            // Mirrors the frame vertically: the origin moves to the opposite edge and up reverses,
            // while right is kept. For example, origin (0,0) with up (0,1) becomes origin (0,1)
            // with up (0,-1).
            if (m_FlipBackBuffer && !cameraData.IsHandleYFlipped(target)) { origin += up; up = -up; }
            var cmd = CommandBufferPool.Get("Studio Compose");
            CoreUtils.SetRenderTarget(cmd, target);
            s_Block.Clear();
            s_Block.SetTexture(StudioIds.Map, m_Map);
            s_Block.SetVector(StudioIds.BlitScaleBias, s_IdentityScaleBias);
            s_Block.SetVector(StudioIds.CamOrigin, origin);
            s_Block.SetVector(StudioIds.CamRight, m_Right);
            s_Block.SetVector(StudioIds.CamUp, up);
            s_Block.SetVector(StudioIds.Haze, m_Haze);
            // Three vertices, one instance and no vertex buffer, so the material pass must build
            // the triangle positions itself.
            cmd.DrawProcedural(Matrix4x4.identity, m_Material, m_Pass, MeshTopology.Triangles, 3, 1, s_Block);
            context.ExecuteCommandBuffer(cmd);
            CommandBufferPool.Release(cmd);
        }

        public StudioComposePass()
        {
            renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing;
            profilingSampler = new ProfilingSampler("Studio Compose");
        }

        public void Setup(Material material, RTHandle map, Vector2 origin, Vector2 right, Vector2 up, bool flipBackBuffer, int pass = StudioIds.PassCompose, Color haze = default)
        {
            m_Pass = pass;
            m_Haze = haze;
            m_Material = material;
            m_Map = map;
            m_Origin = origin;
            m_Right = right;
            m_Up = up;
            m_FlipBackBuffer = flipBackBuffer;
        }

        /// <summary>
        /// Snapshot of the settings taken at record time. The render function reads only this, so a
        /// later Setup call cannot change a pass that is already recorded.
        /// </summary>
        sealed class PassData
        {
            public Material material;
            public int pass;
            public Color haze;
            public RTHandle map;
            public Vector2 origin, right, up;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            var resource = frameData.Get<UniversalResourceData>();
            Vector2 origin = m_Origin, up = m_Up;
            // Here the flip depends on whether the active target is the back buffer, unlike
            // Execute, which asks whether the handle is Y-flipped.
            if (resource.isActiveTargetBackBuffer && m_FlipBackBuffer) { origin += up; up = -up; }
            using var builder = renderGraph.AddRasterRenderPass<PassData>("Studio Compose", out var data, profilingSampler);
            data.material = m_Material;
            data.pass = m_Pass;
            data.haze = m_Haze;
            data.map = m_Map;
            data.origin = origin;
            data.right = m_Right;
            data.up = up;
            builder.SetRenderAttachment(resource.activeColorTexture, 0, AccessFlags.Write);
            // Keeps the pass even if nothing later in the graph reads what it writes to the colour
            // target.
            builder.AllowPassCulling(false);
            builder.SetRenderFunc<PassData>((d, context) =>
            {
                s_Block.Clear();
                s_Block.SetTexture(StudioIds.Map, d.map);
                s_Block.SetVector(StudioIds.BlitScaleBias, s_IdentityScaleBias);
                s_Block.SetVector(StudioIds.CamOrigin, d.origin);
                s_Block.SetVector(StudioIds.CamRight, d.right);
                s_Block.SetVector(StudioIds.CamUp, d.up);
                s_Block.SetVector(StudioIds.Haze, d.haze);
                context.cmd.DrawProcedural(Matrix4x4.identity, d.material, d.pass, MeshTopology.Triangles, 3, 1, s_Block);
            });
        }
    }
}
