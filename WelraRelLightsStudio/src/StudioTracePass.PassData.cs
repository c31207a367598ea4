/*
 * Records and draws the render graph passes of a lighting pass, and holds the pass-data classes
 * and static scratch state they share. Blit records a raster pass that draws one procedural
 * triangle. At record time it declares the pass's texture reads through a Textures value. At
 * execute time, Textures.Bind and Params.Set write those same entries into the shared s_Block
 * before the draw. DrawLights, DrawSums, DrawExplore and DrawLayerId run inside render functions.
 * Each fills s_Block or global vectors from its data object, then issues draws, so s_Block must
 * not be relied on across draws without being reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace WelraRel.LightsStudio
{
    internal sealed partial class StudioTracePass : ScriptableRenderPass
    {
        /// <summary>
        /// Adds a raster pass that writes target (and second, as attachment 1, when it is valid),
        /// reads every valid texture held in textures, and at execution draws three vertices with
        /// the given material pass. The Textures and Params structs are copied into the pass data,
        /// so later changes to the caller's values do not reach the pass.
        /// </summary>
        private void Blit(RenderGraph graph, string name, int pass, TextureHandle target, Textures textures,
            Params parameters, TextureHandle second = default, Material material = null)
        {
            using IRasterRenderGraphBuilder builder = graph.AddRasterRenderPass<BlitData>(name, out BlitData data, Sampler(name));
            // A null material falls back to the pass's own m_Material, so most callers only choose
            // a pass index.
            data.material = material != null ? material : m_Material;
            data.pass = pass;
            data.textures = textures;
            data.parameters = parameters;
            // Declaring the reads here lets the render graph order this pass after whatever writes
            // those textures; a texture bound at execution without this declaration would not be
            // tracked.
            textures.Use(builder);
            builder.SetRenderAttachment(target, 0, AccessFlags.Write);
            if (second.IsValid())
                builder.SetRenderAttachment(second, 1, AccessFlags.Write);
            // Keeps the pass even when nothing in the graph reads its attachments afterwards; with
            // culling allowed the draw could be dropped.
            builder.AllowPassCulling(false);
            // The lambda is static and captures nothing, so everything it needs must be copied
            // into BlitData above.
            builder.SetRenderFunc(static (BlitData d, RasterGraphContext context) =>
            {
                // s_Block is shared by every draw in this class, so it is cleared first to drop
                // properties left by the previous draw.
                s_Block.Clear();
                d.textures.Bind();
                d.parameters.Set();
                // (1, 1, 0, 0) is a scale of one and an offset of zero, so the triangle is not
                // rescaled or shifted.
                s_Block.SetVector(StudioIds.BlitScaleBias, s_IdentityScaleBias);
                // Three vertices and one instance form a single triangle; the identity matrix
                // leaves placement to the shader pass.
                context.cmd.DrawProcedural(Matrix4x4.identity, d.material, d.pass, MeshTopology.Triangles, 3, 1, s_Block);
            });
        }

        /// <summary>
        /// Invalid handles are skipped, so after s_Block.Clear an unset slot leaves its property
        /// absent from the block rather than bound to nothing.
        /// </summary>
        private static void Bind(int id, TextureHandle handle)
        {
            if (!handle.IsValid())
                return;
            s_Block.SetTexture(id, handle);
        }

        internal static bool KeepShadows = true;

        private static readonly Vector4[] s_Polygon = new Vector4[8];
        private static readonly Vector4 s_NoCone = new Vector4(0f, 1f, -3f, -2f);
        private static readonly Vector4[] s_NearQuads = new Vector4[MaxNear * 2];
        private static readonly float[] s_NearHeights = new float[MaxNear];
        private static readonly float[] s_NearDistance = new float[MaxNear];
        private static readonly StudioOccluder[] s_Near = new StudioOccluder[MaxNear];
        private static readonly List<PlannedShadow> s_Planned = new List<PlannedShadow>();
        private static readonly List<Vector4> s_Tiles = new List<Vector4>();
        internal static bool KeepFields = true;
        /// <summary>
        /// Cached delegate so sorting by height does not create a new delegate on each sort.
        /// </summary>
        private static readonly Comparison<int> s_ByHeight = new Comparison<int>(ByHeight);
        private static readonly List<int> s_Order = new List<int>();
        /// <summary>
        /// Not readonly, unlike most fields here, so the array can be replaced when more occluders
        /// must be held.
        /// </summary>
        private static DrawnOccluder[] s_Drawn = new DrawnOccluder[64];
        private static DrawnOccluder[] s_Lifted = new DrawnOccluder[8];
        /// <summary>
        /// Sort keys of the drawn occluders, sorted, for their ranks. Grown with s_Drawn.
        /// </summary>
        private static long[] s_RankKeys = new long[64];
        private static readonly HashSet<int> s_Covering = new HashSet<int>();
        private static readonly HashSet<StudioOccluder> s_LetOut = new HashSet<StudioOccluder>();
        private static readonly List<SurfaceDraw> s_SurfaceDraws = new List<SurfaceDraw>();
        private static readonly List<SurfaceDraw> s_FootDraws = new List<SurfaceDraw>();
        /// <summary>
        /// Orders by sorting layer value, then by order within a layer; for example, (layer 0,
        /// order 5) sorts before (layer 1, order -3).
        /// </summary>
        private static readonly Comparison<SurfaceDraw> s_BySorting = (SurfaceDraw a, SurfaceDraw b) =>
            a.layer != b.layer ? a.layer.CompareTo(b.layer) : a.order.CompareTo(b.order);
        private static readonly Dictionary<Texture, Material> s_Textured = new Dictionary<Texture, Material>();
        private static readonly Dictionary<Texture, Material> s_TexturedMesh = new Dictionary<Texture, Material>();
        private static readonly HashSet<Texture> s_Used = new HashSet<Texture>();
        private static readonly List<Texture> s_Unused = new List<Texture>();
        private static readonly List<Solve> s_Solves = new List<Solve>();
        private static readonly object s_LiveGlows = new object();
        private static readonly Dictionary<Renderer, bool> s_Changing = new Dictionary<Renderer, bool>();
        /// <summary>
        /// One block shared by Blit, Bind, Params.Set and the draw routines; each draw sets what it
        /// needs before drawing.
        /// </summary>
        private static readonly MaterialPropertyBlock s_Block = new MaterialPropertyBlock();
        private static readonly Vector4 s_IdentityScaleBias = new Vector4(1f, 1f, 0f, 0f);
        private static readonly Color s_NoSprite = new Color(-1e+06f, -1e+06f, 0f, 0f);
        private static readonly float[] s_ReceiverLayers = new float[32];
        /// <summary>
        /// Profiling samplers cached by name so repeated passes reuse one sampler per name.
        /// </summary>
        private static readonly Dictionary<string, ProfilingSampler> s_Samplers = new Dictionary<string, ProfilingSampler>();
        private static readonly List<StudioStamp> s_StampList = new List<StudioStamp>();
        private static readonly List<Mesh> s_StampMeshes = new List<Mesh>();
        private static readonly List<Rect> s_UprightPanes = new List<Rect>();
        private static readonly Vector4[] s_GlassBoxes = new Vector4[MaxGlassBoxes];
        private static readonly List<Rect> s_PanesInReach = new List<Rect>();
        private static readonly float[] s_LyingHeights = new float[MaxLyingHeights];

        /// <summary>
        /// An occluder shows only when both tests pass: unboxed occluders skip the map test, while
        /// boxed ones need their box on the scope area. The caster filter must also match its
        /// sorting layer and order.
        /// </summary>
        private static bool Shows(in DrawnOccluder drawn, ref SceneArea scope)
        {
            return (!drawn.boxed || OnMap(drawn.box, scope.area)) && scope.d.casters.Matches(drawn.occluder.SortingLayer, drawn.occluder.SortingOrder);
        }

        /// <summary>
        /// Draws one occluder after setting two global vectors. The tint's alpha carries the
        /// occluder's rank.
        /// </summary>
        private static void DrawOccluder(RasterCommandBuffer cmd, in DrawnOccluder drawn, ref SceneArea scope)
        {
            StudioOccluder occluder = drawn.occluder;
            Color tint = occluder.bounceTint;
            cmd.SetGlobalVector(StudioIds.Tint, new Vector4(tint.r, tint.g, tint.b, drawn.rank));
            // The threshold is capped at 2; for example, surfaceLight 3 with surface 1 gives 2,
            // and surfaceLight 0.5 with surface 2 gives 1.
            float threshold = Mathf.Min(occluder.surfaceLight * scope.d.surface, 2f);
            // For occluders in s_LetOut the threshold is negated and lowered by 0.001, so the
            // value is strictly negative even when the threshold is 0 (0 becomes -0.001). The sign
            // therefore marks the set membership.
            cmd.SetGlobalVector(StudioIds.Occluder, new Vector4(occluder.lightDepth, s_LetOut.Contains(occluder) ? -threshold - 0.001f : threshold, occluder.alphaCutoff, HeightOf(in drawn, scope.d.texel)));
            Draw(cmd, drawn.target, drawn.shape, drawn.at, scope.d.material, StudioIds.PassOccluder, drawn.profile);
        }

        /// <summary>
        /// Queues a renderer for a later surface draw, skipping null, disabled or inactive ones.
        /// Bounds and sorting are read now, so later moves are not seen by this entry. The layer is
        /// stored as its layer value rather than its ID, so s_BySorting follows sorting-layer
        /// order.
        /// </summary>
        internal static void AddSurfaceDraw(Renderer renderer, float kind, float line)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                return;
            s_SurfaceDraws.Add(new SurfaceDraw()
            {
                renderer = renderer,
                box = renderer.bounds,
                kind = kind,
                line = line,
                layer = SortingLayer.GetLayerValueFromID(renderer.sortingLayerID),
                order = renderer.sortingOrder,
            });
        }

        /// <summary>
        /// Plan for one light's shadow. build is true only when at least one tile is assigned,
        /// given by firstTile and tileCount.
        /// </summary>
        private struct PlannedShadow
        {
            public StudioLight light;
            public TextureHandle texture;
            public Vector4 offset;
            public Vector4 size;
            public int firstTile;
            public int tileCount;
            public bool tinted;
            public bool build => tileCount > 0;
        }

        private sealed class SightData
        {
            public Material material;
            public Mesh quad;
            public StudioGrid grid;
            public int rays;
            public TextureHandle field;
            public TextureHandle tall;
            public TextureHandle far;
            public TextureHandle heights;
            public Vector4 mapToFar;
            public float farStep;
            public Overhead overhead;
            public Material lifted;
        }

        private sealed class ExploreData
        {
            public Material material;
            public TextureHandle sight;
            public Vector4 area;
        }

        private sealed class AddData
        {
            public Material material;
            public TextureHandle source;
            public TextureHandle layers;
            public StudioSpriteFilter receivers;
        }

        /// <summary>
        /// Holds up to seven shader-property/texture pairs in plain fields, so the whole set can be
        /// copied into pass data by value.
        /// </summary>
        private struct Textures
        {
            public int count;
            public int id0;
            public int id1;
            public int id2;
            public int id3;
            public int id4;
            public int id5;
            public int id6;
            public TextureHandle t0;
            public TextureHandle t1;
            public TextureHandle t2;
            public TextureHandle t3;
            public TextureHandle t4;
            public TextureHandle t5;
            public TextureHandle t6;

            /// <summary>
            /// Fills the next slot and returns a copy, so calls can be chained. From the eighth
            /// call on, slot 6 is overwritten while count keeps rising; with eight calls, slot 6
            /// holds the eighth texture and the seventh is lost.
            /// </summary>
            public Textures With(int id, TextureHandle texture)
            {
                int slot = count++;
                switch (slot)
                {
                    case 0: id0 = id; t0 = texture; break;
                    case 1: id1 = id; t1 = texture; break;
                    case 2: id2 = id; t2 = texture; break;
                    case 3: id3 = id; t3 = texture; break;
                    case 4: id4 = id; t4 = texture; break;
                    case 5: id5 = id; t5 = texture; break;
                    default: id6 = id; t6 = texture; break;
                }
                return this;
            }

            /// <summary>
            /// Record-time half: declares read access for each filled slot whose handle is valid,
            /// checking count so unused slots are ignored.
            /// </summary>
            public void Use(IRasterRenderGraphBuilder builder)
            {
                if (count > 0 && t0.IsValid()) builder.UseTexture(in t0, AccessFlags.Read);
                if (count > 1 && t1.IsValid()) builder.UseTexture(in t1, AccessFlags.Read);
                if (count > 2 && t2.IsValid()) builder.UseTexture(in t2, AccessFlags.Read);
                if (count > 3 && t3.IsValid()) builder.UseTexture(in t3, AccessFlags.Read);
                if (count > 4 && t4.IsValid()) builder.UseTexture(in t4, AccessFlags.Read);
                if (count > 5 && t5.IsValid()) builder.UseTexture(in t5, AccessFlags.Read);
                if (count > 6 && t6.IsValid()) builder.UseTexture(in t6, AccessFlags.Read);
            }

            /// <summary>
            /// Execute-time half: binds each filled slot into s_Block, where invalid handles are
            /// skipped by the static Bind.
            /// </summary>
            public void Bind()
            {
                if (count > 0) StudioTracePass.Bind(id0, t0);
                if (count > 1) StudioTracePass.Bind(id1, t1);
                if (count > 2) StudioTracePass.Bind(id2, t2);
                if (count > 3) StudioTracePass.Bind(id3, t3);
                if (count > 4) StudioTracePass.Bind(id4, t4);
                if (count > 5) StudioTracePass.Bind(id5, t5);
                if (count > 6) StudioTracePass.Bind(id6, t6);
            }
        }

        /// <summary>
        /// Up to six shader properties, each remembering whether it was given as a float so Set can
        /// call the matching setter.
        /// </summary>
        private struct Params
        {
            public int count;
            public int id0;
            public int id1;
            public int id2;
            public int id3;
            public int id4;
            public int id5;
            public Vector4 v0;
            public Vector4 v1;
            public Vector4 v2;
            public Vector4 v3;
            public Vector4 v4;
            public Vector4 v5;
            public bool f0;
            public bool f1;
            public bool f2;
            public bool f3;
            public bool f4;
            public bool f5;

            public Params With(int id, Vector4 value) => Add(id, value, false);
            /// <summary>
            /// A float is stored in x of a vector and flagged, so Set writes it with SetFloat
            /// rather than as a vector.
            /// </summary>
            public Params With(int id, float value) => Add(id, new Vector4(value, 0f, 0f, 0f), true);

            private Params Add(int id, Vector4 value, bool isFloat)
            {
                // Six slots, as many as the cascade blit sets. The seventh and later entries
                // overwrite slot 5, the same way Textures overwrites its last slot.
                int entry = count++;
                switch (entry)
                {
                    case 0: id0 = id; v0 = value; f0 = isFloat; break;
                    case 1: id1 = id; v1 = value; f1 = isFloat; break;
                    case 2: id2 = id; v2 = value; f2 = isFloat; break;
                    case 3: id3 = id; v3 = value; f3 = isFloat; break;
                    case 4: id4 = id; v4 = value; f4 = isFloat; break;
                    default: id5 = id; v5 = value; f5 = isFloat; break;
                }
                return this;
            }

            /// <summary>
            /// Writes each filled entry into s_Block in slot order, so when two entries share an id
            /// the later slot wins.
            /// </summary>
            public void Set()
            {
                if (count > 0) Set(id0, v0, f0);
                if (count > 1) Set(id1, v1, f1);
                if (count > 2) Set(id2, v2, f2);
                if (count > 3) Set(id3, v3, f3);
                if (count > 4) Set(id4, v4, f4);
                if (count > 5) Set(id5, v5, f5);
            }

            private static void Set(int id, Vector4 value, bool isFloat)
            {
                if (isFloat) s_Block.SetFloat(id, value.x);
                else s_Block.SetVector(id, value);
            }
        }

        /// <summary>
        /// Per-pass state for Blit; filled at record time and read only inside its static render
        /// function.
        /// </summary>
        private sealed class BlitData
        {
            public Material material;
            public int pass;
            public Textures textures;
            public Params parameters;
        }

        private sealed class LiftedData
        {
            public Material material;
        }

        private sealed class SceneData
        {
            public Material material;
            public Mesh quad;
            public StudioGrid grid;
            public Rect view;
            public float reach;
            public float surface;
            public float texel;
            /// <summary>
            /// Held as object, so readers must cast it to the type they expect.
            /// </summary>
            public object solve;
            public StudioSpriteFilter casters;
        }

        private sealed class MaskData
        {
            public Material material;
            public Vector4 worldToTarget;
            public Vector4 worldToMap;
            public Matrix4x4 worldToClip;
            public Matrix4x4 toView;
            public Matrix4x4 projection;
            public Rect area;
            public float texel;
            public StudioSpriteFilter casters;
            public StudioOccluder[] ignored;
        }

        private sealed class LayerIdData
        {
            public Material material;
            public SpriteRenderer[] sprites;
            public Rect area;
        }

        private sealed class CasterFields
        {
            public StudioSpriteFilter filter;
            public StudioOccluder[] ignored;
            public TextureHandle field;
            public TextureHandle far;
            public TextureHandle heights;
            public TextureHandle tall;
        }

        private sealed class DirectData
        {
            public Vector4 rayPhase;
            public Material material;
            public Mesh quad;
            public StudioGrid grid;
            public Rect view;
            public float reach;
            public float surfaceFalloff;
            public int shadowRays;
            public TextureHandle field;
            public TextureHandle far;
            public TextureHandle albedo;
            public TextureHandle scene;
            public TextureHandle heights;
            public TextureHandle tall;
            public TextureHandle spriteLayers;
            public Vector4 mapToFar;
            public float farStep;
            /// <summary>
            /// Created once with each DirectData and never replaced; callers fill these collections
            /// rather than assign them.
            /// </summary>
            public readonly List<Vector4> tiles = new List<Vector4>();
            public readonly Dictionary<StudioLight, CachedShadow> cached = new Dictionary<StudioLight, CachedShadow>();
            public List<CasterFields> casters;
            public TextureHandle glass;
            public TextureHandle glassField;
            public TextureHandle lying;
            public TextureHandle lyingHeights;
            public TextureHandle glassFar;
            public TextureHandle glassFarField;
            public TextureHandle lyingFar;
            public TextureHandle lyingFarHeights;
            public Vector4 lyingInfo;
            public int lyingCount;
            public Overhead overhead;
            public Material lifted;
            public StudioLight building;
            public bool buildTinted;
            public Vector4 buildOffset;
            public Vector4 buildSize;
        }

        private sealed class StampData
        {
            public Material material;
        }

        private sealed class BakedData
        {
            public bool hybrid;
            public Material material;
            public Mesh quad;
            public Rect map;
        }

        private sealed class PaneData
        {
            public Material material;
            public bool lying;
            public float texel;
            public Vector4 worldToTarget;
            public Vector4 worldToMap;
        }

        /// <summary>
        /// Walks every registered light. Lights that Included rejects are skipped. Directional
        /// lights go to DrawSun, only when Shines, and never reach the quad draw below. Other
        /// lights are skipped when Lit returns zero or less, meaning they do not reach the view.
        /// The tallest occluder height is computed once and shared by every light.
        /// </summary>
        private static void DrawLights(DirectData d, RasterCommandBuffer cmd)
        {
            float top = TallestOccluder();
            List<StudioLight> lights = StudioRegistry.Lights;
            for (int i = 0; i < lights.Count; i++)
            {
                StudioLight light = lights[i];
                if (!Included(light))
                    continue;
                if (light.type == StudioLightType.Directional)
                {
                    if (light.Shines)
                        DrawSun(cmd, d, light, top);
                    continue;
                }
                float lit = Lit(light, d.view, d.reach, in d.grid);
                if (lit <= 0f) continue;
                Matrix4x4 at = SetLight(d, light, top, lit);
                bool cached = d.cached.TryGetValue(light, out CachedShadow entry);
                // Tells the shader which cache case applies: 0 for no cached shadow, 1 for a
                // cached one, 2 for a cached tinted one.
                s_Block.SetFloat(StudioIds.ShadowCacheOn, cached ? (entry.tinted ? 2f : 1f) : 0f);
                if (cached)
                {
                    Bind(StudioIds.ShadowCache, entry.texture);
                    s_Block.SetVector(StudioIds.ShadowCacheOffset, entry.offset);
                }
                // When a lifted material is present it replaces the base material, and its own
                // pass index is used, so both choices must change together.
                cmd.DrawMesh(d.quad, at, d.lifted != null ? d.lifted : d.material, 0, d.lifted != null ? StudioIds.LiftedPassDirect : StudioIds.PassDirect, s_Block);
            }
        }

        /// <summary>
        /// Draws each enabled, non-null sprite whose bounds lie on the area, encoding its sorting
        /// layer value and order in LayerId. The Occluder vector is set once for all sprites, with
        /// 0.5 in z.
        /// </summary>
        private static void DrawLayerId(LayerIdData d, RasterCommandBuffer cmd)
        {
            cmd.SetGlobalVector(StudioIds.Occluder, new Vector4(0f, 0f, 0.5f, 0f));
            foreach (SpriteRenderer sprite in d.sprites)
                if (sprite != null && sprite.enabled && OnMap(sprite.bounds, d.area))
                {
                    cmd.SetGlobalVector(StudioIds.LayerId, new Vector4(SortingLayer.GetLayerValueFromID(sprite.sortingLayerID), sprite.sortingOrder, 0f, 0f));
                    cmd.DrawRenderer(sprite, d.material, 0, StudioIds.PassLayerId);
                }
        }

        private static void DrawSums(SightData d, RasterCommandBuffer cmd)
        {
            // Cleared first because each sight draws into the target on top of what is there, and
            // stale results would otherwise remain.
            cmd.ClearRenderTarget(clearDepth: false, clearColor: true, Color.clear);
            Vector4 map = d.grid.WorldToMap;
            float texel = d.grid.Texel;
            float top = TallestOccluder();
            List<StudioSight> sights = StudioRegistry.Sights;
            for (int i = 0; i < sights.Count; i++)
            {
                StudioSight sight = sights[i];
                Vector3 p = sight.transform.position;
                // Converts the sight's world position to map texels: with WorldToMap (0.01, 0.01,
                // 0.5, 0.5), a 256-wide grid and x = 10, the result is (10 × 0.01 + 0.5) × 256 =
                // 153.6.
                Vector2 inSight = new Vector2((p.x * map.x + map.z) * d.grid.Width, (p.y * map.y + map.w) * d.grid.Height);
                // s_Block is cleared per sight, so every texture and value below is set again for
                // each sight.
                s_Block.Clear();
                Bind(StudioIds.Field, d.field);
                Bind(StudioIds.Far, d.far);
                Bind(StudioIds.Heights, d.heights);
                // The same heights texture serves both the Heights and CasterHeights properties.
                Bind(StudioIds.CasterHeights, d.heights);
                Bind(StudioIds.Tall, d.tall);
                BindOverhead(in d.overhead);
                s_Block.SetVector(StudioIds.MapToFar, d.mapToFar);
                s_Block.SetFloat(StudioIds.FarStep, d.farStep);
                s_Block.SetVector(StudioIds.LightColor, Vector4.one);
                // Radii are divided by the texel size to work in texel units; for example, a range
                // of 8 with texel 0.5 becomes 16.
                s_Block.SetVector(StudioIds.LightPosition, new Vector4(inSight.x, inSight.y, sight.nearRadius / texel, sight.range / texel));
                s_Block.SetVector(StudioIds.LightTarget, new Vector4(inSight.x, inSight.y, 0.5f * sight.edgeSoftness / texel, 0f));
                s_Block.SetFloat(StudioIds.NearCount, 0f);
                // Soft edges use the configured ray count; a hard edge (softness 0 or less) uses a
                // single ray.
                s_Block.SetVector(StudioIds.LightShape, new Vector4(0f, 0f, 0f, sight.edgeSoftness > 0f ? d.rays : 1));
                s_Block.SetVector(StudioIds.LightSurface, Vector4.zero);
                s_Block.SetVector(StudioIds.LightCone, Cone(sight.transform.up, sight.fieldOfView, InsideFade));
                // The eye height and the tallest occluder are both converted to texel units.
                s_Block.SetVector(StudioIds.HeightInfo, new Vector4(sight.eyeHeight / texel, top / texel, 0.25f, 1f));
                s_Block.SetFloat(StudioIds.SightDepth, sight.wallDepth / texel);
                // The quad is sized from the sight's position, facing, field of view, range and
                // near radius, so only that region is drawn.
                Matrix4x4 at = LitQuad(p, sight.transform.up, sight.fieldOfView, sight.range, sight.nearRadius);
                cmd.DrawMesh(d.quad, at, d.lifted != null ? d.lifted : d.material, 0, d.lifted != null ? StudioIds.LiftedPassSight : StudioIds.PassSight, s_Block);
            }
        }

        /// <summary>
        /// Draws one procedural triangle with the explore pass, reading the sight texture and the
        /// explore rectangle from a freshly cleared s_Block.
        /// </summary>
        private static void DrawExplore(ExploreData d, RasterCommandBuffer cmd)
        {
            s_Block.Clear();
            s_Block.SetTexture(StudioIds.Sight, d.sight);
            s_Block.SetVector(StudioIds.ExploreRect, d.area);
            s_Block.SetVector(StudioIds.BlitScaleBias, s_IdentityScaleBias);
            cmd.DrawProcedural(Matrix4x4.identity, d.material, StudioIds.PassExplore, MeshTopology.Triangles, 3, 1, s_Block);
        }
    }
}
