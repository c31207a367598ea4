/*
 * Records one frame of a grid-based lighting pass into a render graph and builds change
 * fingerprints for lights and emitters. LightPrint and EmitterPrint fold every setting of a light
 * or emitter, including arrays, sprite filters and group profiles, into a single hash. Setup
 * stores the camera, look and grid state and sets shared statics; it must run before
 * RecordRenderGraph, which reads the active colour target size and hands it to Record. Record
 * binds global shader values and then takes one of four paths: copy the previous frame, clear when
 * nothing emits light, the baked path, or the cascade path. Record sets the static s_BakedMode and
 * s_Hybrid that the Included filters read.
 */
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;
namespace WelraRel.LightsStudio
{
    internal sealed partial class StudioTracePass : ScriptableRenderPass
    {
        readonly System.Collections.Generic.List<CasterFields> m_Casters = new System.Collections.Generic.List<CasterFields>();
        /// <summary>
        /// Each setting is added in a fixed order, so two lights with the same settings give the
        /// same print. A different print means something changed, but an equal print can still come
        /// from a hash collision.
        /// </summary>
        static internal int LightPrint(StudioLight light)
        {
            var hash = new System.HashCode();
            hash.Add(light.transform.localToWorldMatrix);
            hash.Add(light.Ground);
            hash.Add(light.anchor);
            hash.Add(light.type);
            hash.Add(light.mode);
            hash.Add(light.color);
            hash.Add(light.intensity);
            hash.Add(light.intensityScale);
            hash.Add(light.colorScale);
            hash.Add(light.negative);
            hash.Add(light.baked);
            hash.Add(light.range);
            hash.Add(light.falloff);
            hash.Add(light.shape);
            hash.Add(light.radius);
            hash.Add(light.size);
            hash.Add(light.length);
            hash.Add(light.PolygonKey());
            hash.Add(light.height);
            hash.Add(light.spotAngle);
            hash.Add(light.spotSoftness);
            hash.Add(light.showSource);
            hash.Add(light.cookie);
            hash.Add(light.cookieSize);
            hash.Add(light.cookieOffset);
            hash.Add(light.elevation);
            hash.Add(light.tracedShadows);
            hash.Add(light.cascadeQuality);
            hash.Add(light.shadowSoftness);
            hash.Add(light.shadowLength);
            hash.Add(light.shadowStrength);
            hash.Add(light.shadowColor);
            hash.Add(light.shadowQuality);
            hash.Add(light.shineInsideObjects);
            hash.Add(light.surfaceReach);
            hash.Add(light.surfaceStrength);
            // Arrays go through AddAll, so a null list and an empty list give different prints.
            AddAll(ref hash, light.ignoreOccluders);
            AddFilter(ref hash, light.lightFilter);
            AddFilter(ref hash, light.shadowFilter);
            AddProfile(ref hash, light.Group);
            return hash.ToHashCode();
        }

        /// <summary>
        /// The print also covers the target renderer's look, sprite colour, sorting and material
        /// through AddRenderer. Its result, whether the renderer animates on its own, is ignored
        /// here.
        /// </summary>
        static internal int EmitterPrint(StudioEmitter emitter)
        {
            var hash = new System.HashCode();
            hash.Add(emitter.source);
            hash.Add(emitter.color);
            hash.Add(emitter.intensity);
            hash.Add(emitter.intensityScale);
            hash.Add(emitter.colorScale);
            hash.Add(emitter.range);
            hash.Add(emitter.falloff);
            hash.Add(emitter.alphaCutoff);
            hash.Add(emitter.height);
            hash.Add(emitter.blocksLight);
            hash.Add(emitter.baked);
            hash.Add(emitter.cascadeQuality);
            hash.Add(emitter.shadowStrength);
            hash.Add(emitter.shadowColor);
            AddAll(ref hash, emitter.ignoreOccluders);
            AddFilter(ref hash, emitter.lightFilter);
            AddFilter(ref hash, emitter.shadowFilter);
            AddProfile(ref hash, emitter.Group);
            AddRenderer(ref hash, emitter.Target, emitter.transform);
            return hash.ToHashCode();
        }

        /// <summary>
        /// With a null target, only what AddLook adds enters the hash. The sprite colour check runs
        /// before the null check because a type test on null is simply false.
        /// </summary>
        static bool AddRenderer(ref System.HashCode hash, Renderer target, Transform owner)
        {
            AddLook(ref hash, target, owner);

            if (target is SpriteRenderer sprite) hash.Add(sprite.color);
            if (target != null)
            {
                hash.Add(target.enabled);
                hash.Add(target.sortingLayerID);
                hash.Add(target.sortingOrder);
                hash.Add(target.sharedMaterial);
            }
            return Changing(target);
        }

        /// <summary>
        /// The answer for each renderer is worked out once and cached in s_Changing. Particle and
        /// skinned renderers count as changing, as does any renderer with a component named
        /// SpriteSkin. A null renderer gives false and is never cached.
        /// </summary>
        static bool Changing(Renderer target)
        {
            if (target == null) return false;
            if (!s_Changing.TryGetValue(target, out var changes))
            {
                // The cache is checked before each add, so it grows to at most 4097 entries before
                // being emptied. After that, entries are worked out again as renderers are seen.
                if (s_Changing.Count > 4096) s_Changing.Clear();
                // Looking up the component by its type-name string needs no compile-time reference
                // to that type.
                changes = target is ParticleSystemRenderer || target is SkinnedMeshRenderer || target.GetComponent("SpriteSkin") != null;
                s_Changing.Add(target, changes);
            }
            return changes;
        }
        /// <summary>
        /// Passing the filter with in gives read-only access by reference. Its sorting layers are
        /// hashed by length and then each item.
        /// </summary>
        static void AddFilter(ref System.HashCode hash, in StudioSpriteFilter filter)
        {
            hash.Add(filter.enabled);
            hash.Add(filter.orderChoice);
            hash.Add(filter.orders);
            AddAll(ref hash, filter.sortingLayers);
        }

        /// <summary>
        /// The profile reference is hashed first, null included. Swapping one profile for another
        /// changes the print, and so does editing a field of the same profile.
        /// </summary>
        static void AddProfile(ref System.HashCode hash, StudioGroupProfile profile)
        {
            hash.Add(profile);
            if (profile != null)
            {
                hash.Add(profile.shadowStrength);
                hash.Add(profile.shadowColor);
                hash.Add(profile.quality);
                AddFilter(ref hash, profile.lightFilter);
                AddFilter(ref hash, profile.shadowFilter);
            }
        }

        static void AddAll<T>(ref System.HashCode hash, T[] items)
        {
            // Adding -1 for null and the length otherwise keeps null, empty and non-empty arrays
            // apart.
            hash.Add(items == null ? -1 : items.Length);
            if (items != null) foreach (var item in items) hash.Add(item);
        }
        internal Material Lifted { get; set; }
        /// <summary>
        /// Passed unchanged to Cascades on the non-baked path.
        /// </summary>
        internal Vector4 SharedThrough { get; set; }
        /// <summary>
        /// Draws only when a debug texture was given to Setup and its selected view equals view.
        /// The debug pass gets the source and the optional albedo, with the view's enum value as a
        /// float.
        /// </summary>
        void Show(RenderGraph graph, StudioDebugView view, TextureHandle source, TextureHandle albedo = default)
        {
            if (m_Debug == null || m_DebugView != view) return;
            Blit(graph, "Studio Debug", StudioIds.PassDebug, graph.ImportTexture(m_Debug),
                default(Textures).With(StudioIds.Prev, source).With(StudioIds.Albedo, albedo),
                default(Params).With(StudioIds.DebugView, (float)view), default, null);
        }

        /// <summary>
        /// In baked mode only non-baked emitters are drawn live. Otherwise every emitter is drawn
        /// unless the registry is baking, when only baked ones are. Example: not baked mode,
        /// baking, emitter not baked gives false || false, so it is left out.
        /// </summary>
        static bool Included(StudioEmitter emitter) => s_BakedMode ? !emitter.baked : !StudioRegistry.Baking || emitter.baked;
        /// <summary>
        /// Because &amp;&amp; binds before ||, the non-baked branch reads !Baking || (baked
        /// &amp;&amp; (!BakingIndirect || !IsTraced)). While baking indirect light, traced baked
        /// lights are left out. In baked mode, non-baked lights are kept, plus traced lights when
        /// s_Hybrid is set.
        /// </summary>
        static bool Included(StudioLight light) => s_BakedMode ? !light.baked || (s_Hybrid && light.IsTraced) : !StudioRegistry.Baking || light.baked && (!BakingIndirect || !light.IsTraced);

        /// <summary>
        /// Each name gets one ProfilingSampler, created on first request and reused after that.
        /// </summary>
        static internal ProfilingSampler Sampler(string name)
        {
            if (!s_Samplers.TryGetValue(name, out var sampler))
            {
                sampler = new ProfilingSampler(name);
                s_Samplers[name] = sampler;
            }
            return sampler;
        }

        public StudioTracePass()
        {
            renderPassEvent = RenderPassEvent.BeforeRenderingTransparents;
            profilingSampler = new ProfilingSampler("Studio Trace");
        }
        /// <summary>
        /// WorldToClip is projection * toView, so the view matrix applies first. ThreeQuarter and
        /// FlameDrop are statics, so they affect every occluder and light. FlameDrop is the cosine
        /// of the camera angle, for example 60° gives 0.5, and 0 outside three-quarter mode. A null
        /// look leaves three-quarter off, but Record still reads m_Look.
        /// </summary>
        public void Setup(Material material, Mesh quad, StudioCameraState state, StudioLook look, in StudioQualitySettings settings, float offscreenReach, Rect view, Matrix4x4 toView, Matrix4x4 projection, RTHandle directions, bool baked, StudioDebugView debugView = StudioDebugView.None, RTHandle debug = null, float contactReach = 0f, RTHandle sight = null)
        {
            m_ContactReach = contactReach;
            m_Sight = sight;
            m_WorldToClip = projection * toView;
            m_ToView = toView;
            m_Projection = projection;
            m_DebugView = debugView;
            m_Debug = debug;
            m_Baked = baked;
            m_Material = material;
            m_Quad = quad;
            m_State = state;
            m_Look = look;
            StudioOccluder.ThreeQuarter = look != null && look.camera.value == StudioCamera.ThreeQuarter;
            StudioLight.FlameDrop = StudioOccluder.ThreeQuarter ? Mathf.Cos(look.cameraAngle.value * Mathf.Deg2Rad) : 0f;
            Shader.SetGlobalFloat(StudioIds.ThreeQuarter, StudioOccluder.ThreeQuarter ? 1f : 0f);
            m_Settings = settings;
            m_OffscreenReach = offscreenReach;
            m_Directions = directions;
            m_View = view;
        }
        /// <summary>
        /// Clamped so a zero or negative reach becomes 0.01. For example, 0 gives 0.01.
        /// </summary>
        float Reach => Mathf.Max(m_OffscreenReach, 0.01f);

        public bool ReuseStill { get; set; }

        public bool Hybrid { get; set; }
        /// <summary>
        /// The active colour target's width and height become the screen size used for the solids
        /// and surface textures.
        /// </summary>
        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            var target = renderGraph.GetRenderTargetInfo(frameData.Get<UniversalResourceData>().activeColorTexture);
            Record(renderGraph, target.width, target.height);
        }

        /// <summary>
        /// Each handle is nulled after release so a second Dispose has nothing left to release.
        /// </summary>
        public void Dispose()
        {
            ReleaseGraph();
            ReleaseTextured();
            m_ExploredHandle?.Release();
            m_ExploredHandle = null;
        }
        void ReleaseGraph()
        {
            m_Graph?.Cleanup();
            m_Graph = null;
        }
        void Record(RenderGraph renderGraph, int screenWidth, int screenHeight)
        {
            var grid = m_State.Grid;
            int width = grid.Width, height = grid.Height;
            // Size and reciprocal are packed together. For example, a 256×128 grid gives (256,
            // 128, 1/256, 1/128).
            Shader.SetGlobalVector(StudioIds.MapSize, new Vector4(width, height, 1f / width, 1f / height));
            Shader.SetGlobalVector(StudioIds.WorldToMap, grid.WorldToMap);
            SetExplored(grid);
            // The margin is min(1, an eighth of the view height) in world units, converted to
            // texels. For example, view height 4 and texel 0.25 give min(1, 0.5) / 0.25 = 2
            // texels.
            float margin = Mathf.Min(1f, 0.125f * m_View.height) / grid.Texel;
            var min = (m_View.min - grid.Origin) / grid.Texel - new Vector2(margin, margin);
            var max = (m_View.max - grid.Origin) / grid.Texel + new Vector2(margin, margin);
            // Region edges are snapped outward to multiples of 2^Cascades texels. For example,
            // with Cascades 3 the step is 8, so min.x 13 becomes 8 and max.x 50 becomes 56.
            float dilation = 1 << grid.Cascades;
            min = new Vector2(Mathf.Floor(min.x / dilation) * dilation, Mathf.Floor(min.y / dilation) * dilation);
            max = new Vector2(Mathf.Ceil(max.x / dilation) * dilation, Mathf.Ceil(max.y / dilation) * dilation);
            // Clamping to the visible zone happens after snapping, so clamped edges need not lie
            // on multiples of the step.
            if (StudioZone.Any)
            {
                var zoneBounds = StudioZone.VisibleBounds;
                min = Vector2.Max(min, (zoneBounds.min - grid.Origin) / grid.Texel);
                max = Vector2.Min(max, (zoneBounds.max - grid.Origin) / grid.Texel);
            }
            // While baking, the probe region is a square of ±SunDistance instead of the view
            // region.
            Shader.SetGlobalVector(StudioIds.ProbeRegion,
                StudioRegistry.Baking ? new Vector4(-SunDistance, -SunDistance, SunDistance, SunDistance) : new Vector4(min.x, min.y, max.x, max.y));
            Shader.SetGlobalTexture(StudioIds.Map, m_State.Current);
            Shader.SetGlobalTexture(StudioIds.Classes, m_State.Classes);
            TextureHandle directions = TextureHandle.nullHandle;
            if (m_Directions != null)
            {
                Shader.SetGlobalTexture(StudioIds.Directions, m_Directions);
                directions = renderGraph.ImportTexture(m_Directions);
            }
            var showing = renderGraph.ImportTexture(m_State.Current);
            var sky = m_Look.sky.value;
            SweepTextured(false);
            OrderOccluders();
            // A still frame copies the previous map into the current one and rebinds the screen
            // textures without tracing. It returns before s_BakedMode and s_Hybrid are updated.
            if (StillFrame(screenWidth, screenHeight))
            {
                renderGraph.AddBlitPass(renderGraph.ImportTexture(m_State.Previous), showing, Vector2.one, Vector2.zero, filterMode: RenderGraphUtils.BlitFilterMode.ClampNearest, passName: "Studio Still Frame");
                Shader.SetGlobalTexture(StudioIds.Solids, m_State.SolidsFor(screenWidth, screenHeight));
                Shader.SetGlobalVector(StudioIds.ScreenSize, new Vector4(screenWidth, screenHeight, 0f, 0f));
                BindSurfaces(screenWidth, screenHeight);
                if (m_Sight != null) Shader.SetGlobalTexture(StudioIds.Sight, m_Sight);
                return;
            }
            // Solids and surfaces are drawn before the empty-scene check, so they are bound on
            // that path too.
            DrawSolids(renderGraph, screenWidth, screenHeight);
            DrawSurfaces(renderGraph, screenWidth, screenHeight);
            s_BakedMode = m_Baked;
            s_Hybrid = m_Baked && Hybrid;
            if (m_Sight != null) Shader.SetGlobalTexture(StudioIds.Sight, m_Sight);
            // With no lights, no emitters, no sky colour, no sight and no baking, the map is
            // cleared. Stamps are still drawn on top, and the debug view is cleared too.
            if (!m_Baked && StudioRegistry.Lights.Count == 0 && StudioRegistry.Emitters.Count == 0 && sky.maxColorComponent <= 0f && m_Sight == null)
            {
                Blit(renderGraph, "Studio Clear", StudioIds.PassClear, showing, default(Textures), default(Params), default, null);
                DrawStamps(renderGraph, showing, directions);
                if (m_Debug != null) Blit(renderGraph, "Studio Clear Debug", StudioIds.PassClear, renderGraph.ImportTexture(m_Debug), default(Textures), default(Params), default, null);
                // No light is drawn, so the figures read none rather than the last frame's.
                LightsDrawn = LightsKept = 0;
                LightTexels = 0;
                return;
            }
            s_EachAlone = EmittersEachAlone;
            GatherLetOut();
            // All four grid-sized textures are filled by one DrawScene call with the filter that
            // lets everything through.
            var scene = Create(renderGraph, width, height, StudioFormats.Light, "_LightsStudioScene");
            var albedo = Create(renderGraph, width, height, GraphicsFormat.R8G8B8A8_UNorm, "_LightsStudioAlbedo");
            var heights = Create(renderGraph, width, height, StudioFormats.Scalar, "_LightsStudioHeights");
            var ranks = Create(renderGraph, width, height, StudioFormats.Mask, "_LightsStudioRanks");
            DrawScene(renderGraph, scene, albedo, heights, ranks, null, StudioSpriteFilter.Everything);
            float bounce = m_Look.bounce.value;
            // Bounce needs last frame's map, so it is skipped when baking or when there is no
            // history. HistoryMap holds the size ratio and the origin shift in units of the
            // previous size. For example, equal sizes of 32 and a shift of (2, 0) give (1, 1,
            // 0.0625, 0).
            if (!m_Baked && bounce > 0f && m_State.HasHistory)
            {
                var sizeNow = grid.WorldSize;
                var sizeThen = m_State.PreviousGrid.WorldSize;
                var shift = grid.Origin - m_State.PreviousGrid.Origin;
                var previousHandle = renderGraph.ImportTexture(m_State.Previous);
                Blit(renderGraph, "Studio Bounce", StudioIds.PassBounce, scene,
                    default(Textures).With(StudioIds.Albedo, albedo).With(StudioIds.History, previousHandle),
                    default(Params).With(StudioIds.HistoryMap, new Vector4(sizeNow.x / sizeThen.x, sizeNow.y / sizeThen.y, shift.x / sizeThen.x, shift.y / sizeThen.y))
                        .With(StudioIds.Bounce, bounce), default, null);
            }
            Show(renderGraph, StudioDebugView.Emission, scene);
            Show(renderGraph, StudioDebugView.Occluders, scene, albedo);
            var field = TextureHandle.nullHandle;
            var tall = TextureHandle.nullHandle;
            var fieldSeeds = TextureHandle.nullHandle;
            // When heights differ, a second tall field is built, so three textures are kept
            // instead of two.
            bool columns = HeightsDiffer();
            int fieldKey = FieldKey(grid, columns, out bool keepable);
            // A kept field is reused only when the key allows keeping and MainSlot holds textures
            // for the same key. Otherwise the fields are built and stored under that key.
            if (keepable && m_State.Kept(MainSlot, fieldKey, columns ? 3 : 2, out var kept))
            {
                field = renderGraph.ImportTexture(kept[0]);
                fieldSeeds = renderGraph.ImportTexture(kept[1]);
                tall = columns ? renderGraph.ImportTexture(kept[2]) : TextureHandle.nullHandle;
            }
            else
            {
                if (columns) field = BuildFields(renderGraph, width, height, scene, heights, "_LightsStudioField", "_LightsStudioTallField", out fieldSeeds, out tall);
                else field = BuildField(renderGraph, width, height, scene, heights, 1f, "_LightsStudioField", out fieldSeeds);
                if (keepable) Keep(renderGraph, MainSlot, fieldKey, field, fieldSeeds, columns ? tall : TextureHandle.nullHandle);
            }
            // Without a tall field, later passes get the plain field in its place, so the tall
            // handle is always valid.
            tall = tall.IsValid() ? tall : field;
            Show(renderGraph, StudioDebugView.DistanceField, field);
            // Writes the persistent classes texture, with the contact reach converted from world
            // units to texels.
            Blit(renderGraph, "Studio Classes", StudioIds.PassClasses, renderGraph.ImportTexture(m_State.Classes),
                default(Textures).With(StudioIds.Scene, scene).With(StudioIds.Field, field).With(StudioIds.Ranks, ranks).With(StudioIds.Seeds, fieldSeeds),
                default(Params).With(StudioIds.ContactReach, m_ContactReach / grid.Texel), default, null);
            // The far field, caster fields and gathered solves all come before either drawing
            // path, because both paths read them.
            var farField = BuildFarField(renderGraph, grid, StudioSpriteFilter.Everything, out var mapToFar, out var farStep);
            BuildCasterFields(renderGraph, grid);
            GatherSolves();
            var spriteLayers = BuildSpriteLayers(renderGraph, grid);
            var overhead = BuildOverhead(renderGraph, grid, width, height);
            // The baked path has no cascades or sharpening. DrawBaked fills the map, then solves,
            // glass, direct light, stamps and sight are drawn in the same order as the live path.
            if (m_Baked)
            {
                DrawBaked(renderGraph, showing, directions);
                Show(renderGraph, StudioDebugView.SharedLight, showing);
                DrawSolves(renderGraph, grid, width, height, showing, spriteLayers, overhead, m_Look.skyHeight.value / grid.Texel);
                var glassBaked = BuildGlass(renderGraph, width, height);
                DrawDirect(renderGraph, showing, directions, field, tall, farField, mapToFar, farStep, albedo, scene, heights, spriteLayers, glassBaked, overhead);
                DrawStamps(renderGraph, showing, directions);
                DrawSight(renderGraph, field, tall, farField, mapToFar, farStep, heights, overhead);
                Show(renderGraph, StudioDebugView.Light, showing);
                return;
            }
            // The resolve writes straight into the map unless sharpening is on. In that case it
            // writes an intermediate texture, which the sharpen pass reads back into the map using
            // the field.
            CascadeDetail(grid, out float scale, out int cascades, out int fixedCascades);
            var skyHeight = m_Look.skyHeight.value / grid.Texel;
            var shaded = Cascades(renderGraph, width, height, field, scene, albedo, heights, overhead, new Vector4(sky.r, sky.g, sky.b, skyHeight), SharedThrough, scale, cascades, fixedCascades, true);
            float sharpenEdge = m_Look.shadowSharpness.value;
            var resolved = sharpenEdge > 0f ? Create(renderGraph, width, height, StudioFormats.Light, "_LightsStudioResolved", false) : showing;
            Resolve(renderGraph, grid, resolved, directions, shaded, field, albedo, scene, heights, skyHeight, scale);
            if (sharpenEdge > 0f) Blit(renderGraph, "Studio Sharpen", StudioIds.PassSharpen, showing,
                default(Textures).With(StudioIds.Prev, resolved).With(StudioIds.Field, field),
                default(Params).With(StudioIds.Sharpen, new Vector4(sharpenEdge * SharpenStrength, SharpenRadius, 0f, 0f)), default, null);
            Show(renderGraph, StudioDebugView.SharedLight, showing);
            DrawSolves(renderGraph, grid, width, height, showing, spriteLayers, overhead, skyHeight);
            var glass = BuildGlass(renderGraph, width, height);
            DrawDirect(renderGraph, showing, directions, field, tall, farField, mapToFar, farStep, albedo, scene, heights, spriteLayers, glass, overhead);
            DrawStamps(renderGraph, showing, directions);
            DrawSight(renderGraph, field, tall, farField, mapToFar, farStep, heights, overhead);
            Show(renderGraph, StudioDebugView.Light, showing);
        }

        /// <summary>
        /// The static lists are cleared on every call, even an early return, so the render function
        /// only sees this frame's stamps. They are read when the graph executes, not when it is
        /// recorded. Stamps are skipped while baking and when their bounds do not overlap the grid
        /// area.
        /// </summary>
        void DrawStamps(RenderGraph graph, TextureHandle map, TextureHandle toward)
        {
            s_StampList.Clear();
            s_StampMeshes.Clear();
            var stamps = StudioRegistry.Stamps;
            if (stamps.Count == 0 || StudioRegistry.Baking) return;
            var grid = m_State.Grid;
            var area = new Rect(grid.Origin, grid.WorldSize);
            for (int i = 0; i < stamps.Count; i++)
            {
                if (stamps[i].Prepare(out var bounds, out var mesh) &&
                    area.Overlaps(new Rect(bounds.min, bounds.size)))
                {
                    s_StampList.Add(stamps[i]);
                    s_StampMeshes.Add(mesh);
                }
            }
            if (s_StampList.Count == 0) return;
            using var builder = graph.AddRasterRenderPass<StampData>("Studio Stamps", out var data, Sampler("Studio Stamps"));
            data.material = m_Material;
            builder.SetRenderAttachment(map, 0);
            if (toward.IsValid()) builder.UseTexture(toward);
            // Culling is turned off so the graph keeps the pass.
            builder.AllowPassCulling(false);
            builder.SetRenderFunc((StampData d, RasterGraphContext context) =>
            {
                for (int i = 0; i < s_StampList.Count; i++)
                {
                    var stamp = s_StampList[i];
                    // The property block is cleared for every stamp so one stamp's texture or
                    // gloss never carries over to the next.
                    s_Block.Clear();
                    s_Block.SetTexture(StudioIds.MainTex, stamp.Picture);
                    s_Block.SetFloat(StudioIds.Gloss, stamp.sharpness);
                    // Any blend other than Darken, Raise or Gloss falls through to the additive
                    // pass.
                    int pass = stamp.blend == StudioStampBlend.Darken ? StudioIds.PassStampDarken
                             : stamp.blend == StudioStampBlend.Raise ? StudioIds.PassStampRaise
                             : stamp.blend == StudioStampBlend.Gloss ? StudioIds.PassStampGloss : StudioIds.PassStampAdd;
                    context.cmd.DrawMesh(s_StampMeshes[i], Matrix4x4.identity, d.material, 0, pass, s_Block);
                }
            });
        }}
}
