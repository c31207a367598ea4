/*
 * Records and runs the studio's 2D lighting through its own RenderGraph. Execute opens a recording
 * on a pooled command buffer, lets Record build the passes, then executes and submits them.
 * DrawDirect picks between drawing every shadow ray each frame and splitting rays over alternating
 * frames with a kept history that is blended in. DrawLights adds one raster pass per planned
 * shadow cache that needs building, then one direct pass that walks the registry lights. Each
 * light sets its values on the shared property block s_Block and draws one quad. The remaining
 * helpers turn light settings into the vectors and matrices those draws need.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.Universal.Internal;

namespace WelraRel.LightsStudio
{
    internal sealed partial class StudioTracePass : ScriptableRenderPass
    {
        private const float SunAway = 10000f;
        /// <summary>
        /// Distance to the sun used by SetSun to turn the elevation and penumbra tangents into
        /// lengths; the w of LightPosition uses its own larger constant.
        /// </summary>
        private const float SunDistance = 1000000f;
        /// <summary>
        /// Degrees of sun penumbra per unit of shadowSoftness. SetSun takes its tangent, so a
        /// softness of 1 gives tan(15°) ≈ 0.268, which is then scaled by SunDistance.
        /// </summary>
        private const float SunSpread = 15f;
        /// <summary>
        /// Elevation in degrees at which the last HeightInfo component reaches 1: an elevation of 5
        /// gives 0.5, and 10 or more gives 1.
        /// </summary>
        private const float SunTopsRise = 10f;
        private const int MaxNear = 4;
        private const float NearReach = 0.75f;

        /// <summary>
        /// Created on first Execute and reused on later frames; EndFrame is called after each run.
        /// </summary>
        private RenderGraph m_Graph;

        internal static int LightsDrawn;
        internal static int LightsKept;
        internal static long LightTexels;

        internal static int FieldRebuilds;

        private const int MainSlot = 0;
        private const int GlassSlot = 1;
        private const int CasterSlot = 8;
        private const int MaxJump = 128;
        private const int MaxRank = 255;

        private static int s_DrawnCount;
        private static int s_LiftedCount;
        private static float s_LiftedLow;
        private static float s_LiftedHigh;

        internal const float PatchTexels = 4f;

        private static int s_Standing;
        private static bool? s_SurfaceBufferWorks;
        private const int SweepEvery = 600;
        private static int s_SinceSweep;
        private static Material s_Profile;
        private static Material s_Plain;
        private RTHandle m_ExploredHandle;
        private static bool s_EachAlone;

        internal const int SettleFrames = 60;

        internal static int s_Marked;

        private const int SharpenRadius = 3;
        private const float SharpenStrength = 4f;
        private const int MaxCasterSets = 4;
        /// <summary>
        /// Clearance that ClearTarget keeps between a light's target and a solid occluder's edge,
        /// and the margin it passes to Near around an occluder's bounds.
        /// </summary>
        private const float InsideFade = 0.1f;

        private Material m_Material;
        private Mesh m_Quad;
        private StudioCameraState m_State;
        private StudioLook m_Look;
        private StudioQualitySettings m_Settings;
        private float m_OffscreenReach;
        private RTHandle m_Directions;
        private Rect m_View;
        private Matrix4x4 m_WorldToClip;
        private Matrix4x4 m_ToView;
        private float m_ContactReach;
        private RTHandle m_Sight;
        private Matrix4x4 m_Projection;
        private bool m_Baked;
        private StudioDebugView m_DebugView;
        private RTHandle m_Debug;
        private static bool s_BakedMode;
        private static bool s_Hybrid;
        internal static bool BakingIndirect;

        private const int MaxGlassBoxes = 8;
        private const int MaxLyingHeights = 4;
        private const int FarFrom = 3;

        /// <summary>
        /// Every pass is recorded into one pooled command buffer, and nothing runs until
        /// EndRecordingAndExecute. The buffer must then be submitted to the context before it goes
        /// back to the pool.
        /// </summary>
        public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
        {
            // Native render passes are turned on once, when the graph is first created.
            m_Graph ??= new RenderGraph("2D Lights Studio") { nativeRenderPassesEnabled = true };

            var descriptor = renderingData.cameraData.cameraTargetDescriptor;
            var command = CommandBufferPool.Get("Studio Trace");

            m_Graph.BeginRecording(new RenderGraphParameters
            {
                executionName = "2D Lights Studio",
                currentFrameIndex = Time.frameCount,
                scriptableRenderContext = context,
                commandBuffer = command,
            });

            // Passes are sized from the camera target descriptor, so a change in resolution is
            // picked up on the next frame.
            Record(m_Graph, descriptor.width, descriptor.height);

            m_Graph.EndRecordingAndExecute();
            context.ExecuteCommandBuffer(command);
            CommandBufferPool.Release(command);
            // Closes the graph's frame so that the next Execute can begin a new recording.
            m_Graph.EndFrame();
        }

        /// <summary>
        /// True only for an even ray count of 4 or more while not baking. For example, 4 and 6
        /// qualify, while 2 and 5 draw every ray in a single frame.
        /// </summary>
        bool RaysOverFrames => m_Settings.ShadowRays >= 4 && (m_Settings.ShadowRays & 1) == 0 && !StudioRegistry.Baking;

        /// <summary>
        /// Without frame splitting, the lights are drawn straight into map with phase (0,1). With
        /// splitting, they are drawn into a fresh point-filtered target, copied into the kept
        /// history, and blended with the previous frame into map.
        /// </summary>
        void DrawDirect (RenderGraph graph,
                         TextureHandle map,
                         TextureHandle toward,
                         TextureHandle field,
                         TextureHandle tall,
                         TextureHandle far,
                         Vector4 mapToFar,
                         float farStep,
                         TextureHandle albedo,
                         TextureHandle scene,
                         TextureHandle heights,
                         TextureHandle spriteLayers,
                         GlassMaps glass,
                         Overhead overhead)
        {
            if (!RaysOverFrames)
            {
                DrawLights(graph, map, toward, field, tall, far, mapToFar, farStep,
                           albedo, scene, heights, spriteLayers, glass, overhead, new Vector4(0f, 1f, 0f, 0f));
                return;
            }

            var grid = m_State.Grid;
            // DirectFor gives the texture that will keep this frame's result, the previous one,
            // the texel shift between them, and whether that previous one can be used.
            var keep = m_State.DirectFor(in grid, out var previous, out var shift, out var keepable);

            var now = Create(graph, grid.Width, grid.Height, StudioFormats.Light,
                             "_LightsStudioDirectNow", true, FilterMode.Point);
            // With usable history, x carries the frame parity and y is 2. Otherwise the full (0,1)
            // phase is used, the same as the unsplit path.
            DrawLights(graph, now, toward, field, tall, far, mapToFar, farStep,
                       albedo, scene, heights, spriteLayers, glass, overhead,
                       keepable ? new Vector4(m_State.Frame & 1, 2f, 0f, 0f) : new Vector4(0f, 1f, 0f, 0f));

            // The raw result of this frame, not the blended one, is what gets kept for the next
            // frame to read as history.
            graph.AddBlitPass(now, graph.ImportTexture(keep),
                              Vector2.one, Vector2.zero,
                              0, 0, -1, 0, 0, 1,
                              RenderGraphUtils.BlitFilterMode.ClampNearest, "Studio Direct Keep");

            // With no usable history, now is bound in the history slot as well and DirectShift.z
            // is 0, so the shader still has a valid texture to sample.
            Blit(graph, "Studio Direct Blend", StudioIds.PassDirectBlend, map,
                 new Textures().With(StudioIds.Prev, now)
                               .With(StudioIds.DirectHistory, keepable ? graph.ImportTexture(previous) : now),
                 new Params().With(StudioIds.DirectShift, new Vector4(shift.x, shift.y, keepable ? 1f : 0f, 0f)));
        }

        /// <summary>
        /// Copies shared state into a pass's data and declares every texture the draws may sample,
        /// so the graph keeps those textures alive and orders the pass after their writers. The
        /// per-build fields and lists are reset at the end because the graph reuses pass data
        /// objects.
        /// </summary>
        void FillDirect (IRasterRenderGraphBuilder builder,
                         DirectData data,
                         TextureHandle field,
                         TextureHandle tall,
                         TextureHandle far,
                         Vector4 mapToFar,
                         float farStep,
                         TextureHandle albedo,
                         TextureHandle scene,
                         TextureHandle heights,
                         TextureHandle spriteLayers,
                         GlassMaps glass,
                         Overhead overhead,
                         Vector4 rayPhase)
        {
            data.rayPhase = rayPhase;

            data.glass = glass.upright;
            data.glassField = glass.field;
            data.glassFar = glass.farUpright;
            data.glassFarField = glass.farField;
            // The validity of the upright glass texture gates all four glass reads, so its field
            // and far textures are treated as present together with it.
            if (glass.upright.IsValid())
            {
                builder.UseTexture(glass.upright, AccessFlags.Read);
                builder.UseTexture(glass.field, AccessFlags.Read);
                builder.UseTexture(glass.farUpright, AccessFlags.Read);
                builder.UseTexture(glass.farField, AccessFlags.Read);
            }

            data.lying = glass.lying;
            data.lyingHeights = glass.lyingHeights;
            data.lyingFar = glass.farLying;
            data.lyingFarHeights = glass.farLyingHeights;
            data.lyingInfo = glass.heights;
            data.lyingCount = glass.count;
            if (glass.lying.IsValid())
            {
                builder.UseTexture(glass.lying, AccessFlags.Read);
                builder.UseTexture(glass.lyingHeights, AccessFlags.Read);
                builder.UseTexture(glass.farLying, AccessFlags.Read);
                builder.UseTexture(glass.farLyingHeights, AccessFlags.Read);
            }

            data.overhead = overhead;
            // When an overhead map exists, draws use this lifted material and its lifted pass
            // instead of m_Material.
            data.lifted = overhead.map.IsValid() ? Lifted : null;
            UseOverhead(builder, in overhead);

            data.material = m_Material;
            data.quad = m_Quad;
            data.grid = m_State.Grid;
            data.view = m_View;
            data.reach = Reach;
            data.surfaceFalloff = m_Look.surfaceFalloff.value;
            data.shadowRays = m_Settings.ShadowRays;

            data.field = field;
            data.far = far;
            data.albedo = albedo;
            data.scene = scene;
            data.heights = heights;
            data.tall = tall;
            data.spriteLayers = spriteLayers;
            data.mapToFar = mapToFar;
            data.farStep = farStep;
            data.casters = m_Casters;

            // spriteLayers is optional, so it is declared separately and only when valid.
            new Textures().With(0, field)
                          .With(0, far)
                          .With(0, albedo)
                          .With(0, scene)
                          .With(0, heights)
                          .Use(builder);
            builder.UseTexture(tall, AccessFlags.Read);
            if (spriteLayers.IsValid())
                builder.UseTexture(spriteLayers, AccessFlags.Read);

            // Each caster set's four textures are declared as reads, because SetSun binds them in
            // place of the main ones for lights that use a set.
            foreach (var casters in m_Casters)
            {
                builder.UseTexture(casters.field, AccessFlags.Read);
                builder.UseTexture(casters.far, AccessFlags.Read);
                builder.UseTexture(casters.heights, AccessFlags.Read);
                builder.UseTexture(casters.tall, AccessFlags.Read);
            }

            data.building = null;
            data.cached.Clear();
            data.tiles.Clear();
        }

        /// <summary>
        /// Linear scan of the upright panes that returns on the first overlap; an empty list gives
        /// false.
        /// </summary>
        static bool AnyPaneIn (Rect reach)
        {
            for (int i = 0; i < s_UprightPanes.Count; i++)
            {
                if (s_UprightPanes[i].Overlaps(reach))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// PlanShadows runs first and fills s_Planned. Only entries marked build get a cache pass
        /// this frame, but the direct pass reads every planned texture, rebuilt or not.
        /// </summary>
        void DrawLights (RenderGraph graph,
                         TextureHandle map,
                         TextureHandle toward,
                         TextureHandle field,
                         TextureHandle tall,
                         TextureHandle far,
                         Vector4 mapToFar,
                         float farStep,
                         TextureHandle albedo,
                         TextureHandle scene,
                         TextureHandle heights,
                         TextureHandle spriteLayers,
                         GlassMaps glass,
                         Overhead overhead,
                         Vector4 rayPhase)
        {
            PlanShadows(graph, overhead.map.IsValid());

            foreach (var planned in s_Planned)
            {
                if (!planned.build)
                    continue;

                // Cache passes always trace with phase (0,1), whatever rayPhase the direct pass
                // uses.
                using (var builder = graph.AddRasterRenderPass<DirectData>("Studio Shadow Cache", out var data,
                                                                           Sampler("Studio Shadow Cache")))
                {
                    FillDirect(builder, data, field, tall, far, mapToFar, farStep,
                               albedo, scene, heights, spriteLayers, glass, overhead, new Vector4(0f, 1f, 0f, 0f));
                    data.building = planned.light;
                    data.buildTinted = planned.tinted;
                    data.buildOffset = planned.offset;
                    data.buildSize = planned.size;
                    // Each plan owns a slice of s_Tiles from firstTile to firstTile + tileCount -
                    // 1.
                    for (int i = 0; i < planned.tileCount; i++)
                        data.tiles.Add(s_Tiles[planned.firstTile + i]);

                    builder.SetRenderAttachment(planned.texture, 0, AccessFlags.Write);
                    // Culling is off so that the cache is written even when no later pass appears
                    // to consume it.
                    builder.AllowPassCulling(false);
                    builder.SetRenderFunc((DirectData d, RasterGraphContext context) => BuildShadow(d, context.cmd));
                }
            }

            using (var builder = graph.AddRasterRenderPass<DirectData>("Studio Direct", out var data,
                                                                       Sampler("Studio Direct")))
            {
                FillDirect(builder, data, field, tall, far, mapToFar, farStep,
                           albedo, scene, heights, spriteLayers, glass, overhead, rayPhase);

                // Maps each planned light to its cache texture, offset and tint, for lookup inside
                // the render function.
                foreach (var planned in s_Planned)
                {
                    builder.UseTexture(planned.texture, AccessFlags.Read);
                    data.cached[planned.light] = new CachedShadow
                    {
                        texture = planned.texture,
                        offset = planned.offset,
                        tinted = planned.tinted,
                    };
                }

                builder.SetRenderAttachment(map, 0, AccessFlags.Write);
                // The second attachment is bound only when a direction target was passed in.
                if (toward.IsValid())
                    builder.SetRenderAttachment(toward, 1, AccessFlags.Write);
                builder.AllowPassCulling(false);
                builder.SetRenderFunc((DirectData d, RasterGraphContext context) =>
                {
                    // Computed once per execution and shared by every light drawn in this pass.
                    var tallest = TallestOccluder();
                    var lights = StudioRegistry.Lights;
                    for (int i = 0; i < lights.Count; i++)
                    {
                        var light = lights[i];
                        if (!Included(light))
                            continue;

                        // Directional lights skip the Lit weighting and cover the whole grid
                        // through DrawSun, and they draw only when Shines is set.
                        if (light.type == StudioLightType.Directional)
                        {
                            if (light.Shines)
                                DrawSun(context.cmd, d, light, tallest);
                            continue;
                        }

                        // A weight of zero or less skips the light; otherwise the weight is passed
                        // on to SetLight.
                        var lit = Lit(light, d.view, d.reach, in d.grid);
                        if (lit <= 0f)
                            continue;

                        var matrix = SetLight(d, light, tallest, lit);
                        var hasCache = d.cached.TryGetValue(light, out var cache);
                        // The shader flag is 0 with no cache, 1 for a plain cache and 2 for a
                        // tinted one.
                        s_Block.SetFloat(StudioIds.ShadowCacheOn, hasCache ? (cache.tinted ? 2f : 1f) : 0f);
                        if (hasCache)
                        {
                            Bind(StudioIds.ShadowCache, cache.texture);
                            s_Block.SetVector(StudioIds.ShadowCacheOffset, cache.offset);
                        }

                        context.cmd.DrawMesh(d.quad, matrix, d.lifted != null ? d.lifted : d.material, 0,
                                             d.lifted != null ? StudioIds.LiftedPassDirect : StudioIds.PassDirect, s_Block);
                    }
                });
            }
        }

        /// <summary>
        /// Shape code passed to the shader. Circle is 0 and ellipse is 1. Polygon is 3 only when
        /// IsPolygon holds and falls back to 0 otherwise. Any other shape is 2.
        /// </summary>
        static float Form (StudioLight light)
        {
            switch (light.shape)
            {
                case StudioLightShape.Circle: return 0f;
                case StudioLightShape.Ellipse: return 1f;
                case StudioLightShape.Polygon: return light.IsPolygon ? 3f : 0f;
                default: return 2f;
            }
        }

        /// <summary>
        /// Packs two points per Vector4, each scaled by HalfSize. Point i goes to slot i &gt;&gt;
        /// 1: even indices fill xy and odd indices fill zw. With 5 points, slots 0 to 2 are used,
        /// and slot 2's zw stays zero from the clear.
        /// </summary>
        static void SetPolygon (StudioLight light)
        {
            var count = light.PolygonCount;
            if (count == 0)
                return;

            var half = light.HalfSize;
            Array.Clear(s_Polygon, 0, s_Polygon.Length);
            for (int i = 0; i < count; i++)
            {
                var point = light.points[i] / half;
                var packed = s_Polygon[i >> 1];
                if ((i & 1) == 0)
                {
                    packed.x = point.x;
                    packed.y = point.y;
                }
                else
                {
                    packed.z = point.x;
                    packed.w = point.y;
                }
                s_Polygon[i >> 1] = packed;
            }

            s_Block.SetVectorArray(StudioIds.LightPolygon, s_Polygon);
            s_Block.SetFloat(StudioIds.LightPolygonCount, count);
        }

        /// <summary>
        /// Projects the transform's right onto XY and normalizes it, falling back to +X when the
        /// projection is nearly zero.
        /// </summary>
        static Vector2 Right (StudioLight light)
        {
            var right = (Vector2)light.transform.right;
            return right.sqrMagnitude > 1e-6f ? right.normalized : Vector2.right;
        }

        /// <summary>
        /// Z rotation whose angle matches the direction returned by Right.
        /// </summary>
        static Quaternion Turn (StudioLight light)
        {
            var right = Right(light);
            return Quaternion.Euler(0f, 0f, Mathf.Atan2(right.y, right.x) * Mathf.Rad2Deg);
        }

        static Vector4 Cone (StudioLight light)
        {
            return Cone(light.transform.up, light.spotAngle, light.spotSoftness);
        }

        /// <summary>
        /// Returns the axis plus the cosines of the outer and inner edges; 360° or more means no
        /// cone. For example, 90° with softness 0.5 gives half = 45°, outer = cos 45° ≈ 0.707 and
        /// inner = cos 22.5° ≈ 0.924. The inner value is kept at least outer + 0.0001, so softness
        /// 0 still leaves a nonzero band.
        /// </summary>
        static Vector4 Cone (Vector2 axis, float angle, float softness)
        {
            if (angle >= 360f)
                return s_NoCone;

            axis = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector2.up;
            var half = 0.5f * angle * Mathf.Deg2Rad;
            var outer = Mathf.Cos(half);
            var inner = Mathf.Cos(half - Mathf.Min(half * softness, Mathf.PI - half));
            return new Vector4(axis.x, axis.y, outer, Mathf.Max(inner, outer + 0.0001f));
        }

        /// <summary>
        /// Builds the box around a cone of reach around position. For angles under 180°, only lamp
        /// reaches behind the light; wider cones reach back by reach·|cos(half)|. For example, 90°,
        /// reach 10, lamp 1 gives behind = 1, side ≈ 7.07, a centre 4.5 along the axis and a 14.14
        /// × 11 quad. That quad spans -1 to +10 along the axis, and the -90° turn points its local
        /// Y along the axis.
        /// </summary>
        internal static Matrix4x4 LitQuad (Vector3 position, Vector2 axis, float spotAngle, float reach, float lamp)
        {
            if (spotAngle >= 360f)
                return Matrix4x4.TRS(position, Quaternion.identity, new Vector3(2f * reach, 2f * reach, 1f));

            axis = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector2.up;
            var half = 0.5f * spotAngle * Mathf.Deg2Rad;
            lamp = Mathf.Min(lamp, reach);
            var behind = Mathf.Max(lamp, -reach * Mathf.Cos(half));
            var side = spotAngle < 180f ? Mathf.Max(lamp, reach * Mathf.Sin(half)) : reach;
            var centre = position + (Vector3)axis * (0.5f * (reach - behind));
            var turn = Quaternion.Euler(0f, 0f, Mathf.Atan2(axis.y, axis.x) * Mathf.Rad2Deg - 90f);
            return Matrix4x4.TRS(centre, turn, new Vector3(2f * side, reach + behind, 1f));
        }

        static void BindLying (DirectData d)
        {
            Bind(StudioIds.GlassLying, d.lying);
            Bind(StudioIds.GlassLyingHeights, d.lyingHeights);
            Bind(StudioIds.GlassLyingFar, d.lyingFar);
            Bind(StudioIds.GlassLyingFarHeights, d.lyingFarHeights);
            s_Block.SetVector(StudioIds.LyingInfo, d.lyingInfo);
            // The count is forced to 0 when the lying texture is invalid, even if glass.count is
            // not.
            s_Block.SetFloat(StudioIds.LyingCount, d.lying.IsValid() ? d.lyingCount : 0f);
        }

        /// <summary>
        /// Returns 0 with no cookie and binds nothing; otherwise it returns 1, or 2 when repeat is
        /// set. Each axis has a half-extent in texels, taken from cookieSize when that is positive
        /// and from halfSize otherwise. For example, size 4 at texel 0.5 gives 4 texels. Each axis
        /// is divided by its extent, and the extent is clamped to at least 0.001 so the division
        /// stays finite.
        /// </summary>
        static float SetCookie (StudioLight light, float halfSize, float texel, bool repeat)
        {
            if (light.cookie == null)
                return 0f;

            var right = (Vector2)light.transform.right;
            var up = (Vector2)light.transform.up;
            var width = (light.cookieSize.x > 0f ? 0.5f * light.cookieSize.x : halfSize) / texel;
            var height = (light.cookieSize.y > 0f ? 0.5f * light.cookieSize.y : halfSize) / texel;
            width = Mathf.Max(width, 0.001f);
            height = Mathf.Max(height, 0.001f);

            s_Block.SetTexture(StudioIds.Cookie, light.cookie);
            s_Block.SetVector(StudioIds.LightCookie, new Vector4(right.x / width, right.y / width, up.x / height, up.y / height));
            s_Block.SetVector(StudioIds.LightCookieShift,
                              new Vector4(0.5f * light.cookieOffset.x / texel / width,
                                          0.5f * light.cookieOffset.y / texel / height, 0f, 0f));
            return repeat ? 2f : 1f;
        }

        /// <summary>
        /// Binds the cache the same way as other lights, but the quad covers the whole grid.
        /// </summary>
        static void DrawSun (RasterCommandBuffer cmd, DirectData d, StudioLight light, float tallest)
        {
            var matrix = SetSun(d, light, tallest);
            var hasCache = d.cached.TryGetValue(light, out var cache);
            s_Block.SetFloat(StudioIds.ShadowCacheOn, hasCache ? (cache.tinted ? 2f : 1f) : 0f);
            if (hasCache)
            {
                Bind(StudioIds.ShadowCache, cache.texture);
                s_Block.SetVector(StudioIds.ShadowCacheOffset, cache.offset);
            }

            cmd.DrawMesh(d.quad, matrix, d.lifted != null ? d.lifted : d.material, 0,
                         d.lifted != null ? StudioIds.LiftedPassDirect : StudioIds.PassDirect, s_Block);
        }

        /// <summary>
        /// The direction is the opposite of the light's up vector, falling back to +Y. When the
        /// light has a caster set, its field, far, heights and tall textures replace the main ones,
        /// while ReceiverField stays the main field.
        /// </summary>
        static Matrix4x4 SetSun (DirectData d, StudioLight light, float tallest)
        {
            var texel = d.grid.Texel;
            var color = light.Emitted;
            var direction = -(Vector2)light.transform.up;
            direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector2.up;
            var soft = light.shadowSoftness > 0f;
            var casters = FindCasters(d.casters, light);

            // The block is shared by every light, so it is cleared before the sun's values are set
            // to keep no values from the previous light.
            s_Block.Clear();
            s_Block.SetVector(StudioIds.LightClip, Clip(light, in d.grid));
            s_Block.SetVector(StudioIds.RayPhase, PhaseOf(light, d));
            Bind(StudioIds.Field, casters != null ? casters.field : d.field);
            Bind(StudioIds.ReceiverField, d.field);
            Bind(StudioIds.Far, casters != null ? casters.far : d.far);
            Bind(StudioIds.Albedo, d.albedo);
            Bind(StudioIds.Scene, d.scene);
            Bind(StudioIds.Heights, d.heights);
            Bind(StudioIds.CasterHeights, casters != null ? casters.heights : d.heights);
            Bind(StudioIds.Tall, casters != null ? casters.tall : d.tall);
            SetReceivers(in light.lightFilter, d.spriteLayers);
            s_Block.SetVector(StudioIds.MapToFar, d.mapToFar);
            s_Block.SetFloat(StudioIds.FarStep, d.farStep);

            s_Block.SetVector(StudioIds.LightColor, new Vector4(color.r, color.g, color.b, light.shadowStrength));
            s_Block.SetColor(StudioIds.ShadowColor, light.shadowColor.linear);
            s_Block.SetFloat(StudioIds.LightFalloff, light.Falloff);
            s_Block.SetVector(StudioIds.LightPosition, new Vector4(direction.x, direction.y, 0f, 2000000f));
            s_Block.SetFloat(StudioIds.NearCount, 0f);
            // Rays take the light's soft count only when shadowSoftness is positive, otherwise 1.
            // surfaceReach is floored at 0.0001 before dividing the texel by it.
            s_Block.SetVector(StudioIds.LightShape,
                              new Vector4(texel / Mathf.Max(0.0001f, light.surfaceReach), light.shadowSoftness, 2f,
                                          soft ? light.ShadowRays(d.shadowRays) : 1));
            s_Block.SetVector(StudioIds.LightSurface,
                              new Vector4(d.surfaceFalloff, light.surfaceStrength,
                                          SetCookie(light, 0.5f * light.range, texel, true), 0f));
            s_Block.SetVector(StudioIds.LightCone, s_NoCone);

            var ground = light.Ground;
            var worldToMap = d.grid.WorldToMap;
            var spread = Mathf.Tan(light.shadowSoftness * SunSpread * Mathf.Deg2Rad);
            // Glass boxes are gathered over an effectively unbounded rect, since the sun reaches
            // the whole grid; with no glass the count is 0.
            var boxes = d.glass.IsValid()
                ? GlassBoxes(new Rect(-1000000f, -1000000f, 2000000f, 2000000f), in d.grid, 1f)
                : 0;
            s_Block.SetVector(StudioIds.LightTarget,
                              new Vector4((ground.x * worldToMap.x + worldToMap.z) * d.grid.Width,
                                          (ground.y * worldToMap.y + worldToMap.w) * d.grid.Height,
                                          spread * SunDistance, boxes));
            s_Block.SetVectorArray(StudioIds.GlassBoxes, s_GlassBoxes);
            Bind(StudioIds.Glass, d.glass);
            Bind(StudioIds.GlassField, d.glassField);
            Bind(StudioIds.GlassFar, d.glassFar);
            Bind(StudioIds.GlassFarField, d.glassFarField);
            BindLying(d);
            BindOverhead(in d.overhead);

            s_Block.SetVector(StudioIds.HeightInfo,
                              new Vector4(Mathf.Tan(light.elevation * Mathf.Deg2Rad) * SunDistance, tallest / texel, 0f,
                                          Mathf.Clamp01(light.elevation / SunTopsRise)));
            s_Block.SetFloat(StudioIds.ShadowLength, light.shadowLength / texel);

            var size = d.grid.WorldSize;
            // Quad centred on the grid and scaled to its full world size.
            return Matrix4x4.TRS(d.grid.Origin + 0.5f * size, Quaternion.identity, new Vector3(size.x, size.y, 1f));
        }

        /// <summary>
        /// Pushes the target out of any solid occluder at least as tall as the light, until it sits
        /// InsideFade from the edge. For example, a distance of -0.2 moves it 0.3 along the outward
        /// gradient. Three sweeps are made because leaving one occluder can put the target inside
        /// another.
        /// </summary>
        static Vector2 ClearTarget (StudioLight light, Vector2 position)
        {
            var target = position;
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < s_DrawnCount; i++)
                {
                    ref var drawn = ref s_Drawn[i];
                    if (!drawn.solid || drawn.height < light.height || !Near(in drawn, target, InsideFade))
                        continue;

                    var occluder = drawn.occluder;
                    var distance = occluder.SignedDistance(target);
                    if (distance >= InsideFade)
                        continue;

                    // Central differences with a 0.01 step give the outward direction. A near-zero
                    // gradient leaves the target where it is.
                    var gradient = new Vector2(
                        occluder.SignedDistance(target + Vector2.right * 0.01f) - occluder.SignedDistance(target - Vector2.right * 0.01f),
                        occluder.SignedDistance(target + Vector2.up * 0.01f) - occluder.SignedDistance(target - Vector2.up * 0.01f));
                    if (gradient.sqrMagnitude > 1e-10f)
                        target += gradient.normalized * (InsideFade - distance);
                }
            }
            return target;
        }

        /// <summary>
        /// Inclusive box test on the occluder's bounds, grown by reach on every side.
        /// </summary>
        static bool Near (in DrawnOccluder drawn, Vector2 point, float reach)
        {
            var x = drawn.half.x + reach;
            var y = drawn.half.y + reach;
            return point.x >= drawn.middle.x - x && point.x <= drawn.middle.x + x &&
                   point.y >= drawn.middle.y - y && point.y <= drawn.middle.y + y;
        }
    }
}
