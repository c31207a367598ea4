/*
 * Prepares the textures and tables the lighting trace reads each frame. A scene or mask texture is
 * seeded, refined by passes whose jump halves down to one, and turned into field textures. A
 * coarser far field covers the view plus Reach, and per-light caster fields are reused from
 * m_State when their hashed spec matches. OrderOccluders fills the static occluder tables and
 * s_Order, which DrawScene's render function later reads to draw emitters, occluders and untraced
 * lights into four attachments. CascadeDetail picks the cascade scale and counts, and the IsPatch
 * overloads decide which small sources are drawn as texel-space boxes.
 */
using System;
using System.Collections.Generic;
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
		/// Returns the field texture and hands out the final seed texture as nearest plus a second,
		/// tall field built from the same seeds.
		/// </summary>
		private TextureHandle BuildFields(RenderGraph graph, int width, int height,
			TextureHandle scene, TextureHandle heights, string name, string tallName,
			out TextureHandle nearest, out TextureHandle tall)
		{
			// Grids whose longer side exceeds 2048 texels use the exact two-pair format; when no
			// suitable format exists (None), both fields come from BuildField instead of the seed
			// passes.
			GraphicsFormat format = Mathf.Max(width, height) > 2048 ? StudioFormats.TwoPairsExact : StudioFormats.TwoPairs;
			if (format == GraphicsFormat.None)
			{
				tall = BuildField(graph, width, height, scene, heights, 1f, tallName, true);
				return BuildField(graph, width, height, scene, heights, 1f, name, out nearest, false);
			}
			// The first jump is half the next power of two of the longer side, capped at MaxJump.
			// For example, 1920x1080 gives NextPowerOfTwo(1920) = 2048, so jump0 = 1024 (if
			// MaxJump allows), and the loop runs 1024, 512, …, 1, which is 11 passes.
			int jump0 = Mathf.Min(Mathf.NextPowerOfTwo(Mathf.Max(width, height)) / 2, MaxJump);
			// x and y carry the size, z is 0 here and set to 1 for the tall field, and w = 2·jump0
			// − 1 (2047 in the example above).
			Vector4 size = new Vector4(width, height, 0f, 2f * jump0 - 1f);
			TextureHandle seeds = Create(graph, width, height, format, "_LightsStudioSeeds");
			Blit(graph, "Studio Seed Pair", StudioIds.PassSeedPair, seeds,
				new Textures().With(StudioIds.Scene, scene).With(StudioIds.Heights, heights),
				new Params().With(StudioIds.FieldSize, size));
			for (int jump = jump0; jump >= 1; jump /= 2)
			{
				// Each step writes a fresh target and reads the previous one, so a pass never
				// samples the texture it is drawing into.
				TextureHandle next = Create(graph, width, height, format, "_LightsStudioSeeds");
				Blit(graph, "Studio Jump Pair", StudioIds.PassJumpPair, next,
					new Textures().With(StudioIds.Seeds, seeds),
					new Params().With(StudioIds.FieldSize, size).With(StudioIds.Jump, jump));
				seeds = next;
			}
			nearest = seeds;
			// Both outputs read the same seed chain; the tall field differs only by size.z = 1 and
			// seedPick = 1, while the returned field passes 0 for both.
			tall = FieldFromSeeds(graph, width, height, seeds, scene, heights, 1f, tallName, new Vector4(width, height, 1f, size.w), 1f);
			return FieldFromSeeds(graph, width, height, seeds, scene, heights, 1f, name, size, 0f);
		}
		/// <summary>
		/// One full-size pass into the Pair format that forwards scale, size and seedPick to the
		/// field shader.
		/// </summary>
		private TextureHandle FieldFromSeeds(RenderGraph graph, int width, int height,
			TextureHandle seeds, TextureHandle scene, TextureHandle heights, float scale, string name, Vector4 size, float seedPick)
		{
			TextureHandle field = Create(graph, width, height, StudioFormats.Pair, name);
			Blit(graph, "Studio Field", StudioIds.PassField, field,
				new Textures().With(StudioIds.Seeds, seeds).With(StudioIds.Scene, scene).With(StudioIds.Heights, heights),
				new Params().With(StudioIds.FieldScale, scale).With(StudioIds.FieldSize, size)
					.With(StudioIds.SeedPick, seedPick));
			return field;
		}
		/// <summary>
		/// Draws the casters into a far-grid mask and builds a field from it, with the mask used as
		/// both scene and heights. farStep is NearReach scaled by the far-to-near texel ratio: a
		/// far texel four times the grid texel gives 4·NearReach.
		/// </summary>
		private TextureHandle BuildFarField(RenderGraph graph, in StudioGrid grid, in StudioSpriteFilter casters,
			out Vector4 mapToFar, out float farStep, StudioOccluder[] ignored = null)
		{
			FarGrid(in grid, out Vector2 origin, out Vector2 size, out int width, out int height,
				out float texel, out mapToFar);
			farStep = NearReach * texel / grid.Texel;
			TextureHandle source = Create(graph, width, height, StudioFormats.Light, "_LightsStudioFarScene", true);
			// This vector maps world position to 0..1 across the far rect: (x − origin.x) /
			// size.x.
			DrawOccluderMask(graph, source,
				new Vector4(1f / size.x, 1f / size.y, -origin.x / size.x, -origin.y / size.y),
				new Rect(origin, size), in casters, ignored);
			return BuildField(graph, width, height, source, source, texel / grid.Texel, "_LightsStudioFarField", false);
		}
		/// <summary>
		/// The far grid covers the view widened by Reach on each side, with its longer side split
		/// into FarFieldResolution texels plus a two-texel margin. For example, a 20×10 view, reach
		/// 5 and resolution 256 give texel 30/256, a width of 256 + 2 = 258 and a height of
		/// ceil(170.67) + 2 = 173.
		/// </summary>
		private void FarGrid(in StudioGrid grid, out Vector2 origin, out Vector2 size, out int width, out int height,
			out float texel, out Vector4 mapToFar)
		{
			float reach = Reach;
			float length = Mathf.Max(m_View.width + 2f * reach, m_View.height + 2f * reach);
			texel = length / m_Settings.FarFieldResolution;
			width = Mathf.CeilToInt((m_View.width + 2f * reach) / texel) + 2;
			height = Mathf.CeilToInt((m_View.height + 2f * reach) / texel) + 2;
			size = new Vector2(width * texel, height * texel);
			// The origin is snapped to whole texels, so moving the view shifts the far grid by
			// whole texels.
			origin = new Vector2(
				Mathf.Floor((m_View.center.x - 0.5f * size.x) / texel) * texel,
				Mathf.Floor((m_View.center.y - 0.5f * size.y) / texel) * texel);
			// Maps a near-grid texel coordinate to far UV: coord·grid.Texel/size + (grid.Origin −
			// origin)/size.
			mapToFar = new Vector4(grid.Texel / size.x, grid.Texel / size.y,
				(grid.Origin.x - origin.x) / size.x, (grid.Origin.y - origin.y) / size.y);
		}
		/// <summary>
		/// Builds one caster set for each distinct filter/ignore combination among lights with
		/// their own casters, up to MaxCasterSets. Each set has slot kind CasterSlot + index. Its
		/// spec hashes the solids key, the filter and the ignore list, and fields kept in m_State
		/// are imported when that hash matches.
		/// </summary>
		private void BuildCasterFields(RenderGraph graph, in StudioGrid grid)
		{
			m_Casters.Clear();
			int solids = SolidsKey(in grid, out bool own);
			List<StudioLight> lights = StudioRegistry.Lights;
			// Once the limit is reached, later lights with a new combination get no set, so
			// FindCasters returns null for them.
			for (int i = 0; i < lights.Count && m_Casters.Count < MaxCasterSets; i++)
			{
				StudioLight light = lights[i];
				if (!OwnCasters(light) || FindCasters(m_Casters, light) != null)
				{
					continue;
				}
				CasterFields slot = new CasterFields { filter = light.shadowFilter, ignored = light.HasIgnored ? light.ignoreOccluders : null };
				int kind = CasterSlot + m_Casters.Count;
				HashCode spec = new HashCode();
				spec.Add(solids);
				AddFilter(ref spec, slot.filter);
				AddAll(ref spec, slot.ignored);
				// The reuse test and Keep below both require own from SolidsKey, so without it the
				// fields are rebuilt every frame and never stored.
				if (own && m_State.Kept(kind, spec.ToHashCode(), 3, out RTHandle[] fields))
				{
					slot.field = graph.ImportTexture(fields[0]);
					slot.tall = graph.ImportTexture(fields[1]);
					slot.heights = graph.ImportTexture(fields[2]);
				}
				else
				{
					TextureHandle mask = Create(graph, grid.Width, grid.Height, StudioFormats.Light, "_LightsStudioCasters", true);
					DrawOccluderMask(graph, mask, grid.WorldToMap, new Rect(grid.Origin, grid.WorldSize),
						in slot.filter, slot.ignored);
					slot.field = BuildFields(graph, grid.Width, grid.Height, mask, mask,
						"_LightsStudioCasterField", "_LightsStudioCasterTall", out _, out slot.tall);
					// The raw mask serves as the heights texture and is kept as the third stored
					// texture.
					slot.heights = mask;
					if (own)
					{
						Keep(graph, kind, spec.ToHashCode(), slot.field, slot.tall, mask);
					}
				}
				// The far field is rebuilt each frame, even when the near fields were imported.
				slot.far = BuildFarField(graph, in grid, in slot.filter, out Vector4 _, out float _, slot.ignored);
				m_Casters.Add(slot);
			}
			// Slot kinds not filled this frame, up to the limit, are dropped from m_State.
			for (int i = CasterSlot + m_Casters.Count; i < CasterSlot + MaxCasterSets; i++)
			{
				m_State.DropKept(i);
			}
		}
		/// <summary>
		/// A light needs its own casters when it has a shadow filter, or when it is traced and
		/// ignores some occluders.
		/// </summary>
		private static bool OwnCasters(StudioLight light)
			=> light.HasCasterFilter || (light.HasIgnored && light.IsTraced);
		/// <summary>
		/// Finds an existing set with the same filter and the same ignore list; it returns null
		/// both for lights without their own casters and when no set matches.
		/// </summary>
		private static CasterFields FindCasters(List<CasterFields> casters, StudioLight light)
		{
			if (!OwnCasters(light))
			{
				return null;
			}
			StudioOccluder[] ignored = light.HasIgnored ? light.ignoreOccluders : null;
			foreach (CasterFields slot in casters)
			{
				if (slot.filter.Same(light.shadowFilter) && SameOccluders(slot.ignored, ignored))
				{
					return slot;
				}
			}
			return null;
		}
		/// <summary>
		/// Null matches only null. Otherwise, entries are compared pairwise in order, so the same
		/// occluders listed in another order count as different and get a separate set.
		/// </summary>
		private static bool SameOccluders(StudioOccluder[] a, StudioOccluder[] b)
		{
			if (a == null || b == null)
			{
				return a == b;
			}
			if (a.Length != b.Length)
			{
				return false;
			}
			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Any untraced light without a solve, or any drawn, included emitter without a solve,
		/// counts as a cascade source, and the highest cascadeQuality among them wins.
		/// </summary>
		private void CascadeDetail(in StudioGrid grid, out float scale, out int cascades, out int fixedCascades)
		{
			bool cascadeLights = false;
			StudioCascadeQuality quality = StudioCascadeQuality.Low;
			List<StudioLight> lights = StudioRegistry.Lights;
			for (int i = 0; i < lights.Count; i++)
			{
				if (!lights[i].IsTraced && SolveOf(lights[i]) == null)
				{
					cascadeLights = true;
					quality = lights[i].cascadeQuality > quality ? lights[i].cascadeQuality : quality;
				}
			}
			List<StudioEmitter> emitters = StudioRegistry.Emitters;
			for (int i = 0; i < emitters.Count; i++)
			{
				if (emitters[i].IsDrawn && SolveOf(emitters[i]) == null && Included(emitters[i]))
				{
					cascadeLights = true;
					quality = emitters[i].cascadeQuality > quality ? emitters[i].cascadeQuality : quality;
				}
			}
			Detail(in grid, cascadeLights, quality, out scale, out cascades, out fixedCascades);
		}
		/// <summary>
		/// With cascade sources, half resolution follows Low quality; without them, it follows
		/// HalfResolutionBounce. Half resolution only applies above 3 cascades. For example,
		/// grid.Cascades = 5 at Low gives scale 2, 4 cascades and FixedCascades capped at 3 (2 for
		/// Cheapest). Ultra instead gives scale 0.5 and 6 cascades.
		/// </summary>
		private void Detail(in StudioGrid grid, bool cascadeLights, StudioCascadeQuality quality,
			out float scale, out int cascades, out int fixedCascades)
		{
			bool half = cascadeLights ? quality == StudioCascadeQuality.Low : m_Settings.HalfResolutionBounce;
			scale = half && grid.Cascades > 3 ? 2f : 1f;
			cascades = scale > 1f ? grid.Cascades - 1 : grid.Cascades;
			fixedCascades = m_Settings.FixedCascades;
			if (cascadeLights && quality <= StudioCascadeQuality.Low)
			{
				fixedCascades = Mathf.Min(fixedCascades, quality == StudioCascadeQuality.Cheapest ? 2 : 3);
			}
			else if (cascadeLights && quality == StudioCascadeQuality.Ultra)
			{
				scale = 0.5f;
				cascades = grid.Cascades + 1;
			}
		}
		/// <summary>
		/// Sorts ascending by height, and ties fall back to the index so equal heights keep a fixed
		/// order even though List.Sort is not stable.
		/// </summary>
		private static int ByHeight(int a, int b)
		{
			float difference = s_Drawn[a].height - s_Drawn[b].height;
			return difference < 0f ? -1 : difference > 0f ? 1 : a.CompareTo(b);
		}
		/// <summary>
		/// Fills an entry for one part of a Profile mesh, with the box taken from the mesh bounds
		/// moved by the matrix. The profile flag makes HeightOf use one world unit instead of
		/// height.
		/// </summary>
		private static void Profiled(ref DrawnOccluder drawn, StudioOccluder occluder, Mesh mesh, Matrix4x4 at)
		{
			drawn.occluder = occluder;
			drawn.target = null;
			drawn.shape = mesh;
			drawn.at = at;
			Bounds box = Moved(mesh.bounds, in at);
			drawn.middle = box.center;
			drawn.half = box.extents;
			drawn.box = box;
			drawn.boxed = true;
			drawn.solid = occluder.IsOpaque;
			drawn.profile = true;
		}
		/// <summary>
		/// Fills the occluder tables for this frame: what stands on the ground in s_Drawn, with s_Order listing it
		/// from lowest to tallest; what hangs (Lift, or a Profile's upper part) in s_Lifted, with its span in
		/// s_LiftedLow..s_LiftedHigh; and how many casters stand up. A bake leaves out occluders not marked Baked.
		/// </summary>
		private static void OrderOccluders()
		{
			// The tables are reused across frames, so only the counts and span are reset here.
			s_DrawnCount = s_LiftedCount = s_Standing = 0;
			// The low bound starts at MaxValue so the first Min takes the first lift; it is reset
			// to 0 below when nothing hangs.
			s_LiftedLow = float.MaxValue;
			s_LiftedHigh = 0f;
			List<StudioOccluder> occluders = StudioRegistry.Occluders;
			for (int i = 0; i < occluders.Count; i++)
			{
				StudioOccluder occluder = occluders[i];
				// && binds tighter than ||, so an entry is skipped when not drawn, or when baking
				// and not marked baked.
				if (!occluder.IsDrawn || StudioRegistry.Baking && !occluder.baked)
				{
					continue;
				}
				// The sprite's own material learns whether it stands up.
				occluder.TellSurface();
				if (occluder.StandsUp)
				{
					s_Standing++;
				}
				if (occluder.MeshShaped && occluder.ShapeInUse == StudioOccluderShape.Profile)
				{
					// The ground part stands as tall as its tallest column; the upper part hangs over its span.
					Mesh ground = occluder.ProfileMeshes(out Matrix4x4 matrix, out Mesh upper, out float groundTop,
						out float upperLow, out float upperTop);
					if (ground != null)
					{
						// A Profile fills up to two entries, the ground part in s_Drawn and the
						// upper part in s_Lifted, and each is added only when its mesh exists.
						ref DrawnOccluder drawn = ref Next(ref s_Drawn, ref s_DrawnCount);
						Profiled(ref drawn, occluder, ground, matrix);
						drawn.height = groundTop;
					}
					if (upper != null)
					{
						ref DrawnOccluder hanging = ref Next(ref s_Lifted, ref s_LiftedCount);
						Profiled(ref hanging, occluder, upper, matrix);
						hanging.lift = upperLow;
						hanging.height = upperTop - upperLow;
						s_LiftedLow = Mathf.Min(s_LiftedLow, upperLow);
						s_LiftedHigh = Mathf.Max(s_LiftedHigh, upperTop);
					}
					continue;
				}
				bool lifted = occluder.Lifted;
				// The ref goes straight into whichever table the entry belongs to, and Next may
				// reallocate that table before handing it out.
				ref DrawnOccluder entry = ref lifted ? ref Next(ref s_Lifted, ref s_LiftedCount) : ref Next(ref s_Drawn, ref s_DrawnCount);
				// A footprint, profile or collider shape draws its mesh; any other shape draws the renderer.
				Mesh shape = occluder.Shape(out Matrix4x4 at);
				Renderer target = occluder.MeshShaped ? null : occluder.Target;
				Bounds box = occluder.Bounds;
				entry.occluder = occluder;
				entry.target = target;
				entry.shape = shape;
				entry.at = at;
				entry.middle = box.center;
				entry.half = box.extents;
				entry.box = box;
				// Particles, skinned meshes and SpriteSkin can draw outside the box they report.
				entry.boxed = !Changing(target);
				entry.solid = occluder.IsOpaque;
				entry.height = occluder.height;
				// Only lifted entries carry a lift; ground entries stay at 0.
				entry.lift = lifted ? occluder.lift : 0f;
				if (lifted)
				{
					s_LiftedLow = Mathf.Min(s_LiftedLow, occluder.lift);
					s_LiftedHigh = Mathf.Max(s_LiftedHigh, occluder.Top);
				}
			}
			if (s_LiftedCount == 0)
			{
				s_LiftedLow = 0f;
			}
			// Ranks follow the sorting order: the lowest Sorting Layer and Order in Layer ranks 1, and an
			// occluder ranks one above every occluder sorted below it, capped at MaxRank; stored over MaxRank.
			if (s_RankKeys.Length < s_DrawnCount)
			{
				s_RankKeys = new long[s_Drawn.Length];
			}
			for (int i = 0; i < s_DrawnCount; i++)
			{
				s_RankKeys[i] = RankKey(s_Drawn[i].occluder);
			}
			Array.Sort(s_RankKeys, 0, s_DrawnCount);
			s_Order.Clear();
			for (int i = 0; i < s_DrawnCount; i++)
			{
				int below = Array.BinarySearch(s_RankKeys, 0, s_DrawnCount, RankKey(s_Drawn[i].occluder));
				// BinarySearch can land on any equal key, so it walks back to the first one. Keys
				// [3,5,5,9] give index 1 for either 5, so equal keys share rank 2, and that index
				// is the count of keys strictly below.
				while (below > 0 && s_RankKeys[below - 1] == s_RankKeys[below])
				{
					below--;
				}
				// The rank is stored as a fraction of MaxRank, so it falls in (0, 1].
				s_Drawn[i].rank = Mathf.Min(below + 1, MaxRank) / (float)MaxRank;
				s_Order.Add(i);
			}
			// s_Order holds every drawn index, sorted lowest first, which is the order DrawScene
			// draws them in.
			s_Order.Sort(s_ByHeight);
		}
		private static long RankKey(StudioOccluder occluder)
			=> StudioRegistry.SortKey(SortingLayer.GetLayerValueFromID(occluder.SortingLayer), occluder.SortingOrder);
		/// <summary>
		/// The next free entry of an occluder table, cleared; a full table is replaced by one twice as large.
		/// </summary>
		private static ref DrawnOccluder Next(ref DrawnOccluder[] table, ref int count)
		{
			if (count == table.Length)
			{
				Array.Resize(ref table, 2 * table.Length);
			}
			// The entry is cleared because fields set only on some paths, such as lift, profile or
			// rank, would otherwise keep last frame's values.
			table[count] = default;
			return ref table[count++];
		}
		/// <summary>
		/// Height in grid texels; profile entries count as one world unit.
		/// </summary>
		private static float HeightOf(in DrawnOccluder drawn, float texel)
			=> drawn.profile ? 1f / texel : drawn.height / texel;
		/// <summary>
		/// True when the tallest entry exceeds the lowest by more than 0.0001. It relies on s_Order
		/// from OrderOccluders and is false when the table is empty.
		/// </summary>
		private static bool HeightsDiffer()
			=> s_DrawnCount > 0 && s_Drawn[s_Order[s_DrawnCount - 1]].height > s_Drawn[s_Order[0]].height + 0.0001f;
		/// <summary>
		/// −1 marks an emitter that does not block light; otherwise the height is given in texels.
		/// </summary>
		private static float SolidHeight(StudioEmitter emitter, float texel)
			=> emitter.blocksLight ? emitter.height / texel : -1f;
		/// <summary>
		/// Draws into four attachments in this order: patch emitters, occluders lowest first, the
		/// other emitters, occluders sorting above those emitters, and then lights not handled by
		/// tracing.
		/// </summary>
		private void DrawScene(RenderGraph graph, TextureHandle emission, TextureHandle albedo, TextureHandle heights,
			TextureHandle ranks, object solve, in StudioSpriteFilter casters)
		{
			using (var builder = graph.AddRasterRenderPass<SceneData>("Studio Scene", out var data, Sampler("Studio Scene")))
			{
				data.material = m_Material;
				data.quad = m_Quad;
				data.grid = m_State.Grid;
				data.view = m_View;
				data.reach = Reach;
				data.surface = m_Look.surfaceLight.value;
				data.texel = m_State.Grid.Texel;
				data.solve = solve;
				data.casters = casters;
				builder.SetRenderAttachment(emission, 0);
				builder.SetRenderAttachment(albedo, 1);
				builder.SetRenderAttachment(heights, 2);
				builder.SetRenderAttachment(ranks, 3);
				// Culling is off so the pass runs even when no later pass reads its targets, and
				// global state changes are allowed because the draws set global vectors.
				builder.AllowPassCulling(false);
				builder.AllowGlobalStateModification(true);
				builder.SetRenderFunc((SceneData data, RasterGraphContext context) =>
				{
					RasterCommandBuffer cmd = context.cmd;
					SceneArea scope = new SceneArea { area = new Rect(data.grid.Origin, data.grid.WorldSize), d = data };
					List<StudioEmitter> emitters = StudioRegistry.Emitters;
					// In baked mode, lights are drawn only for a solve, not for the free (null)
					// set.
					bool lighting = !s_BakedMode || data.solve != null;
					for (int i = 0; i < emitters.Count; i++)
					{
						StudioEmitter emitter = emitters[i];
						// Emitters must belong to this solve; in the free set they must also be
						// Included.
						if (!emitter.IsDrawn || SolveOf(emitter) != data.solve || (data.solve == null && !Included(emitter)))
						{
							continue;
						}
						// This loop draws only patch emitters, and the non-patch ones are drawn
						// after the occluders below.
						if (!IsPatch(emitter, in data.grid, out Vector4 box, out Vector4 uv, out Color tint))
						{
							continue;
						}
						Color raw = emitter.color * emitter.colorScale;
						// The colour is scaled, converted to linear and multiplied by the
						// intensity, and w carries the range in texels.
						Color color = raw.linear * (emitter.intensity * emitter.intensityScale);
						cmd.SetGlobalVector(StudioIds.Emit, new Vector4(
							color.r * tint.r * tint.a, color.g * tint.g * tint.a, color.b * tint.b * tint.a, emitter.range / data.texel));
						cmd.SetGlobalVector(StudioIds.EmitInfo, new Vector4(
							(float)emitter.source, emitter.Falloff, emitter.alphaCutoff / Mathf.Max(tint.a, 0.0001f),
							SolidHeight(emitter, data.texel)));
						cmd.SetGlobalVector(StudioIds.PatchBox, box);
						cmd.SetGlobalVector(StudioIds.PatchUv, uv);
						s_Block.Clear();
						// IsPatch returns true only for a SpriteRenderer target, so this cast
						// holds.
						s_Block.SetTexture(StudioIds.MainTex, ((SpriteRenderer)emitter.Target).sprite.texture);
						cmd.DrawMesh(data.quad, Matrix4x4.identity, data.material, 0, StudioIds.PassEmitterPatch, s_Block);
					}
					for (int k = 0; k < s_Order.Count; k++)
					{
						if (Shows(in s_Drawn[s_Order[k]], ref scope))
						{
							DrawOccluder(cmd, in s_Drawn[s_Order[k]], ref scope);
						}
					}
					s_Covering.Clear();
					for (int i = 0; i < emitters.Count; i++)
					{
						StudioEmitter emitter = emitters[i];
						if (!emitter.IsDrawn || SolveOf(emitter) != data.solve || (data.solve == null && !Included(emitter)))
						{
							continue;
						}
						if (IsPatch(emitter, in data.grid, out _, out _, out _))
						{
							continue;
						}
						Color raw = emitter.color * emitter.colorScale;
						Color color = raw.linear * (emitter.intensity * emitter.intensityScale);
						cmd.SetGlobalVector(StudioIds.Emit, new Vector4(color.r, color.g, color.b, emitter.range / data.texel));
						// An emitter without a target uses source class 2, the same class the
						// light patches use below.
						float sourceClass = emitter.Target != null ? (float)emitter.source : 2f;
						cmd.SetGlobalVector(StudioIds.EmitInfo, new Vector4(
							sourceClass, emitter.Falloff, emitter.alphaCutoff, SolidHeight(emitter, data.texel)));
						Draw(cmd, emitter.Target, emitter.Shape(out Matrix4x4 at), at, data.material, StudioIds.PassEmitter, false);
						// Records occluders that overlap this emitter and sort above it, so they
						// can be drawn again over it.
						GatherCovering(emitter.Target);
					}
					// Redraws only the occluders gathered above, in height order, so they end up
					// on top of the emitters.
					for (int k = 0; k < s_Order.Count; k++)
					{
						if (!s_Covering.Contains(s_Order[k]) || !Shows(in s_Drawn[s_Order[k]], ref scope))
						{
							continue;
						}
						DrawOccluder(cmd, in s_Drawn[s_Order[k]], ref scope);
					}
					if (!lighting)
					{
						return;
					}
					List<StudioLight> lights = StudioRegistry.Lights;
					for (int i = 0; i < lights.Count; i++)
					{
						StudioLight light = lights[i];
						float fade = OutsideFade(light.Ground, light.Extent, data.view, data.reach);
						// Lights are skipped when fully faded, traced, not shining, excluded, or
						// tied to another solve.
						if (fade <= 0f || NeedsTrace(light, in data.grid) || !light.Shines || !Included(light)
							|| SolveOf(light) != data.solve)
						{
							continue;
						}
						Color emitted = light.Emitted * fade;
						s_Block.Clear();

						// A small light becomes a patch: a white quad with its colour scaled by
						// the covered fraction of its box.
						if (IsPatch(light, in data.grid, out Vector4 patch, out float patchFill))
						{
							cmd.SetGlobalVector(StudioIds.Emit, new Vector4(emitted.r * patchFill,
								emitted.g * patchFill, emitted.b * patchFill, light.range / data.grid.Texel));
							cmd.SetGlobalVector(StudioIds.EmitInfo, new Vector4(2f, light.Falloff, 0f, 0f));
							cmd.SetGlobalVector(StudioIds.PatchBox, patch);
							cmd.SetGlobalVector(StudioIds.PatchUv, new Vector4(0f, 0f, 1f, 1f));
							s_Block.SetTexture(StudioIds.MainTex, Texture2D.whiteTexture);
							cmd.DrawMesh(data.quad, Matrix4x4.identity, data.material, 0, StudioIds.PassEmitterPatch, s_Block);
							continue;
						}
						s_Block.SetVector(StudioIds.LightColor,
							new Vector4(emitted.r, emitted.g, emitted.b, light.range / data.grid.Texel));
						s_Block.SetFloat(StudioIds.LightFalloff, light.Falloff);
						s_Block.SetVector(StudioIds.LightSurface, new Vector4(0f, 0f, 0f, Form(light)));
						SetPolygon(light);
						Vector2 half = light.HalfSize;
						// The quad is scaled to the light's full size (twice HalfSize) and rotated
						// by Turn.
						Matrix4x4 at = Matrix4x4.TRS(light.Ground, Turn(light), new Vector3(2f * half.x, 2f * half.y, 1f));
						cmd.DrawMesh(data.quad, at, data.material, 0, StudioIds.PassLight, s_Block);
					}
				});
			}
		}
		/// <summary>
		/// Adds the index of each drawn occluder whose renderer is not the emitter's, overlaps its
		/// bounds and has a strictly higher sort key; equal keys do not cover.
		/// </summary>
		private static void GatherCovering(Renderer glowing)
		{
			if (glowing == null)
			{
				return;
			}
			long glowKey = StudioRegistry.SortKey(SortingLayer.GetLayerValueFromID(glowing.sortingLayerID), glowing.sortingOrder);
			Bounds box = glowing.bounds;
			for (int i = 0; i < s_DrawnCount; i++)
			{
				Renderer caster = s_Drawn[i].target;
				if (caster == null || caster == glowing)
				{
					continue;
				}
				if (caster.bounds.Intersects(box)
					&& StudioRegistry.SortKey(SortingLayer.GetLayerValueFromID(caster.sortingLayerID), caster.sortingOrder) > glowKey)
				{
					s_Covering.Add(i);
				}
			}
		}
		/// <summary>
		/// Collects, without duplicates, every occluder ignored by a drawn emitter or an untraced
		/// light, then removes null entries.
		/// </summary>
		private static void GatherLetOut()
		{
			s_LetOut.Clear();
			List<StudioEmitter> emitters = StudioRegistry.Emitters;
			for (int i = 0; i < emitters.Count; i++)
			{
				if (emitters[i].HasIgnored && emitters[i].IsDrawn)
				{
					s_LetOut.UnionWith(emitters[i].ignoreOccluders);
				}
			}
			List<StudioLight> lights = StudioRegistry.Lights;
			for (int i = 0; i < lights.Count; i++)
			{
				if (lights[i].HasIgnored && !lights[i].IsTraced)
				{
					s_LetOut.UnionWith(lights[i].ignoreOccluders);
				}
			}
			s_LetOut.Remove(null);
		}
		/// <summary>
		/// A sprite emitter qualifies as a patch only if it is not EmissionMap-sourced, is
		/// non-empty and at most PatchTexels texels on each axis, is not tightly packed or rotated
		/// in an atlas, has no StudioOccluder and ignores nothing. The box is in grid texels and uv
		/// is the sprite's rect within its texture.
		/// </summary>
		internal static bool IsPatch(StudioEmitter emitter, in StudioGrid grid,
			out Vector4 box, out Vector4 uv, out Color tint)
		{
			uv = box = default;
			tint = default;
			if (!(emitter.Target is SpriteRenderer sr) || emitter.source == StudioEmitterSource.EmissionMap)
			{
				return false;
			}
			Bounds bounds = sr.bounds;
			Sprite sprite = sr.sprite;
			float cap = PatchTexels * grid.Texel;
			if (sprite == null || bounds.size.x > cap || bounds.size.y > cap || bounds.size.x <= 0f || bounds.size.y <= 0f
				|| (sprite.packed && (sprite.packingMode != SpritePackingMode.Rectangle || sprite.packingRotation != SpritePackingRotation.None))
				|| emitter.TryGetComponent<StudioOccluder>(out _) || emitter.HasIgnored)
			{
				return false;
			}
			Vector2 min = ((Vector2)bounds.min - grid.Origin) / grid.Texel;
			Vector2 max = ((Vector2)bounds.max - grid.Origin) / grid.Texel;
			box = new Vector4(min.x, min.y, max.x, max.y);
			Rect rect = sprite.textureRect;
			Texture texture = sprite.texture;
			uv = new Vector4(rect.x / texture.width, rect.y / texture.height, rect.width / texture.width, rect.height / texture.height);
			Vector3 scale = sr.transform.lossyScale;
			Vector2 art = sr.drawMode == SpriteDrawMode.Simple ? (Vector2)sprite.bounds.size : sr.size;
			// cover shrinks the tint when the sprite fills less than its bounds. A 1×1 sprite
			// rotated 45° has bounds of about 1.414 each way, so cover = 2 / 2.828 ≈ 0.707.
			float cover = Mathf.Min(1f, (Mathf.Abs(art.x * scale.x) + Mathf.Abs(art.y * scale.y)) / (bounds.size.x + bounds.size.y));
			Color color = QualitySettings.activeColorSpace == ColorSpace.Linear ? sr.color.linear : sr.color;
			// FlatColor keeps only cover and alpha, while other sources multiply the sprite colour
			// by cover.
			tint = emitter.source == StudioEmitterSource.FlatColor
				? new Color(cover, cover, cover, color.a)
				: new Color(color.r * cover, color.g * cover, color.b * cover, color.a);
			return true;
		}

		/// <summary>
		/// A light qualifies as a patch when its full size is at most PatchTexels texels. fill is
		/// the fraction of its box the shape covers: a rotated rectangle's half-sizes over the
		/// box's half-extents, times π/4 for round shapes or polygon area over rectangle area.
		/// </summary>
		internal static bool IsPatch(StudioLight light, in StudioGrid grid, out Vector4 box, out float fill)
		{
			box = default;
			fill = 0f;
			Vector2 half = light.HalfSize;
			if (2f * Mathf.Max(half.x, half.y) > PatchTexels * grid.Texel)
			{
				return false;
			}
			Vector2 axis = Right(light);
			Vector2 up = new Vector2(-axis.y, axis.x);
			// These are the half-extents of the rotated rectangle's bounding box. A 45° square
			// with half 1 gives about 1.414 each way, so fill = 2 / 2.828 ≈ 0.707, and an
			// unrotated circle gives fill = π/4 ≈ 0.785.
			Vector2 reach = new Vector2(
				Mathf.Abs(axis.x) * half.x + Mathf.Abs(up.x) * half.y,
				Mathf.Abs(axis.y) * half.x + Mathf.Abs(up.y) * half.y);
			Vector2 ground = ((Vector2)light.Ground - grid.Origin) / grid.Texel;
			Vector2 footprint = reach / grid.Texel;
			box = new Vector4(ground.x - footprint.x, ground.y - footprint.y, ground.x + footprint.x, ground.y + footprint.y);
			bool round = light.shape == StudioLightShape.Circle || light.shape == StudioLightShape.Ellipse;
			fill = (half.x + half.y) / (reach.x + reach.y)
				* (round ? Mathf.PI / 4f : light.IsPolygon ? light.PolygonArea / (4f * half.x * half.y) : 1f);
			return true;
		}
	}
}
