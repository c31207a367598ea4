/*
 * Draws the sight cones, keeps the remembering sight's explored map, groups emitters and lights
 * into separate shadow solves, and computes the hash keys that decide when work can be skipped.
 * DrawSight records one raster pass into the sight texture and then calls Explore, which reads
 * that texture into the explored map. SetExplored publishes global shader values so the explored
 * map can be sampled. GatherSolves rebuilds the static s_Solves list, and DrawSolves runs the
 * scene, field, cascade and resolve chain once for each entry before AddSolve writes the result
 * onto the light map. StillFrame, SolidsKey, GlassKey and FieldKey hash the values that can change
 * a picture, and they share AddDrawn for the occluder part of each key.
 */
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace WelraRel.LightsStudio
{
    internal sealed partial class StudioTracePass : ScriptableRenderPass
    {
        /// <summary>
        /// Records a pass that clears the sight texture and draws one quad for each registered
        /// sight, then records the explore pass. When m_Sight is null, nothing is recorded, and
        /// that includes the explore pass.
        /// </summary>
        private void DrawSight(RenderGraph graph, TextureHandle field, TextureHandle tall,
                               TextureHandle far, Vector4 mapToFar, float farStep,
                               TextureHandle heights, Overhead overhead)
        {
            if (m_Sight == null) { return; }

            using (var builder = graph.AddRasterRenderPass<SightData>("Studio Sight",
                out var data, Sampler("Studio Sight")))
            {
                data.material = m_Material;
                data.quad     = m_Quad;
                data.grid     = m_State.Grid;
                data.rays     = m_Settings.ShadowRays;
                data.field    = field;
                data.tall     = tall;
                data.far      = far;
                data.heights  = heights;
                data.mapToFar = mapToFar;
                data.farStep  = farStep;
                data.overhead = overhead;
                // A shaded sight carries the occluder map it was traced through.
                data.lifted   = overhead.map.IsValid() ? Lifted : null;

                // Every texture that the render function binds must be declared on the builder, so
                // the overhead inputs, the Textures set and tall, which is declared on its own,
                // are all registered before the render function is set.
                UseOverhead(builder, in overhead);
                var textures = new Textures().With(StudioIds.Field, field)
                                          .With(StudioIds.Far, far)
                                          .With(StudioIds.Heights, heights);
                textures.Use(builder);
                builder.UseTexture(in tall);
                builder.SetRenderAttachment(graph.ImportTexture(m_Sight), 0,
                                            AccessFlags.Write);
                // Culling is turned off so the pass still runs when no later pass in this graph is
                // seen to read its output.
                builder.AllowPassCulling(false);

                builder.SetRenderFunc((SightData d, RasterGraphContext context) =>
                {
                    var cmd = context.cmd;
                    // Only colour is cleared, to transparent, so each frame starts with nothing
                    // seen and the cones drawn below are its only content.
                    cmd.ClearRenderTarget(false, true, Color.clear);
                    var m = d.grid.WorldToMap;
                    var texel = d.grid.Texel;
                    var tallest = TallestOccluder();

                    var sights = StudioRegistry.Sights;
                    for (var i = 0; i < sights.Count; i++)
                    {
                        var sight = sights[i];
                        var sightPosition = sight.transform.position;
                        // Turns the sight's world x and y into map texels by scaling and
                        // offsetting into 0..1 map space and then multiplying by the grid size.
                        // For example, m = (0.1, 0.1, 0.5, 0.5), x = 2 and Width = 256 give (0.2 +
                        // 0.5) × 256 = 179.2. The world z is ignored.
                        var origin = new Vector2(
                            (sightPosition.x * m.x + m.z) * d.grid.Width,
                            (sightPosition.y * m.y + m.w) * d.grid.Height);

                        // s_Block is one static block shared by every draw, so it is cleared for
                        // each sight to keep one sight's values from reaching the next.
                        s_Block.Clear();
                        Bind(StudioIds.Field, d.field);
                        Bind(StudioIds.Far, d.far);
                        Bind(StudioIds.Heights, d.heights);
                        // The same heights texture is bound under both the heights and the
                        // caster-heights ids.
                        Bind(StudioIds.CasterHeights, d.heights);
                        Bind(StudioIds.Tall, d.tall);
                        BindOverhead(d.overhead);
                        s_Block.SetVector(StudioIds.MapToFar, d.mapToFar);
                        s_Block.SetFloat(StudioIds.FarStep, d.farStep);
                        s_Block.SetVector(StudioIds.LightColor, Vector4.one);
                        // Each world distance is divided by the texel size to get texels, and the
                        // near radius and range go in z and w.
                        s_Block.SetVector(StudioIds.LightPosition,
                            new Vector4(origin.x, origin.y,
                                        sight.nearRadius / texel,
                                        sight.range / texel));
                        // The target equals the origin, and z carries half the edge softness in
                        // texels.
                        s_Block.SetVector(StudioIds.LightTarget,
                            new Vector4(origin.x, origin.y,
                                        0.5f * sight.edgeSoftness / texel, 0f));
                        s_Block.SetFloat(StudioIds.NearCount, 0f);
                        // A soft edge is traced with the configured shadow ray count, and a hard
                        // edge (softness 0 or less) with a single ray.
                        s_Block.SetVector(StudioIds.LightShape,
                            new Vector4(0f, 0f, 0f,
                                        sight.edgeSoftness > 0f ? d.rays : 1));
                        s_Block.SetVector(StudioIds.LightSurface, Vector4.zero);
                        // The cone is aimed along the sight's local up axis, opened to its field
                        // of view, and faded with InsideFade.
                        s_Block.SetVector(StudioIds.LightCone,
                            Cone(sight.transform.up, sight.fieldOfView,
                                 InsideFade));
                        // The eye height and the tallest occluder height are both converted to
                        // texels, so the shader compares them in the same units as the map.
                        s_Block.SetVector(StudioIds.HeightInfo,
                            new Vector4(sight.eyeHeight / texel, tallest / texel, 0.25f,
                                        1f));
                        s_Block.SetFloat(StudioIds.SightDepth, sight.wallDepth / texel);

                        var matrix = LitQuad(sightPosition, sight.transform.up,
                                             sight.fieldOfView, sight.range,
                                             sight.nearRadius);
                        // When an overhead map was valid at record time, the lifted material and
                        // its sight pass are used; otherwise the base material and PassSight are
                        // used.
                        cmd.DrawMesh(d.quad, matrix,
                                     d.lifted != null ? d.lifted : d.material,
                                     0, d.lifted != null ? StudioIds.LiftedPassSight : StudioIds.PassSight, s_Block);
                    }
                });
            }

            // Explore is recorded after the sight pass, so in graph order its read of the sight
            // texture follows this write.
            Explore(graph);
        }

        // The area seen before, sampled by recall.
        static void SetExplored(StudioGrid grid)
        {
            // With no remembering sight, or while baking, only the tint is zeroed and the function
            // returns, leaving the area and texture globals at whatever they last held.
            var sight = StudioFeature.RememberingSight();
            if (sight == null || StudioRegistry.Baking)
            {
                Shader.SetGlobalVector(StudioIds.ExploredTint, Vector4.zero);
                return;
            }

            var m = grid.WorldToMap;
            var area = sight.exploredArea;
            // The clamp keeps an empty or inverted area from dividing by zero below.
            var width = Mathf.Max(area.width, 0.0001f);
            var height = Mathf.Max(area.height, 0.0001f);

            // Inverts the world-to-map transform and maps the result into the explored rectangle.
            // Map u equals x·m.x + m.z, so x equals (u − m.z)/m.x, and explored u equals (x −
            // xMin)/width, which is u/(m.x·width) + (−m.z/m.x − xMin)/width. With m.x = 0.1, m.z =
            // 0.5, xMin = −5 and width = 10, the scale is 1 and the bias is 0.
            Shader.SetGlobalVector(StudioIds.ExploredArea, new Vector4(
                1f / (m.x * width), 1f / (m.y * height),
                (-m.z / m.x - area.xMin) / width, (-m.w / m.y - area.yMin) / height));
            Shader.SetGlobalTexture(StudioIds.Explored, sight.ExploredTexture);
            // The tint colour is converted to linear when the project renders in linear space, and
            // its alpha is forced to 1.
            var colour = QualitySettings.activeColorSpace == ColorSpace.Linear
                ? sight.explored.linear : sight.explored;
            Shader.SetGlobalVector(StudioIds.ExploredTint, new Vector4(colour.r, colour.g,
                                                                       colour.b, 1f));
        }

        // What the remembering sight has ever seen, added into its explored map.
        private void Explore(RenderGraph graph)
        {
            // Uses the same guard as SetExplored, so the explored map is only updated while it is
            // also being published.
            var sight = StudioFeature.RememberingSight();
            if (sight == null || StudioRegistry.Baking) { return; }

            var map = sight.ExploredTexture;
            using (var builder = graph.AddRasterRenderPass<ExploreData>("Studio Explore",
                out var data, Sampler("Studio Explore")))
            {
                data.material = m_Material;
                // Imports the sight texture that DrawSight has just written and declares it as
                // this pass's input.
                data.sight = graph.ImportTexture(m_Sight);
                var rect = sight.exploredArea;
                data.area = new Vector4(rect.xMin, rect.yMin, rect.width, rect.height);
                builder.UseTexture(in data.sight);

                // The RTHandle wrapper is kept across frames and is only released and reallocated
                // when the sight hands out a different explored texture.
                if (m_ExploredHandle == null || m_ExploredHandle.rt != map)
                {
                    m_ExploredHandle?.Release();
                    m_ExploredHandle = RTHandles.Alloc(map, false);
                }
                builder.SetRenderAttachment(graph.ImportTexture(m_ExploredHandle), 0,
                                            AccessFlags.Write);
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);

                builder.SetRenderFunc((ExploreData d, RasterGraphContext context) =>
                {
                    s_Block.Clear();
                    s_Block.SetTexture(StudioIds.Sight, d.sight);
                    s_Block.SetVector(StudioIds.ExploreRect, d.area);
                    s_Block.SetVector(StudioIds.BlitScaleBias, s_IdentityScaleBias);
                    // Draws one three-vertex triangle with an identity scale-bias, and ExploreRect
                    // tells the shader where the explored map sits in world space.
                    context.cmd.DrawProcedural(Matrix4x4.identity, d.material,
                                               StudioIds.PassExplore,
                                               MeshTopology.Triangles, 3, 1, s_Block);
                });
            }
        }

        /// <summary>
        /// Hashed into StillFrame's key, so toggling it prevents the last frame from being reused.
        /// </summary>
        internal bool EmittersEachAlone { get; set; }

        /// <summary>How many own solves the last frame ran.</summary>
        internal static int OwnPasses => s_Solves.Count;

        // The solve an emitter belongs to, with nothing when it casts none.
        static object SolveOf(StudioEmitter emitter)
        {
            // A group profile always wins. Without one, and when emitters are not each alone,
            // baked mode sends each unbaked emitter into the pooled s_LiveGlows solve and gives
            // the rest no solve. When they are each alone, the emitter is its own key.
            var profile = emitter.Group;
            if (profile != null) { return profile; }

            if (!s_EachAlone)
            {
                return s_BakedMode && !emitter.baked ? s_LiveGlows : null;
            }
            return emitter;
        }

        // A light's own solve, drawn by another light only when it shares one.
        static object SolveOf(StudioLight light) => light.Group;

        /// <summary>
        /// Rebuilds s_Solves from scratch, emitters first and then lights. Keys are compared by
        /// reference through Listed, so each profile, emitter or pool appears at most once.
        /// </summary>
        static void GatherSolves()
        {
            s_Solves.Clear();

            var emitters = StudioRegistry.Emitters;
            for (var i = 0; i < emitters.Count; i++)
            {
                var emitter = emitters[i];
                // An emitter that is not drawn gets a null key and adds no solve.
                var key = emitter.IsDrawn ? SolveOf(emitter) : null;

                if (key == s_LiveGlows)
                {
                    // The pooled solve asks the hungriest of its emitters.
                    var index = s_Solves.FindIndex(solve => solve.shared);
                    // The pooled solve is found by its shared flag rather than by key. When it is
                    // created, it starts at Low quality with every sprite passing both filters. It
                    // gets no strength or colour, because DrawSolves uses SharedThrough for it.
                    var solve = index >= 0 ? s_Solves[index]
                              : new Solve { key = s_LiveGlows, shared = true,
                                            quality = StudioCascadeQuality.Low,
                                            lightFilter  = StudioSpriteFilter.Everything,
                                            shadowFilter = StudioSpriteFilter.Everything };
                    // Raises the pool's quality to the highest of its emitters, so an emitter at
                    // Low followed by one at High leaves it at High. It is then stored back in
                    // place or appended, which keeps a single pooled solve.
                    solve.quality = emitter.cascadeQuality > solve.quality
                        ? emitter.cascadeQuality : solve.quality;
                    if (index >= 0) { s_Solves[index] = solve; }
                    else { s_Solves.Add(solve); }
                }
                else if (key != null && !Listed(key))
                {
                    // A profile key takes the profile's settings through Of, and any other key is
                    // the emitter itself, carrying its own strength, colour, quality and filters.
                    s_Solves.Add(key is StudioGroupProfile profile ? Of(profile)
                        : new Solve { key = emitter, strength = emitter.shadowStrength,
                                      color = emitter.shadowColor,
                                      quality = emitter.cascadeQuality,
                                      lightFilter  = emitter.lightFilter,
                                      shadowFilter = emitter.shadowFilter });
                }
            }

            var lights = StudioRegistry.Lights;
            for (var i = 0; i < lights.Count; i++)
            {
                // A light adds a solve only through its group, and only when it shines and is
                // Included. A group already added by an emitter is skipped.
                var group = lights[i].Shines && Included(lights[i]) ? lights[i].Group : null;
                if (group != null && !Listed(group))
                {
                    s_Solves.Add(Of(group));
                }
            }
        }

        static Solve Of(StudioGroupProfile group) => new Solve
        {
            key = group,
            strength = group.shadowStrength, color = group.shadowColor,
            quality = group.quality, lightFilter = group.lightFilter,
            shadowFilter = group.shadowFilter
        };

        static bool Listed(object key)
        {
            // Linear scan with reference equality on the key object.
            foreach (var solve in s_Solves) { if (solve.key == key) { return true; } }
            return false;
        }

        // What a solve's shadows let through, tinted by their colour.
        internal static Vector4 Through(float strength, Color color)
        {
            // Scales the linear shadow colour by what passes through. With strength 0.75 and
            // white, this gives rgb 0.25 and alpha 0.25; strength 0 passes the full colour with
            // alpha 1, and strength 1 passes nothing.
            var shaded = color.linear * (1f - strength);
            return new Vector4(shaded.r, shaded.g, shaded.b, 1f - strength);
        }

        // Each solve runs the same chain over its own scene.
        void DrawSolves(RenderGraph graph, in StudioGrid grid, int width, int height,
                        TextureHandle map, TextureHandle spriteLayers, Overhead overhead,
                        float skyHeight)
        {
            // Each solve gets its own fresh scene, albedo, heights and ranks targets, so no solve
            // sees another's occluders. Each step reads the outputs of the step before it, ending
            // in a light texture added onto the map.
            foreach (var solve in s_Solves)
            {
                var scene = Create(graph, width, height, StudioFormats.Light,
                                   "_LightsStudioSolveScene", true);
                var albedo = Create(graph, width, height, GraphicsFormat.R8G8B8A8_UNorm,
                                    "_LightsStudioSolveAlbedo", true);
                var heights = Create(graph, width, height, StudioFormats.Scalar,
                                     "_LightsStudioSolveHeights", true);

                var ranks = Create(graph, width, height, StudioFormats.Mask,
                                   "_LightsStudioSolveRanks", true);
                // The scene is drawn only for this solve's key, filtered by its shadow filter.
                DrawScene(graph, scene, albedo, heights, ranks, solve.key, in solve.shadowFilter);

                var field = BuildField(graph, width, height, scene, heights, 1f,
                                       "_LightsStudioSolveField", out _, false);
                // The cascade scale and count come from the solve's own quality, which for the
                // pool is the highest quality of its emitters.
                Detail(in grid, true, solve.quality, out var scale, out var cascades,
                       out var fixedCascades);

                // The pool uses the shared pass-through value, and every other solve derives one
                // from its strength and colour with Through. Only the w component of the sky
                // vector is set, to the sky height.
                var shaded = Cascades(graph, width, height, field, scene, albedo, heights,
                                      overhead, new Vector4(0, 0, 0, skyHeight),
                                      solve.shared ? SharedThrough
                                                   : Through(solve.strength, solve.color),
                                      scale, cascades, fixedCascades, false);

                var light = Create(graph, width, height, StudioFormats.Light,
                                   "_LightsStudioSolveLight");
                Resolve(graph, in grid, light, TextureHandle.nullHandle, shaded, field,
                        albedo, scene, heights, skyHeight, scale);
                AddSolve(graph, map, light, spriteLayers, in solve.lightFilter);
            }
        }

        // Added onto the lights drawn across the whole view.
        private void AddSolve(RenderGraph graph, TextureHandle map, TextureHandle source,
                              TextureHandle spriteLayers, in StudioSpriteFilter receivers)
        {
            using (var builder = graph.AddRasterRenderPass<AddData>("Studio Solve",
                out var data, Sampler("Studio Solve")))
            {
                data.material  = m_Material;
                data.source    = source;
                data.receivers = receivers;
                // Sprite layers are passed only when the receiver filter is active; otherwise a
                // null handle is stored and never declared.
                data.layers    = receivers.Active ? spriteLayers : TextureHandle.nullHandle;

                builder.UseTexture(in source);
                if (data.layers.IsValid()) { builder.UseTexture(in data.layers); }
                builder.SetRenderAttachment(map, 0, AccessFlags.Write);
                builder.AllowPassCulling(false);

                builder.SetRenderFunc((AddData d, RasterGraphContext context) =>
                {
                    s_Block.Clear();
                    Bind(StudioIds.Prev, d.source);
                    SetReceivers(in d.receivers, d.layers);
                    s_Block.SetVector(StudioIds.BlitScaleBias, s_IdentityScaleBias);
                    // One full-screen triangle adds the solve's light onto the map target.
                    context.cmd.DrawProcedural(Matrix4x4.identity, d.material, StudioIds.PassAddSolve,
                                               MeshTopology.Triangles, 3, 1, s_Block);
                });
            }
        }

        // A still frame: nothing the pass draws has changed, and nobody is baking.
        private bool StillFrame(int screenWidth, int screenHeight)
        {
            // When reuse is off, a debug view is set, baking is running or there is no history
            // yet, Settle is given 0, the same key used below for a frame known to be changing.
            if (!ReuseStill || m_Debug != null || StudioRegistry.Baking ||
                !m_State.HasHistory)
            {
                return m_State.Settle(0, SettleFrames);
            }

            // Every value that can change the picture must be added here, or a changed frame could
            // hash the same as the last one.
            var key = new HashCode();
            bool changing = false;

            var grid = m_State.Grid;
            key.Add(grid.Origin); key.Add(grid.Width); key.Add(grid.Height);
            key.Add(grid.Texel);
            key.Add(m_View); key.Add(m_WorldToClip);
            key.Add(screenWidth); key.Add(screenHeight); key.Add(m_Settings.Resolution);
            key.Add(m_Settings.RaySteps); key.Add(m_Settings.FixedCascades);
            key.Add(m_Settings.HalfResolutionBounce);
            key.Add(m_Settings.FarFieldResolution);
            key.Add(m_Settings.ShadowRays);
            key.Add(m_Settings.SmoothUpscale);
            key.Add(m_Settings.MaxTexelsPerUnit);
            key.Add(m_OffscreenReach); key.Add(m_Baked);
            key.Add(Hybrid);
            key.Add(m_ContactReach);
            // The mixed-lights knobs draw a different solve than the old path did,
            // so a frame they differ on must not be served the last one.
            key.Add(m_Directions != null); key.Add(m_Sight != null);
            key.Add(SharedThrough);
            key.Add(EmittersEachAlone);
            // Switching the lifted material changes the picture without changing
            // any of the other numbers read here.
            key.Add(Lifted != null);
            // The look is part of every picture drawn.
            key.Add(m_Look.GetHashCode());
            key.Add(s_Marked);

            // AddDrawn hashes each occluder and reports whether its target is changing, and that
            // report is ORed into changing.
            for (var i = 0; i < s_DrawnCount; i++) { changing |= AddDrawn(ref key, s_Drawn[i]); }
            for (var i = 0; i < s_LiftedCount; i++) { changing |= AddDrawn(ref key, s_Lifted[i]); }

            bool needsFilter = false;
            var lights = StudioRegistry.Lights;
            // Counts are hashed so that adding or removing an item changes the key even when the
            // remaining entries hash the same.
            key.Add(lights.Count);
            for (var i = 0; i < lights.Count; i++)
            {
                key.Add(LightPrint(lights[i]));
                // Records whether any light filters its receivers, either itself or through its
                // group, which decides whether sprites are hashed below.
                needsFilter |= lights[i].HasReceiverFilter ||
                               (lights[i].Group != null && lights[i].Group.lightFilter.Active);
            }

            var emitters = StudioRegistry.Emitters;
            key.Add(emitters.Count);
            for (var i = 0; i < emitters.Count; i++)
            {
                key.Add(EmitterPrint(emitters[i]));
                // An emitter's target can animate, so the sprite it draws from
                // may change frame to frame.
                changing |= Changing(emitters[i].Target);
                // An emitter's group filter takes the place of its own filter when it has a group.
                needsFilter |= (emitters[i].Group != null ? emitters[i].Group.lightFilter : emitters[i].lightFilter).Active;
            }

            var glass = StudioRegistry.Glass;
            key.Add(glass.Count);
            for (var i = 0; i < glass.Count; i++)
            {
                var g = glass[i];
                key.Add(g.tint); key.Add(g.color); key.Add(g.density);
                key.Add(g.scatter); key.Add(g.alphaCutoff); key.Add(g.placement);
                key.Add(g.height);
                changing |= AddRenderer(ref key, g.Target, g.transform);
            }

            // An unlit graphic's image, its tint and its footprint all have to
            // settle before the pass can stop redrawing.
            var unlits = StudioRegistry.Unlits;
            key.Add(unlits.Count);
            for (var i = 0; i < unlits.Count; i++)
            {
                var u = unlits[i];
                key.Add(u.amount); key.Add(u.includeChildren);
                key.Add(u.transform.localToWorldMatrix);
                foreach (var g in u.Graphics)
                {
                    if (g == null) { continue; }
                    key.Add(g.isActiveAndEnabled);
                    key.Add(g.transform.localToWorldMatrix);
                    key.Add(g.rectTransform.rect);
                    key.Add(g.color); key.Add(g.mainTexture);
                    // For text, the character count and the changed flag are hashed, so edits that
                    // leave colour, rect and texture the same still change the key.
                    if (g is TMPro.TMP_Text text)
                    {
                        key.Add(text.textInfo != null ? text.textInfo.characterCount : 0);
                        key.Add(text.havePropertiesChanged);
                    }
                }
            }

            var sights = StudioRegistry.Sights;
            key.Add(sights.Count);
            for (var i = 0; i < sights.Count; i++)
            {
                var s = sights[i];
                key.Add(s.transform.localToWorldMatrix); key.Add(s.range);
                key.Add(s.fieldOfView); key.Add(s.nearRadius); key.Add(s.edgeSoftness);
                key.Add(s.wallDepth); key.Add(s.eyeHeight); key.Add(s.unseen);
            }

            var zones = StudioRegistry.Zones;
            key.Add(zones.Count);
            for (var i = 0; i < zones.Count; i++)
            {
                var z = zones[i];
                key.Add(z.transform.localToWorldMatrix); key.Add(z.size);
                key.Add(z.takeInside); AddAll(ref key, z.lights); AddAll(ref key, z.emitters);
            }

            var stamps = StudioRegistry.Stamps;
            key.Add(stamps.Count);
            for (var i = 0; i < stamps.Count; i++)
            {
                // A stamp prints its own shape and says whether it is changing.
                key.Add(stamps[i].Print()); changing |= stamps[i].Changing;
            }

            var areas = StudioRegistry.BakeAreas;
            key.Add(areas.Count);
            for (var i = 0; i < areas.Count; i++)
            {
                key.Add(areas[i].transform.localToWorldMatrix); key.Add(areas[i].size);
                key.Add(areas[i].data);
            }

            // Sprite bounds and sorting matter only when some light, group or emitter filters its
            // receivers, so they are hashed only then.
            if (needsFilter)
            {
                // Null or disabled sprites are skipped, so they do not affect the key.
                foreach (var sprite in StudioRegistry.SpritesThisFrame())
                {
                    if (sprite == null || !sprite.enabled) { continue; }
                    key.Add(sprite.bounds);
                    key.Add(sprite.sortingLayerID); key.Add(sprite.sortingOrder);
                }
            }

            // Any changing target replaces the whole hash with 0, whatever else was hashed.
            return m_State.Settle(changing ? 0 : key.ToHashCode(), SettleFrames);
        }

        // What the occluder pass draws, so its buffer can be kept while none of it
        // changes.
        int SolidsKey(in StudioGrid grid, out bool keepable)
        {
            // Starts keepable only when keeping fields is on, nothing is baking and no debug view
            // is active; any changing occluder then clears it.
            keepable = KeepFields && !StudioRegistry.Baking && m_Debug == null;
            var key = new HashCode();
            key.Add(grid.Origin); key.Add(grid.Width); key.Add(grid.Height);
            key.Add(grid.Texel);
            key.Add(m_Look.GetHashCode()); key.Add(s_Marked);

            for (var i = 0; i < s_DrawnCount; i++)
            {
                // A changing occluder clears keepable, but hashing continues, so the returned key
                // still covers every occluder.
                keepable &= !AddDrawn(ref key, s_Drawn[i]);
            }
            for (var i = 0; i < s_LiftedCount; i++)
            {
                keepable &= !AddDrawn(ref key, s_Lifted[i]);
            }
            return key.ToHashCode();
        }

        // What the glass pass draws, so its own buffer is kept as well.
        int GlassKey(in StudioGrid grid, out bool keepable)
        {
            // Uses the same starting conditions as SolidsKey, cleared by any glass target that
            // AddRenderer reports as changing.
            keepable = KeepFields && !StudioRegistry.Baking && m_Debug == null;
            var key = new HashCode();
            key.Add(grid.Origin); key.Add(grid.Width); key.Add(grid.Height);
            key.Add(grid.Texel);
            key.Add(m_Look.GetHashCode()); key.Add(s_Marked);

            var glass = StudioRegistry.Glass;
            for (var i = 0; i < glass.Count; i++)
            {
                var g = glass[i];
                // Whether a pane is drawn at all changes the picture too.
                key.Add(g.IsDrawn);
                key.Add(g.tint); key.Add(g.color); key.Add(g.density);
                key.Add(g.scatter); key.Add(g.alphaCutoff); key.Add(g.placement);
                key.Add(g.height);
                keepable &= !AddRenderer(ref key, g.Target, g.transform);
            }

            return key.ToHashCode();
        }

        // An emitter is held both as a heightfield it writes and as an occluder
        // its solve casts, so it is in both keys when either of those is kept.
        int FieldKey(in StudioGrid grid, bool pair, out bool keepable)
        {
            var key = new HashCode();
            // Nests the solids key and takes its keepable, which the emitter and glass loops below
            // can only clear further.
            key.Add(SolidsKey(in grid, out keepable));
            key.Add(pair);
            key.Add(m_Baked);

            var emitters = StudioRegistry.Emitters;
            key.Add(emitters.Count);
            for (var i = 0; i < emitters.Count; i++)
            {
                var e = emitters[i];
                key.Add(e.source); key.Add(e.alphaCutoff); key.Add(e.height);
                key.Add(e.blocksLight); key.Add(e.IsDrawn); key.Add(Included(e));
                // The emitter's solve key is hashed, so moving it between a group, the pool and
                // its own solve changes the field key.
                key.Add(SolveOf(e));
                keepable &= !AddRenderer(ref key, e.Target, e.transform);
            }

            var lights = StudioRegistry.Lights;
            for (var i = 0; i < lights.Count; i++)
            {
                var l = lights[i];
                // A light that is traced on its own is not part of this key.
                if (NeedsTrace(l, in grid))
                {
                    continue;
                }
                // Hashes whether the light contributes at all, meaning it shines, is Included and
                // has a positive OutsideFade for the current view and Reach, so a light leaving
                // reach changes the key.
                key.Add(l.Shines && Included(l) &&
                        OutsideFade(l.Ground, l.Extent, m_View, Reach) > 0f);
                key.Add(SolveOf(l));
                key.Add(l.transform.localToWorldMatrix); key.Add(l.Ground);
                key.Add(l.type); key.Add(l.shape); key.Add(l.HalfSize);
                key.Add(l.PolygonKey()); key.Add(l.range); key.Add(l.Shines);
            }

            var glass = StudioRegistry.Glass;
            key.Add(glass.Count);
            for (var i = 0; i < glass.Count; i++)
            {
                var g = glass[i];
                key.Add(g.tint); key.Add(g.density); key.Add(g.scatter);
                key.Add(g.alphaCutoff); key.Add(g.placement); key.Add(g.height);
                keepable &= !AddRenderer(ref key, g.Target, g.transform);
            }

            return key.ToHashCode();
        }

        /// <summary>
        /// Hashes everything about one occluder that can change what it draws: its signature, rank,
        /// light depth, surface light, bounce tint, shape bounds (default bounds when there is no
        /// shape), and for sprites their colour and sorting. It returns whether the target is
        /// changing so callers can drop reuse.
        /// </summary>
        static bool AddDrawn(ref HashCode hash, in DrawnOccluder drawn)
        {
            hash.Add(Signature(in drawn));
            hash.Add(drawn.rank);
            // The occluder's light depth, surface light and bounce tint don't show
            // in its signature, so they are read off the occluder itself.
            var occluder = drawn.occluder;
            hash.Add(occluder.lightDepth);
            hash.Add(occluder.surfaceLight);
            hash.Add(occluder.bounceTint);
            hash.Add(drawn.shape != null ? drawn.shape.bounds : new Bounds());
            if (drawn.target is SpriteRenderer sprite)
            {
                hash.Add(sprite.color);
                hash.Add(sprite.sortingLayerID); hash.Add(sprite.sortingOrder);
            }
            return Changing(drawn.target);
        }
    }
}
