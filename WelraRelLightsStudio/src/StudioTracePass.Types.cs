/*
 * Declares the value types the trace pass keeps per frame, such as scene areas, cached shadows,
 * occluder draws, glass and overhead map sets, solves and surface draws, plus an enum that names
 * shader pass numbers by role. It also records two raster passes onto the active colour target.
 * RecordAdd draws a full-screen triangle with the add-solve pass, reading the previous result, or
 * a white texture when the receiver globals and the material's State value all fall below their
 * limits. RecordStamp draws every entry of the stamp list with its own mesh, picture, sharpness
 * and blend-chosen pass.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.Serialization;

namespace WelraRel.LightsStudio
{
    internal sealed partial class StudioTracePass : ScriptableRenderPass
    {
        [StructLayout(LayoutKind.Auto)]
        struct SceneArea
        {
            public Rect area;
            public SceneData d;
        }

        struct CachedShadow
        {
            public TextureHandle texture;
            public Vector4 offset;
            public bool tinted;
        }

        struct DrawnOccluder
        {
            public StudioOccluder occluder;
            public Renderer target;
            public Mesh shape;
            public Matrix4x4 at;
            public Vector2 middle;
            public Vector2 half;
            public Bounds box;
            public bool boxed;
            public bool solid;
            public float height;
            public float rank;
            public float lift;
            public bool profile;
        }

        /// <summary>
        /// Two parallel sets of five maps, with each far map matching a near one name for name.
        /// </summary>
        struct GlassMaps
        {
            public TextureHandle upright;
            public TextureHandle uprightHeights;
            public TextureHandle field;
            public TextureHandle lying;
            public TextureHandle lyingHeights;
            public TextureHandle farUpright;
            public TextureHandle farUprightHeights;
            public TextureHandle farField;
            public TextureHandle farLying;
            public TextureHandle farLyingHeights;
            public Vector4 heights;
            public int count;
        }

        struct Overhead
        {
            public TextureHandle map, field, seeds, far, farField, farSeeds;
            public Vector4 info, farSize;
        }

        struct Solve
        {
            public object key;
            public float strength;
            public Color color;
            public StudioCascadeQuality quality;
            public StudioSpriteFilter lightFilter;
            public StudioSpriteFilter shadowFilter;
            public bool shared;
        }

        struct SurfaceDraw
        {
            public Renderer renderer;
            public Mesh mesh;
            public Matrix4x4 at;
            public Bounds box;
            public float kind, line;
            public int layer, order;
        }

        /// <summary>
        /// Shader passes by role, numbered as in StudioIds. The Lifted ones index the Lifted shader.
        /// </summary>
        enum Pass
        {
            CascadeWorldLifted = StudioIds.LiftedPassCascade,
            CascadeWorldFixedLifted = StudioIds.LiftedPassCascadeFixed,
            CascadeWorld = StudioIds.PassCascade,
            CascadeWorldFixed = StudioIds.PassCascadeFixed,
            Resolve = StudioIds.PassResolve,
            Glass = StudioIds.PassGlass,
            GlassLying = StudioIds.PassGlassLying,
            Mask = StudioIds.PassOverhead,
            CascadeSolids = StudioIds.PassCascadeSolids,
        }

        /// <summary>
        /// What a recorded add or stamp draws with: the previous result, the material and the sampler.
        /// </summary>
        struct PassParams
        {
            public RTHandle prev;
            public Material material;
            public ProfilingSampler profilingSampler;
        }

        void RecordAdd(RenderGraph g, ContextContainer frame, in PassParams p)
        {
            var res = frame.Get<UniversalResourceData>();
            var source = g.ImportTexture(p.prev);
            var tPrev = g.defaultResources.whiteTexture;
            // Read on the CPU at record time, so only their values at this moment decide whether
            // the add is empty.
            var state = Shader.GetGlobalVector(StudioIds.Receivers);
            var layers = Shader.GetGlobalVector(StudioIds.ReceiverLayers);
            var raise = p.material.GetVector(StudioIds.State).x;
            // Empty only when all four receiver components and the raise value are under their
            // limits: y under 1e-3, the rest under 1. For example, state (0,0,0,0) with raise 0 is
            // empty, but state.y = 0.01 alone makes it non-empty.
            var empty = state.x < 1f && state.y < 1e-3f && state.z < 1f && state.w < 1f && raise < 1f;
            
            using (var b = g.AddRasterRenderPass("Studio Trace Add", out AddData d, p.profilingSampler))
            {
                d.material = p.material;
                // An empty add samples the default white texture instead of the previous result.
                // Either way, the next line declares the chosen handle as read.
                d.source = empty ? tPrev : source;
                b.UseTexture(d.source);
                // A count and a vector name no sorting layers, so this add filters no receivers:
                // SetReceivers then sends zero layers and binds no layer map.
                d.receivers = default;
                d.layers = TextureHandle.nullHandle;
                b.AllowPassCulling(false);
				// The colour target is attached only when valid; otherwise the pass records no
				// attachment.
				if (res.activeColorTexture.IsValid()) b.SetRenderAttachment(res.activeColorTexture, 0, AccessFlags.Write);
				b.SetRenderFunc<AddData>((d, context) =>
                {
                    s_Block.Clear(); Bind(StudioIds.Prev, d.source); SetReceivers(d.receivers, d.layers);
                    s_Block.SetVector(StudioIds.BlitScaleBias, s_IdentityScaleBias);
                    context.cmd.DrawProcedural(Matrix4x4.identity, d.material, StudioIds.PassAddSolve, MeshTopology.Triangles, 3, 1, s_Block);
                });
            }
        }

        void RecordStamp(RenderGraph g, ContextContainer frame, in PassParams p)
        {
            var res = frame.Get<UniversalResourceData>();
            using (var b = g.AddRasterRenderPass<StampData>("Studio Trace Stamp", out var d, p.profilingSampler))
            {
                d.material = p.material;
                b.AllowPassCulling(false);
				if (res.activeColorTexture.IsValid()) b.SetRenderAttachment(res.activeColorTexture, 0, AccessFlags.Write);
				// The stamp list is read when the graph executes, not when this pass is recorded,
				// so it draws whatever the list holds at that moment.
				b.SetRenderFunc<StampData>((d, context) =>
                {
                    // Stamp i draws with s_StampMeshes[i], so the mesh array must hold at least as
                    // many entries as the list.
                    for (int i = 0; i < s_StampList.Count; i++)
                    {
                        var stamp = s_StampList[i];
                        // Cleared for each stamp so one stamp's picture or sharpness never carries
                        // into the next.
                        s_Block.Clear();
                        s_Block.SetTexture(StudioIds.MainTex, stamp.Picture);
                        s_Block.SetFloat(StudioIds.Gloss, stamp.sharpness);
                        // Darken, Raise and Gloss each pick their own pass; any other blend value
                        // falls back to the additive stamp pass.
                        int n = stamp.blend == StudioStampBlend.Darken ? StudioIds.PassStampDarken : stamp.blend == StudioStampBlend.Raise ? StudioIds.PassStampRaise : stamp.blend == StudioStampBlend.Gloss ? StudioIds.PassStampGloss : StudioIds.PassStampAdd;
                        // Drawn with the identity matrix and submesh 0, so each stamp mesh's
                        // vertices are used exactly as stored.
                        context.cmd.DrawMesh(s_StampMeshes[i], Matrix4x4.identity, d.material, 0, n, s_Block);
                    }
                });
            }
        }
    }
}
