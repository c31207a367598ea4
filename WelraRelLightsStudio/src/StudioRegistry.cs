/*
 * Keeps one list of each kind of Studio component, filled as components enable and emptied as they
 * disable. Render code reads either the whole list or a view narrowed by a predicate. ForView
 * clears the old filter, lets the zones update for the rectangle, then keeps only the counted
 * lights and emitters. Any Add or Remove drops that kind's filter, so until ForView runs again its
 * view shows every member. SpritesThisFrame sorts the sprite renderers by a 64-bit key and hands
 * every caller one shared array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio
{
    // Every enabled Studio component, registered from OnEnable and removed
    // from OnDisable. ForView(view) narrows the lights and emitters to those
    // a Studio Zone counts for the view, and SpritesThisFrame collects the
    // sprite renderers sorted by sorting layer and order, once per frame in
    // play mode.
    static class StudioRegistry
    {
        /// <summary>
        /// These lists are static, so they outlive any scene, and Reset empties them when play mode
        /// starts. Only lights and emitters are ever filtered here; every other kind always exposes
        /// its full list.
        /// </summary>
        static readonly StudioMembers<StudioLight> s_Lights = new StudioMembers<StudioLight>();
        static readonly StudioMembers<StudioOccluder> s_Occluders = new StudioMembers<StudioOccluder>();
        static readonly StudioMembers<StudioEmitter> s_Emitters = new StudioMembers<StudioEmitter>();
        static readonly StudioMembers<StudioUnlit> s_Unlits = new StudioMembers<StudioUnlit>();
        static readonly StudioMembers<StudioSurface> s_Surfaces = new StudioMembers<StudioSurface>();
        static readonly StudioMembers<StudioGlass> s_Glass = new StudioMembers<StudioGlass>();
        static readonly StudioMembers<StudioBakeArea> s_BakeAreas = new StudioMembers<StudioBakeArea>();
        static readonly StudioMembers<StudioSight> s_Sights = new StudioMembers<StudioSight>();
        static readonly StudioMembers<StudioZone> s_Zones = new StudioMembers<StudioZone>();
        static readonly StudioMembers<StudioStamp> s_Stamps = new StudioMembers<StudioStamp>();

        /// <summary>
        /// Each predicate is built once and reused by every ForView call; the zone that Counts
        /// finds is discarded.
        /// </summary>
        static readonly Predicate<StudioLight> s_LightCounts =
            light => StudioZone.Counts(light, Zones, out _);

        static readonly Predicate<StudioEmitter> s_EmitterCounts =
            emitter => StudioZone.Counts(emitter, Zones, out _);

        /// <summary>
        /// s_Sprites is the sorted result, s_SpritesFrame is the Time.frameCount it was built for,
        /// and s_Keys holds the sort keys, which are kept between calls and only ever grown.
        /// </summary>
        static SpriteRenderer[] s_Sprites = Array.Empty<SpriteRenderer>();
        static int s_SpritesFrame = -1;
        static long[] s_Keys = Array.Empty<long>();

        internal static bool Baking;

        /// <summary>
        /// These return the live lists rather than copies, so a caller that holds on to one sees
        /// later adds, removes and filters.
        /// </summary>
        internal static List<StudioLight> Lights => s_Lights.View;
        internal static List<StudioOccluder> Occluders => s_Occluders.View;
        internal static List<StudioEmitter> Emitters => s_Emitters.View;
        internal static List<StudioUnlit> Unlits => s_Unlits.View;
        internal static List<StudioSurface> Surfaces => s_Surfaces.View;
        internal static List<StudioGlass> Glass => s_Glass.View;
        internal static List<StudioBakeArea> BakeAreas => s_BakeAreas.View;
        internal static List<StudioSight> Sights => s_Sights.View;
        internal static List<StudioZone> Zones => s_Zones.View;
        internal static List<StudioStamp> Stamps => s_Stamps.View;

        internal static List<StudioOccluder> OccludersInPlay => s_Occluders.OpenScenes();

        internal static void Enable(StudioLight item) => s_Lights.Add(item);
        internal static void Enable(StudioOccluder item) => s_Occluders.Add(item);
        internal static void Enable(StudioEmitter item) => s_Emitters.Add(item);
        internal static void Enable(StudioUnlit item) => s_Unlits.Add(item);
        internal static void Enable(StudioSurface item) => s_Surfaces.Add(item);
        internal static void Enable(StudioGlass item) => s_Glass.Add(item);
        internal static void Enable(StudioBakeArea item) => s_BakeAreas.Add(item);
        internal static void Enable(StudioSight item) => s_Sights.Add(item);
        internal static void Enable(StudioZone item) => s_Zones.Add(item);
        internal static void Enable(StudioStamp item) => s_Stamps.Add(item);
        internal static void Disable(StudioLight item) => s_Lights.Remove(item);
        internal static void Disable(StudioOccluder item) => s_Occluders.Remove(item);
        internal static void Disable(StudioEmitter item) => s_Emitters.Remove(item);
        internal static void Disable(StudioUnlit item) => s_Unlits.Remove(item);
        internal static void Disable(StudioSurface item) => s_Surfaces.Remove(item);
        internal static void Disable(StudioGlass item) => s_Glass.Remove(item);
        internal static void Disable(StudioBakeArea item) => s_BakeAreas.Remove(item);
        internal static void Disable(StudioSight item) => s_Sights.Remove(item);
        internal static void Disable(StudioZone item) => s_Zones.Remove(item);
        internal static void Disable(StudioStamp item) => s_Stamps.Remove(item);

        internal static void ForView(Rect view)
        {
            // Drop the previous filter first, so the zones see every light
            // and emitter.
            s_Lights.Unfilter();
            s_Emitters.Unfilter();
            StudioZone.ForView(Zones, view);

            // Only when there are zones at all: without any, everything stays.
            if (StudioZone.Any)
            {
                s_Lights.Filter(s_LightCounts);
                s_Emitters.Filter(s_EmitterCounts);
            }
        }

        internal static void ForCamera(Camera camera) { }

        /// <summary>
        /// Members and flags left from an earlier play session therefore do not carry over. Setting
        /// the frame to -1 forces the next SpritesThisFrame to rebuild, because -1 never matches a
        /// frame count.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            s_Lights.Clear();
            s_Occluders.Clear();
            s_Emitters.Clear();
            s_Unlits.Clear();
            s_Surfaces.Clear();
            s_Glass.Clear();
            s_BakeAreas.Clear();
            s_Sights.Clear();
            s_Zones.Clear();
            s_Stamps.Clear();
            Baking = false;
            s_SpritesFrame = -1;
        }

        internal static SpriteRenderer[] SpritesThisFrame()
        {
            // In edit mode this rebuilds on every call. In play mode only the first call of a
            // frame does the work, and later calls get the cached array.
            if (!Application.isPlaying || s_SpritesFrame != Time.frameCount)
            {
                s_SpritesFrame = Time.frameCount;
                s_Sprites = StudioFind.All<SpriteRenderer>();

                // With 100 sprites the buffer grows to 128 keys, and 129 sprites later grow it to
                // 256. Entries past the sprite count are stale, which is why the sort covers only
                // the first s_Sprites.Length.
                if (s_Keys.Length < s_Sprites.Length)
                    s_Keys = new long[Mathf.NextPowerOfTwo(s_Sprites.Length)];

                // Array.Sort moves each sprite along with its key. The sort is not stable, so
                // sprites with equal keys may come out in either order.
                for (int i = 0; i < s_Sprites.Length; i++)
                    s_Keys[i] = SortKey(
                        SortingLayer.GetLayerValueFromID(s_Sprites[i].sortingLayerID),
                        s_Sprites[i].sortingOrder);

                // By sorting layer, then by order in layer.
                Array.Sort(s_Keys, s_Sprites, 0, s_Sprites.Length);
            }
            // This same array goes to every caller in the frame, so writing into it changes what
            // the other callers see.
            return s_Sprites;
        }

        /// <summary>
        /// The layer value goes in the high 32 bits and the order is added below it. Layer 1 with
        /// order -5 gives 4294967291, which is above layer 0 with order 100, which gives 100. An
        /// int order never spans a full 2^32 step, so no order can move a sprite past another
        /// layer.
        /// </summary>
        internal static long SortKey(int layerValue, int order)
            => ((long)layerValue << 32) + order;
    }

    // One kind of Studio member: every member there is, and the view a render
    // pass uses, which Filter narrows until the next Unfilter or change.
    internal sealed class StudioMembers<T> where T : Component
    {
        bool m_Filtered;

        // Keep the members the predicate counts.
        internal void Filter(Predicate<T> counts)
        {
            // m_Kept is rebuilt from the full list each time, so the predicate never sees the
            // result of an earlier filter.
            List<T> all = Unfiltered;
            m_Kept.Clear();
            for (int i = 0; i < all.Count; i++)
                if (counts(all[i]))
                    m_Kept.Add(all[i]);
            m_Filtered = true;
        }

        internal void Unfilter() => m_Filtered = false;

        List<T> Unfiltered => All;

        internal List<T> View => m_Filtered ? m_Kept : All;

        internal readonly List<T> All = new List<T>();
        readonly List<T> m_Kept = new List<T>();

        /// <summary>
        /// Dropping the filter here means a new member is not left out of View, and a removed one
        /// is not left in, until the next Filter.
        /// </summary>
        internal void Add(T item) { All.Add(item); m_Filtered = false; }
        internal void Remove(T item) { All.Remove(item); m_Filtered = false; }

        internal List<T> OpenScenes() => All;

        /// <summary>
        /// m_Kept keeps its old entries, but with the filter off View no longer returns it, and the
        /// next Filter clears it first.
        /// </summary>
        internal void Clear()
        {
            All.Clear();
            m_Filtered = false;
        }
    }
}
