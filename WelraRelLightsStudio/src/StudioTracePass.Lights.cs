/*
 * Does the per-light work of the trace pass. It decides whether and how strongly each light is
 * drawn, fills the shared property block s_Block with one light's values, plans and draws cached
 * shadow images, and builds jump-flood fields. GatherNear, SourceRoom, ClearOfSolids,
 * TallestOccluder and NoteChanges all read the static drawn-occluder list s_Drawn up to
 * s_DrawnCount, so that list must be filled before any of them run. SetLight clears s_Block before
 * refilling it, so a light's draw has to follow its own SetLight call. PlanShadows drives the
 * shadow cache in a fixed order: Begin, NoteChanges, one For per light, then Forget.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;

namespace WelraRel.LightsStudio
{
    internal sealed partial class StudioTracePass : ScriptableRenderPass
    {
        /// <summary>Keeps the four nearest solid occluders within <see cref="NearReach"/> of the
        /// target, with their quads written out in map texels.</summary>
        private static int GatherNear(StudioLight light, Vector2 target, Vector4 worldToMap, in StudioGrid grid, float texel)
        {
            // found counts the filled slots of s_Near. Only the first found entries are turned
            // into quads below, so entries left from earlier calls are never read back here.
            var found = 0;
            for (var i = 0; i < s_DrawnCount; i++)
            {
                ref readonly DrawnOccluder drawn = ref s_Drawn[i];
                // A first test on the drawn entry, made before the per-occluder filters and the
                // exact signed distance.
                if (!drawn.solid || !Near(drawn, target, NearReach))
                {
                    continue;
                }

                var occluder = drawn.occluder;
                // Skips occluders the shadow filter rejects by sorting layer or order, occluders
                // the light ignores, and occluders without a quad. The fourth corner is thrown
                // away here and fetched again in the second loop.
                if (!light.shadowFilter.Matches(occluder.SortingLayer, occluder.SortingOrder)
                    || light.Ignores(occluder)
                    || !occluder.TryGetQuad(out var a, out var b, out var c, out var _))
                {
                    continue;
                }

                var distance = occluder.SignedDistance(target);
                if (distance > NearReach)
                {
                    continue;
                }

                // Until MaxNear slots are filled, each candidate takes the next free slot. After
                // that it may only replace the kept occluder that is farthest away.
                var slot = found;
                if (found < MaxNear)
                {
                    found += 1;
                }
                else
                {
                    // Linear search for the slot with the largest stored distance, where ties keep
                    // the lower index. For example, distances [0.1, 0.3, 0.2, 0.3] pick slot 1.
                    slot = 0;
                    for (var j = 1; j < MaxNear; j++)
                    {
                        slot = s_NearDistance[j] > s_NearDistance[slot] ? j : slot;
                    }

                    // An equal distance is also rejected, so among ties the occluder found first
                    // stays.
                    if (s_NearDistance[slot] <= distance)
                    {
                        continue; // no closer than any kept
                    }
                }

                s_Near[slot] = occluder;
                s_NearDistance[slot] = distance;
            }

            // Converts each kept quad from world units to map texels as (x * worldToMap.x +
            // worldToMap.z) * Width. For example, with worldToMap (0.1, 0.1, 0.5, 0.5) and Width
            // 256, x = 1 maps to 153.6. Each occluder fills two vectors: corners a and b, then c
            // and d.
            for (var i = 0; i < found; i++)
            {
                s_Near[i].TryGetQuad(out var a, out var b, out var c, out var d);
                s_NearQuads[2 * i] = new Vector4((a.x * worldToMap.x + worldToMap.z) * grid.Width, (a.y * worldToMap.y + worldToMap.w) * grid.Height,
                    (b.x * worldToMap.x + worldToMap.z) * grid.Width, (b.y * worldToMap.y + worldToMap.w) * grid.Height);
                s_NearQuads[2 * i + 1] = new Vector4((c.x * worldToMap.x + worldToMap.z) * grid.Width, (c.y * worldToMap.y + worldToMap.w) * grid.Height,
                    (d.x * worldToMap.x + worldToMap.z) * grid.Width, (d.y * worldToMap.y + worldToMap.w) * grid.Height);
                // Height is divided by the texel size so it is in the same units as the quads.
                s_NearHeights[i] = s_Near[i].height / texel; // candidates only contain solid occluders
            }

            return found;
        }

        /// <summary>How much room the light's target has: the wanted room, shrunk by every
        /// solid occluder near the target.</summary>
        private static float SourceRoom(StudioLight light, Vector2 target, float wanted, float bulb)
        {
            // The light's height, used only to compare against occluder heights.
            var height = light.height;
            // room starts at the wanted value and only shrinks. The loop stops as soon as room is
            // no longer positive.
            var room = wanted;
            for (var i = 0; i < s_DrawnCount && room > 0f; i++)
            {
                ref readonly DrawnOccluder drawn = ref s_Drawn[i];
                // The search radius gets the same 0.02 margin that is later subtracted from each
                // gap.
                if (!drawn.solid || !Near(drawn, target, wanted + 0.02f) || light.Ignores(drawn.occluder))
                {
                    continue;
                }

                var gap = drawn.occluder.SignedDistance(target);
                // A light taller than the occluder may sit inside it, by at most the bulb, half
                // the height difference, or the depth minus 0.02, whichever is least. Example:
                // heights 2 and 1, bulb 0.4, gap -0.3 give min(0.4, 0.5, 0.28) = 0.28, so room
                // becomes at most max(-0.32, 0.28) = 0.28. When the light is not taller, inside is
                // 0 and a target within 0.02 of the occluder leaves no room.
                var inside = height > drawn.height ? Mathf.Min(Mathf.Min(bulb, 0.5f * (height - drawn.height)), -gap - 0.02f) : 0f;
                room = Mathf.Min(room, Mathf.Max(gap - 0.02f, inside));
            }

            // Room that went negative is reported as zero.
            return Mathf.Max(room, 0f);
        }

        /// <summary>The height of the tallest drawn occluder or light-blocking emitter.</summary>
        private static float TallestOccluder()
        {
            // Starts from the height of the drawn occluder found at the last index of s_Order,
            // floored at zero. It is zero when nothing is drawn. Emitters count only when they
            // block light and are drawn.
            var tallest = s_DrawnCount > 0 ? Mathf.Max(0f, s_Drawn[s_Order[s_DrawnCount - 1]].height) : 0f;
            var emitters = StudioRegistry.Emitters;
            for (var i = 0; i < emitters.Count; i++)
            {
                if (emitters[i].blocksLight && emitters[i].IsDrawn)
                {
                    tallest = Mathf.Max(tallest, emitters[i].height);
                }
            }

            return tallest;
        }

        /// <summary>Signed distance to the nearest light-blocking emitter taller than the
        /// light, counting only those within the reach.</summary>
        private static float ClearOfGlows(StudioLight light, Vector2 position, float reach)
        {
            // float.MaxValue comes back when no qualifying emitter lies within reach, which leaves
            // a caller's Mathf.Min unchanged.
            var nearest = float.MaxValue;
            var emitters = StudioRegistry.Emitters;
            for (var i = 0; i < emitters.Count; i++)
            {
                var emitter = emitters[i];
                if (!emitter.blocksLight || emitter.height <= light.height || !emitter.IsDrawn)
                {
                    continue;
                }

                var bounds = emitter.Bounds;
                // Box signed distance. Per axis, the offset is the distance past the box edge; the
                // outside part is the length of the positive components and the inside part is the
                // largest negative component. With centre (0,0) and extents (1,1), point (3,0)
                // gives 2 and point (0.5,0) gives -0.5.
                var offset = new Vector2(Mathf.Abs(position.x - bounds.center.x) - bounds.extents.x, Mathf.Abs(position.y - bounds.center.y) - bounds.extents.y);
                var distance = Vector2.Max(offset, Vector2.zero).magnitude + Mathf.Min(Mathf.Max(offset.x, offset.y), 0f);
                if (distance < reach)
                {
                    nearest = Mathf.Min(nearest, distance);
                }
            }

            return nearest;
        }

        /// <summary>How much of the light survives at its ground point, fading out as the
        /// point sinks into an occluder at least as tall as the light.</summary>
        private static float ClearOfSolids(StudioLight light, Vector2 position)
        {
            // Width of the fade band: InsideFade, or for lights that shine inside objects at least
            // half the inner radius.
            var fade = light.shineInsideObjects ? Mathf.Max(light.InnerRadius * 0.5f, InsideFade) : InsideFade;
            var clear = float.MaxValue;
            for (var i = 0; i < s_DrawnCount; i++)
            {
                ref readonly DrawnOccluder drawn = ref s_Drawn[i];
                // Only solid occluders at least as tall as the light can swallow it. Lower ones
                // are ignored.
                if (drawn.solid && !(light.height > drawn.height) && !light.Ignores(drawn.occluder) && Near(drawn, position, fade))
                {
                    clear = Mathf.Min(clear, drawn.occluder.SignedDistance(position));
                }
            }

            // Emitters are searched within the same fade width as occluders.
            clear = Mathf.Min(clear, ClearOfGlows(light, position, fade));
            if (light.shineInsideObjects)
            {
                // A linear fade: 1 anywhere outside, falling to 0 at fade depth inside. Example:
                // clear -0.25 with fade 0.5 gives 0.5.
                return Mathf.Clamp01(1f + Mathf.Min(clear, 0f) / fade);
            }

            // Otherwise a smoothstep over clear / InsideFade: 0 at the edge or inside, 1 from
            // InsideFade outward. Example: t 0.25 gives 0.0625 * 2.5 = 0.15625.
            var t = Mathf.Clamp01(clear / InsideFade);
            return t * t * (3f - 2f * t);
        }

        /// <summary>Binds which sorting layers and orders receive the light.</summary>
        private static void SetReceivers(in StudioSpriteFilter filter, TextureHandle spriteLayers)
        {
            // Number of receiver layers, capped at the array length. An inactive filter sends 0.
            var count = filter.Active ? Fill(s_ReceiverLayers, filter.sortingLayers) : 0;
            // The order range applies only when the filter is active and orderChoice is not its
            // default value.
            var byOrder = filter.Active && filter.orderChoice != default;
            var orders = filter.OrderRange;
            // Packed as (layer count, order flag, order minimum, order maximum), with the range
            // zeroed when unused.
            s_Block.SetVector(StudioIds.ReceiverCount, new Vector4(count, byOrder ? 1f : 0f, byOrder ? orders.x : 0f, byOrder ? orders.y : 0f));
            s_Block.SetFloatArray(StudioIds.ReceiverLayers, s_ReceiverLayers);
            Bind(StudioIds.Layers, spriteLayers);
        }

        private static int Fill(float[] target, int[] list)
        {
            // A null list gives 0, and longer lists are cut to the target length. IDs are turned
            // into layer values with SortingLayer.GetLayerValueFromID.
            var count = list == null ? 0 : Mathf.Min(list.Length, target.Length);
            for (var i = 0; i < count; i++)
            {
                target[i] = SortingLayer.GetLayerValueFromID(list[i]);
            }

            return count;
        }

        /// <summary>Whether a light is traced here: always when it asks to be, otherwise when
        /// its extent reaches past the edge of the map.</summary>
        private static bool NeedsTrace(StudioLight light, in StudioGrid grid)
        {
            if (light.IsTraced)
            {
                return true;
            }

            // The map's world rectangle is shrunk by the light's extent on every side. If the
            // ground point is inside, the whole extent fits in the map. Example: origin (0,0),
            // size (10,10) and extent 2 give (2,2)-(8,8), so ground (1,5) is traced.
            var ground = (Vector2)light.Ground;
            var margin = Vector2.one * light.Extent;
            return !new Rect(grid.Origin + margin, grid.WorldSize - 2f * margin).Contains(ground);
        }

        private static Vector4 PhaseOf(StudioLight light, DirectData data)
        {
            // With fewer than 8 shadow rays a fixed phase (0,1,0,0) is used instead of the frame's
            // ray phase.
            if (light.ShadowRays(data.shadowRays) < 8)
            {
                return new Vector4(0f, 1f, 0f, 0f);
            }

            return data.rayPhase;
        }

        /// <summary>The light's zone rectangle, in map texels.</summary>
        private static Vector4 Clip(StudioLight light, in StudioGrid grid)
        {
            // StudioZone.Counts writes the zone rectangle through its out parameter. Its corners
            // are converted to texels the same way as the near quads, giving (xMin, yMin, xMax,
            // yMax).
            StudioZone.Counts(light, StudioRegistry.Zones, out var zone);
            var worldToMap = grid.WorldToMap;
            return new Vector4((zone.xMin * worldToMap.x + worldToMap.z) * grid.Width, (zone.yMin * worldToMap.y + worldToMap.w) * grid.Height,
                (zone.xMax * worldToMap.x + worldToMap.z) * grid.Width, (zone.yMax * worldToMap.y + worldToMap.w) * grid.Height);
        }

        /// <summary>Fades a light out as its edge moves away from the view.</summary>
        private static float OutsideFade(Vector2 position, float radius, Rect view, float reach)
        {
            // dx and dy are the ground point's distance outside the view rectangle, zero inside
            // it. Subtracting the radius measures from the light's edge instead.
            var dx = Mathf.Max(Mathf.Max(view.xMin - position.x, position.x - view.xMax), 0f);
            var dy = Mathf.Max(Mathf.Max(view.yMin - position.y, position.y - view.yMax), 0f);
            var distance = Mathf.Sqrt(dx * dx + dy * dy) - radius;
            // Full strength until the edge is NearReach * reach away, zero from (NearReach + 0.25)
            // * reach. Mathf.SmoothStep clamps its input, so values outside that band stay at 1 or
            // 0.
            return Mathf.SmoothStep(1f, 0f, (distance - NearReach * reach) / (0.25f * reach));
        }

        /// <summary>How strongly a light is drawn this frame; zero for one that is skipped.</summary>
        private static float Lit(StudioLight light, Rect view, float reach, in StudioGrid grid)
        {
            var ground = light.Ground;
            var fade = OutsideFade(ground, light.Extent, view, reach);
            // The view fade is tested first. Outside baked mode, a light whose extent stays inside
            // the map is not drawn here, and neither is a light that does not shine.
            if (fade <= 0f || (!s_BakedMode && !NeedsTrace(light, grid)) || !light.Shines)
            {
                return 0f;
            }

            // Strength is the view fade times how clear the ground point is of tall solids.
            return fade * ClearOfSolids(light, ground);
        }

        private static Matrix4x4 QuadOf(StudioLight light)
        {
            // PlanShadows turns this same quad into the light's texel footprint through TexelsOf.
            // Its span matches the one SetLight passes to SetCookie.
            return LitQuad(light.Ground, light.transform.up, light.spotAngle, light.range + light.Extent - light.InnerRadius, light.Extent);
        }

        /// <summary>Fills the property block for drawing one light and returns the quad it
        /// covers.</summary>
        private static Matrix4x4 SetLight(DirectData data, StudioLight light, float tallest, float fade)
        {
            var worldToMap = data.grid.WorldToMap;
            var texel = data.grid.Texel;
            var ground = light.Ground;
            var color = light.Emitted * fade;
            var soft = light.mode == StudioLightMode.Soft;
            var softened = soft || light.shadowSoftness > 0f;
            // When caster data exists for this light, its field, far, height and tall textures
            // replace the shared ones for caster lookups. Receiver field and heights stay shared.
            var casters = FindCasters(data.casters, light);
            // s_Block is shared by every light, so it is cleared before anything is set for this
            // one.
            s_Block.Clear();
            s_Block.SetVector(StudioIds.LightClip, Clip(light, data.grid));
            s_Block.SetVector(StudioIds.RayPhase, PhaseOf(light, data));
            Bind(StudioIds.Field, casters != null ? casters.field : data.field);
            Bind(StudioIds.ReceiverField, data.field);
            Bind(StudioIds.Far, casters != null ? casters.far : data.far);
            Bind(StudioIds.Albedo, data.albedo);
            Bind(StudioIds.Scene, data.scene);
            Bind(StudioIds.Heights, data.heights);
            Bind(StudioIds.CasterHeights, casters != null ? casters.heights : data.heights);
            Bind(StudioIds.Tall, casters != null ? casters.tall : data.tall);
            SetReceivers(light.lightFilter, data.spriteLayers);
            s_Block.SetVector(StudioIds.MapToFar, data.mapToFar);
            s_Block.SetFloat(StudioIds.FarStep, data.farStep);
            // The alpha channel carries the shadow strength rather than a colour value.
            s_Block.SetVector(StudioIds.LightColor, new Vector4(color.r, color.g, color.b, light.shadowStrength));
            s_Block.SetColor(StudioIds.ShadowColor, light.shadowColor.linear);
            s_Block.SetFloat(StudioIds.LightFalloff, light.Falloff);
            // Ground position in map texels, with inner radius and range also in texels.
            s_Block.SetVector(StudioIds.LightPosition, new Vector4((ground.x * worldToMap.x + worldToMap.z) * data.grid.Width, (ground.y * worldToMap.y + worldToMap.w) * data.grid.Height,
                light.InnerRadius / texel, light.range / texel));
            var target = ClearTarget(light, ground);
            var form = Form(light);
            var bulb = soft && form == 0f ? light.radius : 0f;
            // The wanted source room is a quarter of the range scaled by softness, plus the bulb.
            // The bulb is the radius only for soft lights of form 0. Example: softness 0.5 and
            // range 8 with no bulb give 1 world unit.
            var wanted = light.shadowSoftness * light.range * 0.25f + bulb;
            var reach = light.range + light.Extent;
            // Glass boxes are gathered over a square of side 2 * reach centred on the ground, and
            // only when a glass texture is bound.
            var boxes = data.glass.IsValid() ? GlassBoxes(new Rect(ground.x - reach, ground.y - reach, 2f * reach, 2f * reach), data.grid, 1f) : 0;
            var halfSize = light.HalfSize / texel;
            var right = Right(light);
            s_Block.SetVector(StudioIds.LightForm, new Vector4(right.x, right.y, halfSize.x, halfSize.y));
            SetPolygon(light);
            // Target in texels, its room converted to texels, and the glass box count in w.
            s_Block.SetVector(StudioIds.LightTarget, new Vector4((target.x * worldToMap.x + worldToMap.z) * data.grid.Width, (target.y * worldToMap.y + worldToMap.w) * data.grid.Height,
                SourceRoom(light, target, wanted, bulb) / texel, boxes));
            s_Block.SetVectorArray(StudioIds.GlassBoxes, s_GlassBoxes);
            Bind(StudioIds.Glass, data.glass);
            Bind(StudioIds.GlassField, data.glassField);
            Bind(StudioIds.GlassFar, data.glassFar);
            Bind(StudioIds.GlassFarField, data.glassFarField);
            BindLying(data);
            BindOverhead(data.overhead);
            // Lights with a positive shadow length skip the near gather and send a count of 0.
            s_Block.SetFloat(StudioIds.NearCount, light.shadowLength > 0f ? 0 : GatherNear(light, target, worldToMap, data.grid, texel));
            s_Block.SetVectorArray(StudioIds.NearQuads, s_NearQuads);
            s_Block.SetFloatArray(StudioIds.NearHeights, s_NearHeights);
            // x is texel / surfaceReach, with the reach floored at 0.0001 so the division stays
            // finite. w is the ray count only for softened lights, otherwise 1.
            s_Block.SetVector(StudioIds.LightShape, new Vector4(texel / Mathf.Max(0.0001f, light.surfaceReach), light.shadowSoftness, soft ? 1f : 0f,
                softened ? light.ShadowRays(data.shadowRays) : 1));
            var span = light.range + light.Extent - light.InnerRadius;
            s_Block.SetVector(StudioIds.LightSurface, new Vector4(data.surfaceFalloff, light.surfaceStrength, SetCookie(light, span, texel, false), form));
            s_Block.SetVector(StudioIds.LightCone, Cone(light));
            // The core is shown for lights that ask for it and for full-circle lights, those with
            // a spotAngle of 360 or more.
            s_Block.SetFloat(StudioIds.LightCore, light.showSource || light.spotAngle >= 360f ? 1f : 0f);
            s_Block.SetVector(StudioIds.HeightInfo, new Vector4(light.height / texel, tallest / texel, 0.25f, 1f));
            s_Block.SetFloat(StudioIds.ShadowLength, light.shadowLength / texel);
            return QuadOf(light);
        }

        /// <summary>Draws the light being cached into its shadow image, one tile at a time.</summary>
        private static void BuildShadow(DirectData data, RasterCommandBuffer cmd)
        {
            // Directional lights fill the block through SetSun and others through SetLight with
            // fade 1, so the cached image ignores the view fade. Both use the current tallest
            // height.
            var light = data.building;
            if (light.type == StudioLightType.Directional)
            {
                SetSun(data, light, TallestOccluder());
            }
            else
            {
                SetLight(data, light, TallestOccluder(), 1f);
            }

            // 2 marks a tinted build and 1 an untinted one.
            s_Block.SetFloat(StudioIds.ShadowCacheOn, data.buildTinted ? 2f : 1f);
            s_Block.SetVector(StudioIds.ShadowCacheOffset, data.buildOffset);
            s_Block.SetVector(StudioIds.ShadowCacheSize, data.buildSize);

            // When a lifted material exists, it and its shadow-cache pass are used instead of the
            // base ones.
            var material = data.lifted ? data.lifted : data.material;
            var pass = data.lifted ? StudioIds.LiftedPassShadowCache : StudioIds.PassShadowCache;
            // One procedural draw of 6 vertices, two triangles, per tile. Only the tile vector
            // changes between draws on the same block.
            foreach (Vector4 tile in data.tiles)
            {
                s_Block.SetVector(StudioIds.ShadowTile, tile);
                cmd.DrawProcedural(Matrix4x4.identity, material, pass, MeshTopology.Triangles, 6, 1, s_Block);
            }
        }

        /// <summary>Decides which lights' shadow images are kept in the cache this frame.</summary>
        private void PlanShadows(RenderGraph graph, bool lifted)
        {
            // Planned shadows, tiles and the frame counters restart from empty each call.
            s_Planned.Clear();
            s_Tiles.Clear();
            LightsDrawn = LightsKept = 0;
            LightTexels = 0;
            var cache = m_State.Shadows;
            // While baking or when shadows are not kept, the cache is released and nothing is
            // planned.
            if (StudioRegistry.Baking || !KeepShadows)
            {
                cache.Release();
                return;
            }

            var grid = m_State.Grid;
            var texel = grid.Texel;
            cache.Begin(m_State.Frame);
            NoteChanges(cache);
            var tallest = TallestOccluder();
            // The grid origin in whole texels. It places the map's rectangle in the same
            // world-aligned texel space that TexelsOf uses. Example: origin (10.3, -4) with texel
            // 0.5 gives (21, -8).
            var alignment = Vector2Int.RoundToInt(grid.Origin / texel);
            var screen = new RectInt(alignment.x, alignment.y, grid.Width, grid.Height);
            for (var i = 0; i < StudioRegistry.Lights.Count; i++)
            {
                StudioLight light = StudioRegistry.Lights[i];
                var directional = light.type == StudioLightType.Directional;
                if (!Included(light))
                {
                    continue;
                }

                // Directional lights only need to shine. Others must get a positive strength from
                // Lit.
                if (directional ? !light.Shines : Lit(light, m_View, Reach, grid) <= 0)
                {
                    continue;
                }

                RectInt footprint;
                Vector2 target;
                float room;
                bool tinted;
                if (directional)
                {
                    // A sun covers the whole map. Its target lies SunAway beyond the map centre
                    // against the light's up vector, or along world up when that vector is near
                    // zero. Its room is tan(softness * SunSpread) times the map diagonal.
                    footprint = screen;
                    var direction = -(Vector2)light.transform.up;
                    var toward = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector2.up;
                    var span = grid.WorldSize;
                    target = grid.Origin + 0.5f * span + toward * SunAway;
                    room = Mathf.Tan(light.shadowSoftness * SunSpread * Mathf.Deg2Rad) * span.magnitude;
                    tinted = s_UprightPanes.Count > 0;
                }
                else
                {
                    // Room adds the light's extent and the shift from ground to target to the
                    // source room, so the cached area covers wherever the source may sit.
                    footprint = TexelsOf(QuadOf(light), texel);
                    target = ClearTarget(light, light.Ground);
                    var bulb = (light.mode == StudioLightMode.Soft && Form(light) == 0) ? light.radius : 0f;
                    var wanted = light.shadowSoftness * light.range * 0.25f + bulb;
                    room = SourceRoom(light, target, wanted, bulb) + light.Extent + Vector2.Distance(target, light.Ground);
                    var reach = light.range + light.Extent;
                    tinted = AnyPaneIn(new Rect(light.Ground.x - reach, light.Ground.y - reach, 2 * reach, 2 * reach));
                }

                // The overlap of footprint and map is widened to long so the running texel total
                // does not overflow int. Example: footprint x 0..100 against map x 50..300 adds a
                // width of 50.
                LightsDrawn += 1;
                LightTexels += Mathf.Max(0, Mathf.Min(footprint.xMax, screen.xMax) - Mathf.Max(footprint.xMin, screen.xMin))
                             * (long)Mathf.Max(0, Mathf.Min(footprint.yMax, screen.yMax) - Mathf.Max(footprint.yMin, screen.yMin));
                // The zone rectangle is shifted into the same aligned texel space as the
                // footprint.
                var clip = Clip(light, grid) + new Vector4(alignment.x, alignment.y, alignment.x, alignment.y);
                // For appends this light's tiles to s_Tiles, so the tiles from here to the new end
                // belong to it.
                var firstTile = s_Tiles.Count;
                if (cache.For(light, KeyOf(light, tallest, texel, lifted, clip), tinted, footprint, texel, target, room, screen, s_Tiles, out var shadow, out var used))
                {
                    s_Planned.Add(new PlannedShadow
                    {
                        texture = graph.ImportTexture(shadow),
                        offset = new Vector4(used.xMin - alignment.x, used.yMin - alignment.y),
                        size = new Vector4(used.width, used.height),
                        tinted = tinted,
                        light = light,
                        firstTile = firstTile,
                        tileCount = s_Tiles.Count - firstTile,
                    });
                }
            }

            // LightsKept counts the lights the cache gave an image this frame.
            LightsKept = s_Planned.Count;
            cache.Forget();
        }

        /// <summary>The texels a quad covers, with a texel of margin on every side.</summary>
        private static RectInt TexelsOf(Matrix4x4 quad, float texel)
        {
            // Transforms the unit quad's corners (-0.5,-0.5), (0.5,-0.5), (-0.5,0.5) and (0.5,0.5)
            // and keeps their bounding box.
            var low = new Vector2(float.MaxValue, float.MaxValue);
            var high = -low;
            for (var i = 0; i < 4; i++)
            {
                var point = (Vector2)quad.MultiplyPoint3x4(new Vector3((i & 1) - 0.5f, (i >> 1) - 0.5f, 0));
                low = Vector2.Min(low, point);
                high = Vector2.Max(high, point);
            }

            // Floor and ceiling in texels, padded by one. Example: low (1.2, 0), high (3, 2) and
            // texel 0.5 give first (1, -1), last (7, 5) and size (6, 6).
            var first = Vector2Int.FloorToInt(low / texel) - Vector2Int.one;
            var last = Vector2Int.CeilToInt(high / texel) + Vector2Int.one;
            return new RectInt(first, last - first);
        }

        /// <summary>
        /// Everything about a light that decides its cached shadow image.
        /// </summary>
        private int KeyOf(StudioLight light, float tallest, float texel, bool lifted, Vector4 clip)
        {
            // Every listed value goes into one HashCode that the cache compares. Sorting layers
            // and ignored occluders are added element by element, and null lists add nothing.
            var key = new HashCode();
            key.Add(light.transform.localToWorldMatrix);
            key.Add(light.type);
            key.Add(light.mode);
            key.Add(light.shape);
            key.Add(light.radius);
            key.Add(light.range);
            key.Add(light.height);
            key.Add(light.elevation);
            key.Add(light.HalfSize);
            key.Add(light.PolygonKey());
            key.Add(light.spotAngle);
            key.Add(light.spotSoftness);
            key.Add(light.shadowSoftness);
            key.Add(light.shadowLength);
            key.Add(light.ShadowRays(m_Settings.ShadowRays));
            key.Add(light.surfaceReach);
            key.Add(light.shineInsideObjects);
            key.Add(light.IsTraced);
            key.Add(tallest);
            key.Add(texel);
            key.Add(lifted);
            key.Add(s_LetOut.Count);
            key.Add(clip);
            var filter = light.shadowFilter;
            key.Add(filter.Active);
            key.Add(filter.orderChoice);
            key.Add(filter.orders);
            if (filter.sortingLayers != null)
            {
                foreach (var layer in filter.sortingLayers)
                {
                    key.Add(layer);
                }
            }

            if (light.ignoreOccluders != null)
            {
                foreach (var occluder in light.ignoreOccluders)
                {
                    key.Add(occluder);
                }
            }

            return key.ToHashCode();
        }

        private static void NoteChanges(StudioShadowCache cache)
        {
            // Drawn and lifted occluders are reported with their box and Signature. Emitters count
            // only when blocking and drawn, and glass only when drawn upright. EndNotes closes the
            // set.
            for (var i = 0; i < s_DrawnCount; i++)
            {
                cache.Note(s_Drawn[i].occluder, s_Drawn[i].target, Signature(s_Drawn[i]), s_Drawn[i].box);
            }

            for (var i = 0; i < s_LiftedCount; i++)
            {
                cache.Note(s_Lifted[i].occluder, s_Lifted[i].target, Signature(s_Lifted[i]), s_Lifted[i].box);
            }

            var emitters = StudioRegistry.Emitters;
            for (var i = 0; i < emitters.Count; i++)
            {
                var emitter = emitters[i];
                if (!emitter.blocksLight || !emitter.IsDrawn)
                {
                    continue;
                }

                var target = emitter.Target;
                var bounds = emitter.Bounds;
                var hash = new HashCode();
                hash.Add(bounds);
                hash.Add(emitter.height);
                AddLook(ref hash, target, emitter.transform);
                cache.Note(emitter, target, hash.ToHashCode(), bounds);
            }

            var glass = StudioRegistry.Glass;
            for (var i = 0; i < glass.Count; i++)
            {
                var panel = glass[i];
                if (!panel.IsDrawn || panel.placement != StudioGlassPlacement.Upright)
                {
                    continue;
                }

                var hash = new HashCode();
                hash.Add(panel.tint);
                hash.Add(panel.color);
                hash.Add(panel.density);
                hash.Add(panel.scatter);
                hash.Add(panel.alphaCutoff);
                hash.Add(panel.height);
                AddLook(ref hash, panel.Target, panel.transform);
                cache.Note(panel, panel.Target, hash.ToHashCode(), panel.Target.bounds);
            }

            cache.EndNotes();
        }

        /// <summary>
        /// Everything that decides how an occluder draws: what it covers, how tall it
        /// stands, its lift, whether it is solid, its alpha cutoff and its look.
        /// </summary>
        private static int Signature(in DrawnOccluder drawn)
        {
            var hash = new HashCode();
            hash.Add(drawn.box);
            hash.Add(drawn.height);
            hash.Add(drawn.lift);
            hash.Add(drawn.solid);
            hash.Add(drawn.occluder.alphaCutoff);
            // With a renderer, its look decides the hash. Without one, the at value does.
            if (drawn.target != null)
            {
                AddLook(ref hash, drawn.target, null);
            }
            else
            {
                hash.Add(drawn.at);
            }

            return hash.ToHashCode();
        }

        /// <summary>What a renderer's drawing depends on: its transform, and for a sprite its
        /// sprite, flips, size and alpha, for a tilemap its edits.</summary>
        private static void AddLook(ref HashCode hash, Renderer target, Transform owner)
        {
            // Signature passes a null owner only together with a renderer, so this fallback to the
            // owner's transform serves emitters and panes.
            if (target == null)
            {
                hash.Add(owner.localToWorldMatrix);
                return;
            }

            hash.Add(target.localToWorldMatrix);
            if (target is SpriteRenderer sprite)
            {
                hash.Add(sprite.sprite);
                hash.Add(sprite.flipX);
                hash.Add(sprite.flipY);
                hash.Add(sprite.size);
                // Only the colour's alpha is hashed.
                hash.Add(sprite.color.a);
            }
            else if (target is TilemapRenderer)
            {
                hash.Add(StudioShadowCache.TileEdits(target.gameObject));
            }
        }

        /// <summary>Copies a built field's textures into the slot that keeps them between frames.</summary>
        private void Keep(RenderGraph graph, int slot, int key, TextureHandle first, TextureHandle second, TextureHandle third)
        {
            // The first two textures are always copied and the third only when valid. MarkKept
            // stores the count, 2 or 3, with the key.
            var count = 0;
            KeepOne(graph, slot, count++, first);
            KeepOne(graph, slot, count++, second);
            if (third.IsValid())
            {
                KeepOne(graph, slot, count++, third);
            }

            m_State.MarkKept(slot, key, count);
            FieldRebuilds++;
        }

        private void KeepOne(RenderGraph graph, int slot, int which, TextureHandle texture)
        {
            // The kept texture copies the source's size, format and filter. The blit uses scale
            // one and nearest sampling, so values arrive unfiltered.
            var desc = graph.GetTextureDesc(texture);
            var kept = m_State.KeepIn(slot, which, desc.width, desc.height, desc.colorFormat, desc.filterMode);
            RenderGraphUtils.AddBlitPass(graph, texture, graph.ImportTexture(kept), Vector2.one, Vector2.zero,
                filterMode: RenderGraphUtils.BlitFilterMode.ClampNearest, passName: "Studio Keep Field");
        }

        private TextureHandle BuildField(RenderGraph graph, int width, int height, TextureHandle scene, TextureHandle heights, float scale, string name, bool tallOnly = false)
        {
            return BuildField(graph, width, height, scene, heights, scale, name, out _, tallOnly);
        }

        /// <summary>Seeds a map from the scene and its heights, spreads the seeds with jumps
        /// halving down to one texel, and builds the field from the result.</summary>
        private TextureHandle BuildField(RenderGraph graph, int width, int height, TextureHandle scene, TextureHandle heights, float scale, string name, out TextureHandle nearest, bool tallOnly = false)
        {
            // The first jump is half the next power of two of the larger side, capped at MaxJump.
            // Example: 300x200 gives 512 / 2 = 256, then passes at 256, 128, and so on down to 1,
            // which is nine passes.
            var jump = Mathf.Min(Mathf.NextPowerOfTwo(Mathf.Max(width, height)) / 2, MaxJump);
            // z flags tall-only seeding and w is 2 * jump - 1, which is 511 in that example.
            var point = new Vector4(width, height, tallOnly ? 1f : 0f, 2 * jump - 1);
            // Maps wider than 2048 texels switch to the exact pair format.
            var format = Mathf.Max(width, height) > 2048 ? StudioFormats.PairExact : StudioFormats.Pair;
            var seed = Create(graph, width, height, format, "_LightsStudioSeeds", false, FilterMode.Point);
            Blit(graph, "Studio Seed", StudioIds.PassSeed, seed, new Textures()
                .With(StudioIds.Scene, scene).With(StudioIds.Heights, heights),
                new Params().With(StudioIds.FieldSize, point), default, null);
            // Each pass writes a new texture read from the previous one and never works in place.
            for (var distance = jump; distance >= 1; distance /= 2)
            {
                var next = Create(graph, width, height, format, "_LightsStudioSeeds", false, FilterMode.Point);
                Blit(graph, "Studio Jump", StudioIds.PassJump, next,
                    new Textures().With(StudioIds.Seeds, seed),
                    new Params().With(StudioIds.FieldSize, point).With(StudioIds.Jump, distance), default, null);
                seed = next;
            }

            // When jump is 0, as for a 1x1 map, no jump pass runs and the seed map itself is
            // returned.
            nearest = seed;
            return FieldFromSeeds(graph, width, height, seed, scene, heights, scale, name, point, 0f);
        }
    }
}
