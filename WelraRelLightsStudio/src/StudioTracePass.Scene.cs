/*
 * Records the render-graph passes that draw scene geometry into the textures the lighting passes
 * read, and keeps a cache of material copies that each hold one main texture. DrawSolids fills a
 * screen-sized solids target with flat occluders, unlit renderers and unlit graphics. DrawSurfaces
 * first binds the surfaces texture, or black when surfaces are off, then rebuilds the surface and
 * foot lists, grows the feet into the target and draws the surfaces over them. DrawOccluderMask
 * draws casters into any target through a mapping it is given, and BuildSpriteLayers writes each
 * sprite's sorting layer and order into a grid texture when some filter needs them. Render
 * functions read the static lists s_Drawn, s_SurfaceDraws and s_FootDraws when the graph executes,
 * not when the pass is recorded.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.U2D;

namespace WelraRel.LightsStudio {
    internal sealed partial class StudioTracePass {
        /// <summary>
        /// Binds the solids texture and screen size as globals, then records one pass that clears
        /// that texture and draws into it: first each recorded occluder that does not stand up,
        /// then every unlit renderer and graphic with a positive amount.
        /// </summary>
        void DrawSolids(RenderGraph graph, int screenWidth, int screenHeight) {
            var target = m_State.SolidsFor(screenWidth, screenHeight);
            // The texture is bound globally here rather than declared as a pass input, so later
            // shaders sample it by this id.
            Shader.SetGlobalTexture(StudioIds.Solids, target);
            Shader.SetGlobalVector(StudioIds.ScreenSize, new Vector4(screenWidth, screenHeight, 0, 0));

            using (var builder = graph.AddRasterRenderPass<MaskData>(
                       "Studio Solids", out MaskData data, Sampler("Studio Solids"))) {
                data.material = m_Material;
                data.worldToClip = m_WorldToClip;
                data.toView = m_ToView;
                data.projection = m_Projection;
                builder.SetRenderAttachment(graph.ImportTexture(target), 0, AccessFlags.Write);
                // Keeps the pass even though no later pass declares a read of the target.
                builder.AllowPassCulling(false);
                // Needed because the render function sets view-projection matrices and global
                // vectors.
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((MaskData d, RasterGraphContext context) => {
                    // Clears colour only; depth is left as it is.
                    context.cmd.ClearRenderTarget(false, true, Color.clear);
                    context.cmd.SetViewProjectionMatrices(d.toView, d.projection);
                    for (int i = 0; i < s_DrawnCount; i++) {
                        ref DrawnOccluder drawn = ref s_Drawn[i];
                        // Occluders without a box are always drawn; boxed ones are dropped only
                        // when the box cannot reach the screen.
                        if (drawn.boxed && !OnScreen(drawn.box, d.worldToClip)) {
                            continue;
                        }
                        // Standing occluders are left out here; GatherSurfaceDraws gives them
                        // surface and foot draws instead.
                        if (drawn.occluder.StandsUp) {
                            continue;
                        }
                        // Packs light depth in x, rank in y and alpha cutoff in z for the solids
                        // pass.
                        context.cmd.SetGlobalVector(
                            StudioIds.Occluder,
                            new Vector4(drawn.occluder.lightDepth, drawn.rank,
                                        drawn.occluder.alphaCutoff, 0));
                        Draw(context.cmd, drawn.target, drawn.shape, drawn.at, d.material, StudioIds.PassSolids);
                    }
                    var unlits = StudioRegistry.Unlits;
                    for (int i = 0; i < unlits.Count; i++) {
                        var unlit = unlits[i];
                        // An amount of zero or below draws nothing, so the whole unlit entry is
                        // skipped.
                        if (unlit.amount <= 0) {
                            continue;
                        }
                        var targets = unlit.Targets;
                        for (int k = 0; k < targets.Length; k++) {
                            Renderer renderer = targets[k];
                            // Only enabled renderers on objects active in the hierarchy are drawn.
                            if (renderer != null && renderer.enabled
                                   && renderer.gameObject.activeInHierarchy) {
                                // x is the unlit amount and y is 1 when this target is text, else
                                // 0.
                                context.cmd.SetGlobalVector(
                                    StudioIds.Occluder,
                                    new Vector4(unlit.amount, unlit.TargetIsText[k] ? 1 : 0, 0, 0));
                                context.cmd.DrawRenderer(renderer, MaterialFor(renderer, d.material),
                                                         0, StudioIds.PassUnlit);
                            }
                        }
                        for (int k = 0; k < unlit.Graphics.Length; k++) {
                            var graphic = unlit.Graphics[k];
                            // A graphic whose shape cannot be produced is skipped.
                            if (!unlit.Shape(k, out Mesh mesh, out Texture texture, out bool text)) {
                                continue;
                            }
                            // The amount is scaled by the graphic's colour alpha, so an amount of
                            // 0.8 with alpha 0.5 gives 0.4.
                            context.cmd.SetGlobalVector(
                                StudioIds.Occluder,
                                new Vector4(unlit.amount * graphic.color.a, text ? 1 : 0, 0, 0));
                            // Drawn through a cached copy holding the graphic's texture, in mesh
                            // mode, so the plain mode is set on it.
                            context.cmd.DrawMesh(mesh, graphic.transform.localToWorldMatrix,
                                                 Textured(texture, d.material, mesh: true), 0, StudioIds.PassUnlit);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// True only when there is a registered surface or s_Standing is positive, the Materials
        /// global is below 0.5, and the surface format can be rendered to.
        /// </summary>
        bool SurfacesOn {
            get {
                return (StudioRegistry.Surfaces.Count > 0 || s_Standing > 0)
                    && Shader.GetGlobalFloat(StudioIds.Materials) < 0.5f
                    && SurfaceBufferWorks;
            }
        }

        static void GatherSurfaceDraws() {
            s_SurfaceDraws.Clear();
            s_FootDraws.Clear();

            // Ignores a null mesh; the box is the mesh bounds carried into world space by the draw
            // matrix, for screen culling.
            void AddFoot(Mesh mesh, Matrix4x4 at, float line) {
                if (mesh == null) {
                    return;
                }
                s_FootDraws.Add(new SurfaceDraw {
                    mesh = mesh, at = at, box = Moved(mesh.bounds, at),
                    kind = 3, line = line,
                });
            }

            var surfaces = StudioRegistry.Surfaces;
            for (int i = 0; i < surfaces.Count; i++) {
                var surface = surfaces[i];
                AddSurfaceDraw(surface.Target, surface.KindValue, surface.Line);
            }

            var occluders = StudioRegistry.Occluders;
            for (int i = 0; i < occluders.Count; i++) {
                var occluder = occluders[i];
                Renderer renderer = occluder.Target;
                // Skips a missing renderer, an occluder that already has a surface, or one that is
                // disabled or inactive.
                if (renderer == null || occluder.HasSurface || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy) {
                    continue;
                }
                bool cutout = occluder.StandsUp;
                AddSurfaceDraw(renderer,
                    cutout ? 1f + occluder.TopRise / 64f : 4f,
                    cutout ? occluder.FootLine : 0);
                if (!cutout) {
                    continue;
                }
                // Either call sets at, so the foot is drawn at the matrix of whichever shape is in
                // use.
                var shape = occluder.ShapeInUse == StudioOccluderShape.Profile
                    ? occluder.ProfileMeshes(out Matrix4x4 at, out _,
                                             out _, out _, out _)
                    : occluder.Shape(out at);
                AddFoot(shape, at, occluder.FootLine);
            }

            // Only the surface draws are sorted; foot draws keep registry order.
            s_SurfaceDraws.Sort(s_BySorting);
        }

        static bool SurfaceBufferWorks {
            get {
                // The format query runs once and its answer is kept in the nullable field for
                // every later call.
                return s_SurfaceBufferWorks
                    ?? (s_SurfaceBufferWorks =
                        SystemInfo.IsFormatSupported(
                            UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32_SFloat,
                            UnityEngine.Experimental.Rendering.GraphicsFormatUsage.Render)).Value;
            }
        }

        void BindSurfaces(int screenWidth, int screenHeight) {
            bool on = SurfacesOn;
            Shader.SetGlobalFloat(StudioIds.SurfacesOn, on ? 1f : 0f);
            // Bound every frame, off too, so a stale buffer never stays behind.
            Shader.SetGlobalTexture(StudioIds.Surfaces,
                on ? m_State.SurfacesFor(screenWidth, screenHeight) : Texture2D.blackTexture);
        }

        /// <summary>
        /// Binding comes first so the surfaces global is valid even when the method returns early.
        /// </summary>
        void DrawSurfaces(RenderGraph graph, int screenWidth, int screenHeight) {
            BindSurfaces(screenWidth, screenHeight);
            if (!SurfacesOn) {
                return;
            }

            GatherSurfaceDraws();
            var target = graph.ImportTexture(m_State.SurfacesFor(screenWidth, screenHeight));

            // A standing caster's top hangs over its feet, so the feet are drawn first
            // into their own target and grown into the surfaces by a number of pixels scaled to
            // the grid texel on screen, kept between 3 and 8.
            bool raised = s_FootDraws.Count > 0;
            if (raised) {
                // The feet get their own cleared two-channel float target, the same format
                // SurfaceBufferWorks checks.
                var feet = Create(graph, screenWidth, screenHeight,
                                   UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32_SFloat,
                                   "_LightsStudioSurfaceFeet", clear: true);
                using (var builder = graph.AddRasterRenderPass<MaskData>(
                           "Studio Surface Feet", out MaskData data, Sampler("Studio Surface Feet"))) {
                    data.material = m_Material;
                    data.toView = m_ToView;
                    data.projection = m_Projection;
                    data.worldToClip = m_WorldToClip;
                    builder.SetRenderAttachment(feet, 0, AccessFlags.Write);
                    builder.AllowPassCulling(false);
                    builder.AllowGlobalStateModification(true);
                    builder.SetRenderFunc((MaskData d, RasterGraphContext context) => {
                        context.cmd.SetViewProjectionMatrices(d.toView, d.projection);
                        foreach (var draw in s_FootDraws) {
                            // Feet are culled by the box AddFoot worked out for them.
                            if (!OnScreen(draw.box, d.worldToClip)) {
                                continue;
                            }
                            context.cmd.SetGlobalVector(
                                StudioIds.Occluder, new Vector4(draw.kind, draw.line, 0, 0));
                            context.cmd.DrawMesh(draw.mesh, draw.at, Plain(d.material),
                                                 0, StudioIds.PassSurface);
                        }
                    });
                }

                // World units per screen pixel vertically: an orthographic size of 5 gives m11 =
                // 0.2, so at 1000 pixels high this is 2 / 200 = 0.01.
                float pixelWorld = 2 / (Mathf.Abs(m_Projection.m11) * screenHeight);
                // With a grid texel of 0.05 and 0.01 per pixel this is 5 pixels; a texel of 0.2
                // gives 20, held to 8; the 1e-6 floor keeps the divisor above zero.
                float grow = Mathf.Clamp(Mathf.Ceil(
                    Mathf.Max(3, m_State.Grid.Texel / Mathf.Max(pixelWorld, 1e-6f))), 1, 8);

                // Writes the grown feet straight into the surfaces target, before the surface pass
                // draws over them.
                Blit(graph, "Studio Surface Grow", StudioIds.PassSurfaceGrow, target,
                     new Textures().With(StudioIds.SurfaceFeet, feet),
                     new Params().With(StudioIds.SurfaceGrow, grow));
            }

            using (var builder = graph.AddRasterRenderPass<MaskData>(
                       "Studio Surfaces", out MaskData data, Sampler("Studio Surfaces"))) {
                data.material = m_Material;
                data.toView = m_ToView;
                data.projection = m_Projection;
                data.worldToClip = m_WorldToClip;
                // The texel field carries a flag here: 1 when feet were grown into the target.
                data.texel = raised ? 1 : 0;
                builder.SetRenderAttachment(target, 0, AccessFlags.Write);
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((MaskData d, RasterGraphContext context) => {
                    // The grown feet are already in the target, so it is only cleared
                    // when there are none.
                    if (d.texel < 0.5f) {
                        context.cmd.ClearRenderTarget(false, true, Color.clear);
                    }
                    context.cmd.SetViewProjectionMatrices(d.toView, d.projection);
                    // Draws run in the order set by s_BySorting, so later entries draw over
                    // earlier ones.
                    foreach (var draw in s_SurfaceDraws) {
                        if (!OnScreen(draw.box, d.worldToClip)) {
                            continue;
                        }
                        context.cmd.SetGlobalVector(
                            StudioIds.Occluder, new Vector4(draw.kind, draw.line, 0, 0));
                        context.cmd.DrawRenderer(draw.renderer,
                                                 MaterialFor(draw.renderer, d.material),
                                                 0, StudioIds.PassSurface);
                    }
                });
            }
        }

        /// <summary>
        /// A renderer wins when there is one; otherwise the mesh is drawn at the matrix with the
        /// profile or plain copy; with neither, nothing is drawn.
        /// </summary>
        static void Draw(RasterCommandBuffer cmd, Renderer renderer, Mesh shape,
                         Matrix4x4 at, Material material, int pass, bool profile = false) {
            if (renderer != null) {
                cmd.DrawRenderer(renderer, MaterialFor(renderer, material), 0, pass);
            } else if (shape != null) {
                cmd.DrawMesh(shape, at, profile ? Profile(material) : Plain(material), 0, pass);
            }
        }

        /// <summary>
        /// Made once from the first material passed and reused afterwards whatever material later
        /// calls pass; it holds a white texture and plain mode 2.
        /// </summary>
        static Material Profile(Material material) {
            if (s_Profile == null) {
                s_Profile = new Material(material) { hideFlags = HideFlags.HideAndDontSave };
                s_Profile.SetTexture(StudioIds.MainTex, Texture2D.whiteTexture);
                s_Profile.SetFloat(StudioIds.Plain, 2);
            }
            return s_Profile;
        }

        /// <summary>
        /// Same as Profile but in plain mode 1.
        /// </summary>
        static Material Plain(Material material) {
            if (s_Plain == null) {
                s_Plain = new Material(material) { hideFlags = HideFlags.HideAndDontSave };
                s_Plain.SetTexture(StudioIds.MainTex, Texture2D.whiteTexture);
                s_Plain.SetFloat(StudioIds.Plain, 1);
            }
            return s_Plain;
        }

        /// <summary>
        /// Sprite and tilemap renderers supply their own sprite texture, so the shared material is
        /// used as it is.
        /// </summary>
        static Material MaterialFor(Renderer renderer, Material material) {
            if (renderer is SpriteRenderer || renderer is UnityEngine.Tilemaps.TilemapRenderer) {
                return material;
            }
            // Other renderers are drawn through a copy holding their own texture,
            // so their alpha still shapes them.
            Material source = renderer.sharedMaterial;
            // BaseMap is preferred over MainTex; with no material or neither property the white
            // texture is used.
            Texture texture = source == null ? null
                : source.HasProperty(StudioIds.BaseMap) ? source.GetTexture(StudioIds.BaseMap)
                : source.HasProperty(StudioIds.MainTex) ? source.GetTexture(StudioIds.MainTex)
                : null;
            return Textured(texture != null ? texture : Texture2D.whiteTexture, material,
                            mesh: renderer is MeshRenderer || renderer is SkinnedMeshRenderer);
        }

        /// <summary>A material only holds one main texture: a draw needing another is made
        /// through a cached copy of the shared one holding it.</summary>
        internal static Material Textured(Texture texture, Material material, bool mesh = false) {
            // Marks the texture as used so the next sweep keeps its copy.
            s_Used.Add(texture);
            // Mesh copies differ from the others by their plain mode, so each kind has its own
            // cache.
            var copies = mesh ? s_TexturedMesh : s_Textured;

            // A cached copy that has since been destroyed compares equal to null and is rebuilt.
            // The key is the texture alone, so the first material passed for a texture decides the
            // copy.
            if (!copies.TryGetValue(texture, out Material copy) || copy == null) {
                copy = new Material(material) { hideFlags = HideFlags.HideAndDontSave };
                copy.SetTexture(StudioIds.MainTex, texture);
                if (mesh) {
                    // A mesh is drawn in the plain mode.
                    copy.SetFloat(StudioIds.Plain, 1f);
                }
                copies[texture] = copy;
            }
            return copy;
        }

        /// <summary>
        /// Counts calls and only sweeps every SweepEvery calls unless now is set; copies whose
        /// texture was not used since the last sweep are destroyed, then the usage set starts over.
        /// </summary>
        internal static void SweepTextured(bool now = false) {
            if (!now && ++s_SinceSweep < SweepEvery) {
                return;
            }
            s_SinceSweep = 0;
            Sweep(s_Textured);
            Sweep(s_TexturedMesh);
            s_Used.Clear();
        }

        /// <summary>
        /// Keys are gathered first and removed afterwards because changing a Dictionary while
        /// enumerating it throws.
        /// </summary>
        static void Sweep(System.Collections.Generic.Dictionary<Texture, Material> copies) {
            foreach (var pair in copies) {
                if (!s_Used.Contains(pair.Key)) {
                    s_Unused.Add(pair.Key);
                }
            }
            foreach (var gone in s_Unused) {
                CoreUtils.Destroy(copies[gone]);
                copies.Remove(gone);
            }
            s_Unused.Clear();
        }

        /// <summary>
        /// Destroys every cached copy and both shared copies, and empties the caches.
        /// </summary>
        static void ReleaseTextured() {
            foreach (var copy in s_Textured.Values) {
                CoreUtils.Destroy(copy);
            }
            foreach (var copy in s_TexturedMesh.Values) {
                CoreUtils.Destroy(copy);
            }
            s_Textured.Clear();
            s_TexturedMesh.Clear();
            s_Used.Clear();
            CoreUtils.Destroy(s_Plain);
            CoreUtils.Destroy(s_Profile);
        }

        /// <summary>
        /// Draws each recorded occluder that lies on the area, matches the caster filter and is not
        /// ignored, with alpha cutoff in z and a height from HeightOf in w, then restores the
        /// light's map mapping.
        /// </summary>
        void DrawOccluderMask(RenderGraph graph, TextureHandle target, Vector4 worldToTarget,
                              Rect area, in StudioSpriteFilter casters,
                              StudioOccluder[] ignored = null) {
            // Casters are drawn through the target's own mapping.
            using (var builder = graph.AddRasterRenderPass<MaskData>(
                       "Studio Occluder Mask", out MaskData data, Sampler("Studio Occluder Mask"))) {
                data.material = m_Material;
                data.worldToTarget = worldToTarget;
                data.area = area;
                data.worldToMap = m_State.Grid.WorldToMap;
                data.texel = m_State.Grid.Texel;
                data.casters = casters;
                data.ignored = ignored;
                builder.SetRenderAttachment(target, 0, AccessFlags.Write);
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((MaskData d, RasterGraphContext context) => {
                    context.cmd.SetGlobalVector(StudioIds.WorldToMap, d.worldToTarget);
                    for (int i = 0; i < s_DrawnCount; i++) {
                        ref DrawnOccluder drawn = ref s_Drawn[i];
                        StudioOccluder occluder = drawn.occluder;
                        // && binds tighter than ||, so the area test applies only to boxed
                        // occluders.
                        if (drawn.boxed && !OnMap(drawn.box, d.area)
                            || !d.casters.Matches(occluder.SortingLayer, occluder.SortingOrder)
                            || d.ignored != null && Array.IndexOf(d.ignored, occluder) >= 0) {
                            continue;
                        }
                        context.cmd.SetGlobalVector(
                            StudioIds.Occluder,
                            new Vector4(0, 0, occluder.alphaCutoff,
                                        HeightOf(drawn, d.texel)));
                        Draw(context.cmd, drawn.target, drawn.shape, drawn.at, d.material,
                             StudioIds.PassOccluderMask, drawn.profile);
                    }
                    // Back to the light's own map once the sweep is over.
                    context.cmd.SetGlobalVector(StudioIds.WorldToMap, d.worldToMap);
                });
            }
        }

        /// <summary>
        /// Returns the null handle unless some light has a receiver filter or some solve has an
        /// active light filter; otherwise draws every visible sprite into a grid-sized,
        /// point-filtered texture cleared to s_NoSprite.
        /// </summary>
        TextureHandle BuildSpriteLayers(RenderGraph graph, in StudioGrid grid) {
            bool needed = false;
            var lights = StudioRegistry.Lights;
            for (int i = 0; i < lights.Count; i++) {
                needed |= lights[i].HasReceiverFilter;
            }
            foreach (var solve in s_Solves) {
                needed |= solve.lightFilter.Active;
            }
            if (!needed) {
                return TextureHandle.nullHandle;
            }

            var desc = new TextureDesc(grid.Width, grid.Height, false, false) {
                colorFormat = StudioFormats.PairExact,
                name = "_LightsStudioSpriteLayers",
                clearBuffer = true,
                clearColor = s_NoSprite,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            var handle = graph.CreateTexture(desc);

            using (var builder = graph.AddRasterRenderPass<LayerIdData>(
                       "Studio Sprite Layers", out LayerIdData data,
                       Sampler("Studio Sprite Layers"))) {
                data.material = m_Material;
                data.sprites = StudioRegistry.SpritesThisFrame();
                // The area covers the grid's world rectangle from its origin.
                data.area = new Rect(grid.Origin, grid.WorldSize);
                builder.SetRenderAttachment(handle, 0, AccessFlags.Write);
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((LayerIdData d, RasterGraphContext context) => {
                    // Sprites are cut out at an alpha of 0.5.
                    context.cmd.SetGlobalVector(StudioIds.Occluder, new Vector4(0, 0, 0.5f, 0));
                    // Each texel holds the sorting layer value and order of the sprite
                    // drawn there.
                    foreach (var renderer in d.sprites) {
                        // Null, disabled and off-grid sprites are skipped.
                        if (renderer == null || !renderer.enabled
                            || !OnMap(renderer.bounds, d.area)) {
                            continue;
                        }
                        // Stores the layer's ordering value, not its ID, so texels compare in
                        // sorting order.
                        context.cmd.SetGlobalVector(
                            StudioIds.LayerId,
                            new Vector4(SortingLayer.GetLayerValueFromID(renderer.sortingLayerID),
                                        renderer.sortingOrder, 0, 0));
                        context.cmd.DrawRenderer(renderer, d.material, 0, StudioIds.PassLayerId);
                    }
                });
            }
            return handle;
        }

        /// <summary>Whether the bounds overlap the area in x and y, edges included.</summary>
        internal static bool OnMap(Bounds bounds, Rect area) {
            Vector3 min = bounds.min, max = bounds.max;
            // Touching counts as overlap: a box whose max.x equals area.xMin passes.
            return max.x >= area.xMin && min.x <= area.xMax
                && max.y >= area.yMin && min.y <= area.yMax;
        }

        /// <summary>Whether the box can put a fragment on screen at all.</summary>
        internal static bool OnScreen(Bounds box, in Matrix4x4 worldToClip) {
            // Maps the box centre to clip x and y without dividing by w, so comparing with 1
            // matches screen edges only when w is 1, as with an orthographic projection.
            Vector3 c = box.center, e = box.extents;
            float x = worldToClip.m00 * c.x + worldToClip.m01 * c.y + worldToClip.m02 * c.z + worldToClip.m03;
            float y = worldToClip.m10 * c.x + worldToClip.m11 * c.y + worldToClip.m12 * c.z + worldToClip.m13;
            // Each extent is the sum of absolute matrix entries times the half-sizes, the farthest
            // the box reaches along that clip axis.
            float extentX = Mathf.Abs(worldToClip.m00) * e.x + Mathf.Abs(worldToClip.m01) * e.y
                          + Mathf.Abs(worldToClip.m02) * e.z;
            float extentY = Mathf.Abs(worldToClip.m10) * e.x + Mathf.Abs(worldToClip.m11) * e.y
                          + Mathf.Abs(worldToClip.m12) * e.z;
            // A hair of slack, so a box against the edge is never clipped on maybe.
            return Mathf.Abs(x) <= 1.01f + extentX && Mathf.Abs(y) <= 1.01f + extentY;
        }

        /// <summary>
        /// Moves the centre by the full matrix and bounds the turned box with absolute matrix
        /// entries times the half-sizes, doubled back to a full size; under rotation the result is
        /// larger than the tight box.
        /// </summary>
        internal static Bounds Moved(Bounds box, in Matrix4x4 matrix) {
            Vector3 e = box.extents;
            return new Bounds(matrix.MultiplyPoint3x4(box.center),
                2 * new Vector3(
                    Mathf.Abs(matrix.m00) * e.x + Mathf.Abs(matrix.m01) * e.y + Mathf.Abs(matrix.m02) * e.z,
                    Mathf.Abs(matrix.m10) * e.x + Mathf.Abs(matrix.m11) * e.y + Mathf.Abs(matrix.m12) * e.z,
                    Mathf.Abs(matrix.m20) * e.x + Mathf.Abs(matrix.m21) * e.y + Mathf.Abs(matrix.m22) * e.z));
        }
    }
}
