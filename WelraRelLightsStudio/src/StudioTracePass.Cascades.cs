/*
 * Records the render-graph passes that fill the light-studio maps and trace them. DrawBaked copies
 * baked light chunks into the map, and BuildGlass and BuildOverhead render glass panes and lifted
 * occluders onto the grid and its wider far grid. Cascades then traces levels from the coarsest
 * down, each one reading the previous result as Prev, and Resolve turns cascade 0 into the final
 * target. The static s_Block, pane lists and height arrays are shared scratch state that each call
 * rebuilds. DrawPanes and DrawOverheadMap point the global WorldToMap at their own target and set
 * it back to the grid's mapping when they finish.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace WelraRel.LightsStudio
{
    internal sealed partial class StudioTracePass : ScriptableRenderPass
    {
        /// <summary>
        /// Records one raster pass that writes baked light into map, and direction into toward when
        /// that handle is valid. Only chunks whose rectangles overlap the grid's world rect are
        /// drawn. Culling is turned off so the render graph keeps the pass even if it sees no
        /// reader.
        /// </summary>
        private void DrawBaked(RenderGraph graph, TextureHandle map, TextureHandle toward)
        {
            var pass = graph.AddRasterRenderPass<BakedData>(
                "Studio Baked", out var data, Sampler("Studio Baked"));
            try
            {
                data.material = m_Material;
                data.quad = m_Quad;
                // The grid's world rect, used to skip whole areas and single chunks that lie
                // outside the map.
                data.map = new Rect(m_State.Grid.Origin, m_State.Grid.WorldSize);
                data.hybrid = s_Hybrid;

                pass.SetRenderAttachment(map, 0);
                if (toward.IsValid()) pass.SetRenderAttachment(toward, 1);
                pass.AllowPassCulling(false);

                pass.SetRenderFunc((BakedData d, RasterGraphContext context) =>
                {
                    // Clears colour but not depth to black with alpha 1 before any chunk is drawn,
                    // so texels no chunk covers stay black.
                    context.cmd.ClearRenderTarget(false, true, new Color(0f, 0f, 0f, 1f));

                    var areas = StudioRegistry.BakeAreas;
                    for (var p = 0; p < areas.Count; p++)
                    {
                        var area = areas[p];
                        if (!area.HasData || !area.Area.Overlaps(d.map)) continue;

                        foreach (var chunk in area.data.chunks)
                        {
                            // In hybrid mode the chunk's indirect texture and indirectRange are
                            // used; otherwise its light texture and range.
                            var texture = d.hybrid ? chunk.indirect : chunk.light;
                            if (texture == null || !chunk.area.Overlaps(d.map)) continue;

                            // s_Block is one shared block, so it is cleared for each chunk to keep
                            // properties from the previous chunk out of this draw.
                            s_Block.Clear();
                            s_Block.SetTexture(StudioIds.BakedLight, texture);
                            s_Block.SetFloat(StudioIds.BakedRange, d.hybrid ? chunk.indirectRange : chunk.range);
                            // A chunk without a toward texture still binds the black texture and
                            // sets Directed to 0, so the shader always has both values.
                            s_Block.SetTexture(StudioIds.BakedToward, chunk.toward != null ? chunk.toward : Texture2D.blackTexture);
                            s_Block.SetFloat(StudioIds.BakedDirected, chunk.toward != null ? 1f : 0f);

                            // Places d.quad at the chunk's centre, scaled by the chunk's width and
                            // height, with a z scale of 1.
                            var m = Matrix4x4.TRS(chunk.area.center, Quaternion.identity,
                                new Vector3(chunk.area.width, chunk.area.height, 1f));
                            context.cmd.DrawMesh(d.quad, m, d.material, 0, StudioIds.PassBaked, s_Block);
                        }
                    }
                });
            }
            finally { pass.Dispose(); }
        }

        // ------------------------------------------------------------------------------
        // Glass / lying pane maps
        // ------------------------------------------------------------------------------

        /// <summary>
        /// Folds the upright panes inside the reach down to eight boxes.
        /// </summary>
        private static int GlassBoxes(Rect reach, in StudioGrid grid, float pad)
        {
            // Collects every upright pane whose rectangle overlaps the reach into the shared
            // scratch list.
            s_PanesInReach.Clear();
            for (var p = 0; p < s_UprightPanes.Count; p++)
                if (s_UprightPanes[p].Overlaps(reach)) s_PanesInReach.Add(s_UprightPanes[p]);

            // Greedy merge. Each round finds the pair whose joined bounding box adds the least
            // area and merges that pair, until MaxGlassBoxes remain. For example, 1x1 panes at
            // (0,0) and (1,0) join to a 2x1 box that adds 0. A 1x1 pane at (5,5) joined with the
            // first gives 36 - 1 - 1 = 34, so the two neighbours are merged first. Overlapping
            // panes can give a negative cost.
            while (s_PanesInReach.Count > MaxGlassBoxes)
            {
                var a = 0;
                var b = 1;
                var cost = float.MaxValue;
                for (var i = 0; i < s_PanesInReach.Count; i++)
                {
                    for (var j = i + 1; j < s_PanesInReach.Count; j++)
                    {
                        var u = s_PanesInReach[i];
                        var v = s_PanesInReach[j];
                        var joined = Rect.MinMaxRect(Mathf.Min(u.xMin, v.xMin), Mathf.Min(u.yMin, v.yMin),
                            Mathf.Max(u.xMax, v.xMax), Mathf.Max(u.yMax, v.yMax));
                        var added = joined.width * joined.height - u.width * u.height - v.width * v.height;
                        // The strict comparison keeps the first pair found when two pairs tie.
                        if (added < cost) { cost = added; a = i; b = j; }
                    }
                }
                var first = s_PanesInReach[a];
                var second = s_PanesInReach[b];
                s_PanesInReach[a] = Rect.MinMaxRect(Mathf.Min(first.xMin, second.xMin), Mathf.Min(first.yMin, second.yMin),
                    Mathf.Max(first.xMax, second.xMax), Mathf.Max(first.yMax, second.yMax));
                // b is always greater than a, because j starts after i, so removing b leaves the
                // merged box at index a in place.
                s_PanesInReach.RemoveAt(b);
            }

            // Turns each box into texel coordinates relative to the grid origin, widened by pad
            // texels on every side; unused slots are zeroed. For example, origin x -10, texel 0.5
            // and xMin 0 give 20, and a pad of 1 makes it 19.
            for (var i = 0; i < MaxGlassBoxes; i++)
            {
                if (i < s_PanesInReach.Count)
                {
                    var box = s_PanesInReach[i];
                    s_GlassBoxes[i] = new Vector4(
                        (box.xMin - grid.Origin.x) / grid.Texel - pad,
                        (box.yMin - grid.Origin.y) / grid.Texel - pad,
                        (box.xMax - grid.Origin.x) / grid.Texel + pad,
                        (box.yMax - grid.Origin.y) / grid.Texel + pad);
                }
                else s_GlassBoxes[i] = Vector4.zero;
            }
            // The number of filled slots, which never exceeds MaxGlassBoxes.
            return s_PanesInReach.Count;
        }

        /// <summary>
        /// Builds the upright and lying glass maps on both the grid and the far grid. Only panes
        /// inside the far grid's world rect are considered. Upright near maps can be taken from
        /// m_State's kept textures; far maps and lying maps are drawn each call.
        /// </summary>
        private GlassMaps BuildGlass(RenderGraph graph, int width, int height)
        {
            // Every handle starts as the null handle, so maps that are not built stay invalid for
            // callers that test IsValid.
            var maps = new GlassMaps
            {
                upright = TextureHandle.nullHandle, uprightHeights = TextureHandle.nullHandle,
                field = TextureHandle.nullHandle, lying = TextureHandle.nullHandle,
                lyingHeights = TextureHandle.nullHandle, farUpright = TextureHandle.nullHandle,
                farUprightHeights = TextureHandle.nullHandle, farField = TextureHandle.nullHandle,
                farLying = TextureHandle.nullHandle, farLyingHeights = TextureHandle.nullHandle
            };

            var hasUpright = false;
            var lyingCount = 0;
            var panes = StudioRegistry.Glass;
            var texel = m_State.Grid.Texel;
            var grid = m_State.Grid;
            FarGrid(in grid, out var farOrigin, out var farWorld, out var farWidth, out var farHeight,
                out var farTexel, out _);
            var reach = new Rect(farOrigin, farWorld);

            // The panes are bucketed in one pass: uprights inside the reach, lyings by their
            // distinct heights, four at most.
            s_UprightPanes.Clear();
            for (var i = 0; i < panes.Count; i++)
            {
                var pane = panes[i];
                if (!pane.IsDrawn) continue;
                var bounds = pane.Target.bounds;
                var box = new Rect(bounds.min, bounds.size);
                if (!box.Overlaps(reach)) continue;
                if (pane.placement == StudioGlassPlacement.Upright) { hasUpright = true; s_UprightPanes.Add(box); continue; }
                // Pane height in texels, never below 1. DrawPanes sends this same value, so the
                // bucketed heights match what is drawn.
                var paneHeight = Mathf.Max(pane.height / texel, 1f);
                var known = false;
                // Heights less than half a texel apart count as one bucket. Only the first
                // lyingCount entries of s_LyingHeights are read, so values left from earlier calls
                // do no harm.
                for (var j = 0; j < lyingCount; j++) known |= Mathf.Abs(s_LyingHeights[j] - paneHeight) < 0.5f;
                // Once MaxLyingHeights distinct heights are recorded, further heights are not
                // stored, although DrawPanes still draws their panes.
                if (!known && lyingCount < MaxLyingHeights) s_LyingHeights[lyingCount++] = paneHeight;
            }

            // Maps world positions to 0..1 across the far rect as world / size - origin / size.
            // For example, origin -20 and size 40 put world 0 at 0.5.
            var farMap = new Vector4(1f / farWorld.x, 1f / farWorld.y,
                -farOrigin.x / farWorld.x, -farOrigin.y / farWorld.y);

            if (hasUpright)
            {
                // When the key is keepable and m_State.Kept returns true, the three stored
                // textures are imported instead of redrawn.
                var key = GlassKey(in grid, out var keepable);
                if (keepable && m_State.Kept(GlassSlot, key, 3, out var kept))
                {
                    maps.upright = graph.ImportTexture(kept[0]);
                    maps.uprightHeights = graph.ImportTexture(kept[1]);
                    maps.field = graph.ImportTexture(kept[2]);
                }
                else
                {
                    maps.upright = Create(graph, width, height, StudioFormats.Light, "_LightsStudioGlass", true, FilterMode.Bilinear);
                    maps.uprightHeights = Create(graph, width, height, StudioFormats.Scalar, "_LightsStudioGlassHeights", true);
                    DrawPanes(graph, maps.upright, maps.uprightHeights, false, m_State.Grid.WorldToMap);
                    maps.field = BuildField(graph, width, height, maps.upright, maps.uprightHeights, 1f, "_LightsStudioGlassField");
                    // Stores the freshly drawn near maps under GlassSlot for later frames, but
                    // only when the key is keepable.
                    if (keepable) Keep(graph, GlassSlot, key, maps.upright, maps.uprightHeights, maps.field);
                }

                // The far panes are drawn again on the far grid's span.
                maps.farUpright = Create(graph, farWidth, farHeight, StudioFormats.Light, "_LightsStudioGlassFar", true, FilterMode.Bilinear);
                maps.farUprightHeights = Create(graph, farWidth, farHeight, StudioFormats.Scalar, "_LightsStudioGlassFarHeights", true);
                DrawPanes(graph, maps.farUpright, maps.farUprightHeights, false, farMap);
                // The last number passed in is the ratio of the far texel size to the grid texel
                // size.
                maps.farField = BuildField(graph, farWidth, farHeight, maps.farUpright, maps.farUprightHeights, farTexel / texel, "_LightsStudioGlassFarField");
            }
            else m_State.DropKept(GlassSlot);

            // Lying maps are built only when at least one distinct height was recorded, on both
            // the grid and the far grid, and they are never kept.
            if (lyingCount > 0)
            {
                maps.lying = Create(graph, width, height, StudioFormats.Light, "_LightsStudioGlassLying", true, FilterMode.Bilinear);
                maps.lyingHeights = Create(graph, width, height, StudioFormats.Scalar, "_LightsStudioGlassLyingHeights", true);
                DrawPanes(graph, maps.lying, maps.lyingHeights, true, m_State.Grid.WorldToMap);
                maps.farLying = Create(graph, farWidth, farHeight, StudioFormats.Light, "_LightsStudioGlassLyingFar", true, FilterMode.Bilinear);
                maps.farLyingHeights = Create(graph, farWidth, farHeight, StudioFormats.Scalar, "_LightsStudioGlassLyingFarHeights", true);
                DrawPanes(graph, maps.farLying, maps.farLyingHeights, true, farMap);

                maps.count = lyingCount;
                // Packs up to four heights into one vector; unused components are 0, and count
                // says how many are live.
                maps.heights = new Vector4(s_LyingHeights[0], lyingCount > 1 ? s_LyingHeights[1] : 0f,
                    lyingCount > 2 ? s_LyingHeights[2] : 0f, lyingCount > 3 ? s_LyingHeights[3] : 0f);
            }

            return maps;
        }

        /// <summary>
        /// Records a pass that draws every drawn pane of one placement into colours (slot 0) and
        /// heights (slot 1). Global state modification is allowed because the pass sets global
        /// vectors.
        /// </summary>
        private void DrawPanes(RenderGraph graph, TextureHandle colours, TextureHandle heights,
            bool lying, Vector4 worldToTarget)
        {
            var pass = graph.AddRasterRenderPass<PaneData>(
                lying ? "Studio Lying Glass" : "Studio Glass", out var data, Sampler(lying ? "Studio Lying Glass" : "Studio Glass"));
            try
            {
                data.material = m_Material;
                data.lying = lying;
                data.texel = m_State.Grid.Texel;
                data.worldToTarget = worldToTarget;
                data.worldToMap = m_State.Grid.WorldToMap;

                pass.SetRenderAttachment(colours, 0);
                pass.SetRenderAttachment(heights, 1);
                pass.AllowPassCulling(false);
                pass.AllowGlobalStateModification(true);

                pass.SetRenderFunc((PaneData d, RasterGraphContext context) =>
                {
                    // Points the global mapping at this target for the duration of the draws; the
                    // last step restores the grid mapping for the passes that follow.
                    context.cmd.SetGlobalVector(StudioIds.WorldToMap, d.worldToTarget);

                    var panes = StudioRegistry.Glass;
                    for (var i = 0; i < panes.Count; i++)
                    {
                        var pane = panes[i];
                        // Lying passes draw only Lying panes; upright passes draw every pane whose
                        // placement is not Lying.
                        if (!pane.IsDrawn || (pane.placement == StudioGlassPlacement.Lying) != d.lying) continue;

                        var linear = pane.color.linear;
                        context.cmd.SetGlobalVector(StudioIds.Emit,
                            new Vector4(linear.r, linear.g, linear.b, pane.density));
                        // x carries the tint mode as an integer, and y the pane height in texels,
                        // at least 1.
                        context.cmd.SetGlobalVector(StudioIds.EmitInfo,
                            new Vector4((int)pane.tint, Mathf.Max(pane.height / d.texel, 1f), 0f, 0f));
                        context.cmd.SetGlobalVector(StudioIds.Occluder,
                            new Vector4(0f, 0f, pane.alphaCutoff, 0f));
                        // Defaults to the full 0..1 texture rect. For a sprite, the rect is inset
                        // half a texel from the textureRect edges. For example, x 0..64 in a
                        // 256-wide texture gives 0.5/256 to 63.5/256.
                        var rect = new Vector4(0f, 0f, 1f, 1f);
                        if (pane.Target is SpriteRenderer sr && sr.sprite != null)
                        {
                            var r = sr.sprite.textureRect;
                            var tex = sr.sprite.texture;
                            rect = new Vector4((r.xMin + 0.5f) / tex.width, (r.yMin + 0.5f) / tex.height,
                                (r.xMax - 0.5f) / tex.width, (r.yMax - 0.5f) / tex.height);
                        }
                        // Scatter applies only with the SpriteColors tint. It is halved and then
                        // scaled by the rect's width and height.
                        var scatter = pane.tint == StudioGlassTint.SpriteColors ? 0.5f * pane.scatter : 0f;
                        context.cmd.SetGlobalVector(StudioIds.GlassSpread,
                            new Vector4(scatter * (rect.z - rect.x), scatter * (rect.w - rect.y), 0f, 0f));
                        context.cmd.SetGlobalVector(StudioIds.GlassRect, rect);
                        context.cmd.DrawRenderer(pane.Target, MaterialFor(pane.Target, d.material), 0, (int)(d.lying ? Pass.GlassLying : Pass.Glass));
                    }

                    // Restores the grid's world-to-map mapping so later passes read the usual
                    // global value.
                    context.cmd.SetGlobalVector(StudioIds.WorldToMap, d.worldToMap);
                });
            }
            finally { pass.Dispose(); }
        }

        /// <summary>
        /// Returns default when s_LiftedHigh is not positive or Lifted is null. In that case every
        /// handle is invalid and info is zero, so UseOverhead binds nothing and CascadeOverhead
        /// reports the overhead as not live.
        /// </summary>
        private Overhead BuildOverhead(RenderGraph graph, in StudioGrid grid, int width, int height)
        {
            if (s_LiftedHigh <= 0f || Lifted == null) return default;

            var texel = grid.Texel;
            var overhead = new Overhead
            {
                map = Create(graph, width, height, StudioFormats.Light, "_LightsStudioOverhead", true)
            };
            DrawOverheadMap(graph, overhead.map, grid.WorldToMap, new Rect(grid.Origin, grid.WorldSize));
            // The map is passed as both inputs. The extra output holds the seeds texture that
            // BindOverhead later binds.
            overhead.field = BuildField(graph, width, height, overhead.map, overhead.map, 1f, "_LightsStudioOverheadField", out overhead.seeds);

            FarGrid(in grid, out var farOrigin, out var farWorld, out var farWidth, out var farHeight,
                out var farTexel, out _);
            overhead.far = Create(graph, farWidth, farHeight, StudioFormats.Light, "_LightsStudioOverheadFar", true);
            // Uses the same world-to-0..1 form over the far rect as BuildGlass does.
            DrawOverheadMap(graph, overhead.far, new Vector4(1f / farWorld.x, 1f / farWorld.y,
                    -farOrigin.x / farWorld.x, -farOrigin.y / farWorld.y), new Rect(farOrigin, farWorld));
            overhead.farField = BuildField(graph, farWidth, farHeight, overhead.far, overhead.far, farTexel / texel, "_LightsStudioOverheadFarField", out overhead.farSeeds);

            // x = 1 marks the overhead as built; y and z hold the lifted span's low and high ends
            // in texels.
            overhead.info = new Vector4(1f, s_LiftedLow / texel, s_LiftedHigh / texel, 0f);
            // The far map's size in texels and its reciprocals.
            overhead.farSize = new Vector4(farWidth, farHeight, 1f / farWidth, 1f / farHeight);
            return overhead;
        }

        /// <summary>
        /// Records one pass that draws the solid lifted entries into target through the Mask pass.
        /// It sets the global mapping to worldToTarget while drawing and restores it afterwards.
        /// </summary>
        private void DrawOverheadMap(RenderGraph graph, TextureHandle target, Vector4 worldToTarget, Rect area)
        {
            var pass = graph.AddRasterRenderPass<MaskData>(
                "Studio Overhead", out var data, Sampler("Studio Overhead"));
            try
            {
                data.material = m_Material;
                data.worldToTarget = worldToTarget;
                data.worldToMap = m_State.Grid.WorldToMap;
                data.area = area;
                data.texel = m_State.Grid.Texel;
                pass.SetRenderAttachment(target, 0);
                pass.AllowPassCulling(false);
                pass.AllowGlobalStateModification(true);
                pass.SetRenderFunc((MaskData d, RasterGraphContext context) =>
                {
                    context.cmd.SetGlobalVector(StudioIds.WorldToMap, d.worldToTarget);
                    for (var i = 0; i < s_LiftedCount; i++)
                    {
                        ref var o = ref s_Lifted[i];
                        // Reads as not solid, or boxed with a box that OnMap does not place on the
                        // area; either case skips the entry.
                        if (!o.solid || o.boxed && !OnMap(o.box, d.area)) continue;
                        var occluder = o.occluder;
                        // Profile entries send 1 / texel in both y and w; other entries send their
                        // lift and height in texels.
                        var profile = o.profile ? 1f / d.texel : 0f;
                        context.cmd.SetGlobalVector(StudioIds.Occluder, new Vector4(occluder.lightDepth,
                            o.profile ? profile : o.lift / d.texel, occluder.alphaCutoff,
                            o.profile ? profile : o.height / d.texel));
                        Draw(context.cmd, o.target, o.shape, o.at, d.material, (int)Pass.Mask, o.profile);
                    }
                    context.cmd.SetGlobalVector(StudioIds.WorldToMap, d.worldToMap);
                });
            }
            finally { pass.Dispose(); }
        }

        /// <summary>
        /// Marks the overhead shadow as live (w) while the sky height lies within the
        /// lifted lamps' span.
        /// </summary>
        private static Vector4 CascadeOverhead(in Overhead overhead, float skyHeight)
        {
            var info = overhead.info;
            // Live only when the overhead was built and the sky height lies between low minus half
            // a texel and high. For example, with low 2 and high 10, sky heights 1.5 and 10 are
            // live, while 1.4 and 10.1 are not.
            info.w = info.x > 0.5f && skyHeight >= info.y - 0.5f && skyHeight <= info.z ? 1f : 0f;
            return info;
        }

        private static void UseOverhead(IRasterRenderGraphBuilder builder, in Overhead overhead)
        {
            // A default Overhead from BuildOverhead has an invalid map, and then none of the six
            // textures is declared.
            if (!overhead.map.IsValid()) return;
            // Declares reads of all six overhead textures so the render graph keeps them for the
            // pass built by this builder.
            builder.UseTexture(overhead.map, AccessFlags.Read);
            builder.UseTexture(overhead.field, AccessFlags.Read);
            builder.UseTexture(overhead.seeds, AccessFlags.Read);
            builder.UseTexture(overhead.far, AccessFlags.Read);
            builder.UseTexture(overhead.farField, AccessFlags.Read);
            builder.UseTexture(overhead.farSeeds, AccessFlags.Read);
        }

        private static void BindOverhead(in Overhead overhead)
        {
            // Writes into the shared s_Block, so it has to run after any clear of that block and
            // before the draw that uses it.
            s_Block.SetVector(StudioIds.OverheadInfo, overhead.info);
            s_Block.SetVector(StudioIds.OverheadFarSize, overhead.farSize);
            Bind(StudioIds.Overhead, overhead.map);
            Bind(StudioIds.OverheadField, overhead.field);
            Bind(StudioIds.OverheadSeeds, overhead.seeds);
            Bind(StudioIds.OverheadFar, overhead.far);
            Bind(StudioIds.OverheadFarField, overhead.farField);
            Bind(StudioIds.OverheadFarSeeds, overhead.farSeeds);
        }

        // ------------------------------------------------------------------------------
        // Cascaded probe trace
        // ------------------------------------------------------------------------------

        private static TextureHandle Create(RenderGraph graph, int width, int height, UnityEngine.Experimental.Rendering.GraphicsFormat format, string name, bool clear = false, FilterMode filter = FilterMode.Point)
        {
            // A 2D colour texture with clamped edges. When clear is set it starts transparent
            // black, and it uses point filtering unless another filter is given.
            var desc = new TextureDesc(width, height, false, false)
            {
                colorFormat = format,
                name = name,
                clearBuffer = clear,
                clearColor = Color.clear,
                filterMode = filter,
                wrapMode = TextureWrapMode.Clamp
            };
            return graph.CreateTexture(desc);
        }

        private TextureHandle Cascades(RenderGraph graph, int width, int height, TextureHandle field, TextureHandle emission,
            TextureHandle albedo, TextureHandle heights, Overhead overhead, Vector4 sky, Vector4 through, float scale, int cascades,
            int fixedCascades, bool keepFar = false)
        {
            // With the lifted lamps live at this sky height, their solids get a field of their
            // own for the cascades to read.
            var lifted = Lifted != null && CascadeOverhead(in overhead, sky.w).w > 0.5f;
            // Stays the null handle unless the lifted overhead is live at this sky height.
            var cascadeField = TextureHandle.nullHandle;
            if (lifted)
            {
                var solids = Create(graph, width, height, StudioFormats.Light, "_LightsStudioCascadeSolids", false);
                Blit(graph, "Studio Cascade Solids", (int)Pass.CascadeSolids, solids, new Textures()
                    .With(StudioIds.Scene, emission)
                    .With(StudioIds.Overhead, overhead.map),
                    new Params().With(StudioIds.Sky, sky));
                cascadeField = BuildField(graph, width, height, solids, solids, 1f, "_LightsStudioCascadeField");
            }

            // The far cascades are kept from the last frame; while nothing in one has changed,
            // it is re-traced only every other frame.
            keepFar &= !StudioRegistry.Baking;
            // gridSpec's w packs the lifted flag plus the texel size times 1000. For example,
            // lifted with texel 0.25 gives 1 + 250 = 251.
            var grid = m_State.Grid;
            // Scale, cascade counts, the lifted flag and the texel size are packed into two
            // components for LevelFor. For example, scale 2, 5 cascades and 1 fixed give 2000 + 5
            // * 10 + 1.
            var gridSpec = new Vector4(grid.Origin.x, grid.Origin.y, scale * 1000f + cascades * 10f + fixedCascades,
                (lifted ? 1f : 0f) + grid.Texel * 1000f);
            // Read from the global state and handed to LevelFor with gridSpec for each kept level.
            var probeRegion = Shader.GetGlobalVector(StudioIds.ProbeRegion);

            // Starts as the null handle, so the coarsest level runs with no Prev input. Each
            // level's output becomes Prev for the next finer one.
            var prevHandle = TextureHandle.nullHandle;
            var moving = false;
            // Runs from the coarsest level down to 0. If cascades is 0 the loop never runs and the
            // null handle is returned.
            for (var k = cascades - 1; k >= 0; k--)
            {
                // Every level has the same size, width / scale rounded. For example, width 640 and
                // scale 2 give 320.
                var levelWidth = Mathf.RoundToInt(width / scale);
                var levelHeight = Mathf.RoundToInt(height / scale);
                TextureHandle cascadeColor;
                // keepFar has already been cleared while baking. Levels below FarFrom are always
                // created fresh for this frame.
                if (keepFar && k >= FarFrom)
                {
                    var kept = m_State.LevelFor(k, levelWidth, levelHeight, gridSpec, probeRegion, out var same);
                    cascadeColor = graph.ImportTexture(kept);
                    // A kept level is reused without a new trace only when LevelFor reports it
                    // unchanged, no coarser kept level changed this frame, and k + Frame is even.
                    // With Frame 6, level 4 is reused and level 3 is traced.
                    if (same && !moving && ((k + m_State.Frame) & 1) == 0)
                    {
                        // The reused texture still becomes Prev, so the next finer level reads the
                        // stored result.
                        prevHandle = cascadeColor;
                        continue;
                    }
                    // Once any kept level changes, every finer kept level is traced again this
                    // frame.
                    moving |= !same;
                }
                else cascadeColor = Create(graph, levelWidth, levelHeight, StudioFormats.Light, "_LightsStudioCascade", false, FilterMode.Bilinear);

                // Lifted lamps and the fixed cascades each pick their own world pass.
                var mode = lifted ? k < fixedCascades ? (int)Pass.CascadeWorldFixedLifted : (int)Pass.CascadeWorldLifted
                    : k < fixedCascades ? (int)Pass.CascadeWorldFixed : (int)Pass.CascadeWorld;
                // Cascade packs the level index, the level count, twice the scale and the ray step
                // count. SkyUp is 1 only for the Side camera. The Lifted material is used only
                // when the lifted overhead is live.
                Blit(graph, "Studio Cascade", mode, cascadeColor, new Textures()
                    .With(StudioIds.Field, field)
                    .With(StudioIds.Scene, emission)
                    .With(StudioIds.Prev, prevHandle)
                    .With(StudioIds.Albedo, albedo)
                    .With(StudioIds.Heights, heights)
                    .With(StudioIds.Overhead, overhead.map)
                    .With(StudioIds.CascadeField, cascadeField),
                    new Params().With(StudioIds.Cascade, new Vector4(k, cascades, 2f * scale, m_Settings.RaySteps))
                        .With(StudioIds.Sky, sky).With(StudioIds.SkyUp, m_Look.camera.value == StudioCamera.Side ? 1f : 0f)
                        .With(StudioIds.CascadeScale, scale).With(StudioIds.OverheadInfo, CascadeOverhead(in overhead, sky.w))
                        .With(StudioIds.CascadeThrough, through), material: lifted ? Lifted : null);

                prevHandle = cascadeColor;
            }
            // The output of cascade 0, the finest level.
            return prevHandle;
        }

        private void Resolve(RenderGraph graph, in StudioGrid grid, TextureHandle target, TextureHandle toward, TextureHandle cascade0,
            TextureHandle field, TextureHandle albedo, TextureHandle emission, TextureHandle heights, float skyHeight, float scale)
        {
            // Resolve x is the texel size over the penetration, with the penetration clamped to at
            // least 0.01. For example, texel 0.25 with penetration 0 gives 25 rather than a
            // division by zero. toward is passed to Blit along with the target.
            Blit(graph, "Studio Resolve", (int)Pass.Resolve, target, new Textures()
                .With(StudioIds.Prev, cascade0)
                .With(StudioIds.Field, field)
                .With(StudioIds.Albedo, albedo)
                .With(StudioIds.Scene, emission)
                .With(StudioIds.Heights, heights),
                new Params().With(StudioIds.Resolve, new Vector4(grid.Texel / Mathf.Max(0.01f, m_Look.penetration.value),
                    m_Look.surfaceFalloff.value, skyHeight, 0f)).With(StudioIds.CascadeScale, scale), toward);
        }
    }
}
