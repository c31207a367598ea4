using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;

namespace WelraRel.LightsStudio
{
    // The shadow map of each shadow-casting light, kept from one frame to the
    // next, rebuilt only where something changed.
    //
    // The map is held on tiles of 64 texels each, so a light that moves a
    // little keeps the same tiles.
    //
    // Everything that can cast is noted each frame with its box; a box that
    // changed, appeared or went forgets the tiles of every kept map whose
    // shadow it may have touched.
    internal sealed class StudioShadowCache
    {
        // The texels a tile of the map takes.
        internal const int Tile = 64;

        // How many times its light's own map the texture may take over,
        // summed over every light. A tinted light is counted twice, like its
        // map.
        internal const int BudgetMaps = 16;

        // The least the budget is, in texels, however small the map.
        private const int LeastBudget = 4 << 20;

        // Tinting's map is a colour; a light that is not tinted takes the
        // scalar kind.
        private const GraphicsFormat TintedFormat = GraphicsFormat.R8G8B8A8_UNorm;

        private const int Grow = 64;

        // How many frames a light must look the same before its map is cast
        // and kept.
        internal const int StillFrames = 2;

        // How long a light may go unlit before even the bookkeeping goes.
        private const int ForgetAfter = 120;

        // How many texels past a light's reach changed geometry still forgets
        // the map.
        private const int Margin = 8;

        // Each light's kept map.
        private readonly Dictionary<StudioLight, Kept> m_Kept = new Dictionary<StudioLight, Kept>();

        // The renderers noted, each kept until the next frame decides
        // whether it changed.
        private readonly Dictionary<Object, Seen> m_Seen = new Dictionary<Object, Seen>();

        // The rectangles that changed this frame.
        private readonly List<Rect> m_Changed = new List<Rect>();

        // Scratch for dropping what stopped being noted.
        private readonly List<Object> m_Gone = new List<Object>();

        // Scratch for dropping what went unlit, so the dictionary is not
        // edited while it is read.
        private readonly List<StudioLight> m_Forgotten = new List<StudioLight>();

        // Scratch reused for the per-corner values, so a forget sweep
        // reallocates nothing.
        private float[] m_Left = new float[0];
        private float[] m_Right = new float[0];
        private float[] m_Far = new float[0];

        /// <summary>
        /// The frame Begin was last given. A Seen stamped with another frame was not noted this
        /// frame.
        /// </summary>
        private int m_Frame;
        /// <summary>
        /// The sum of cost over every kept map that holds a texture. Drop takes a map's share back
        /// out.
        /// </summary>
        private int m_Texels;
        /// <summary>
        /// Static, so one table of tilemap edits is shared by every cache.
        /// </summary>
        private static readonly Dictionary<GameObject, int> s_TileEdits = new Dictionary<GameObject, int>();

        // Counts the edits of every tilemap as they happen.
        static StudioShadowCache()
        {
            static void CountEdit(Tilemap tilemap, Tilemap.SyncTile[] _)
            {
                // Entries for tilemaps that were since destroyed are dropped
                // once the table is worth the sweep, or the key would keep
                // their GameObject alive for the rest of the session.
                if (s_TileEdits.Count > 256 && !s_TileEdits.ContainsKey(tilemap.gameObject))
                {
                    // Collected first and removed after, since the table cannot be edited while it
                    // is enumerated.
                    s_Destroyed.Clear();
                    foreach (var key in s_TileEdits.Keys)
                    {
                        // Unity's equality reads a destroyed GameObject as null.
                        if (key == null) s_Destroyed.Add(key);
                    }
                    foreach (var key in s_Destroyed) s_TileEdits.Remove(key);
                }
                // A tilemap not yet counted reads 0, so its first edit counts 1.
                s_TileEdits.TryGetValue(tilemap.gameObject, out var edits);
                s_TileEdits[tilemap.gameObject] = edits + 1;
            }
            // The static constructor runs once, so this handler is added once however many caches
            // there are.
            Tilemap.tilemapTileChanged += CountEdit;
        }

        /// <summary>
        /// Scratch for the sweep, static because the handler is static.
        /// </summary>
        private static readonly List<GameObject> s_Destroyed = new List<GameObject>();

        // How many edits a tilemap has drawn.
        internal static int TileEdits(GameObject owner) =>
            s_TileEdits.TryGetValue(owner, out var edits) ? edits : 0;

        // The texels the kept maps take, against the budget.
        internal int Texels => m_Texels;

        /// <summary>
        /// What the cache knew of a body when it was last noted. This is a struct, so every change
        /// must be stored back into m_Seen.
        /// </summary>
        private struct Seen
        {
            public int signature;
            public Rect box;
            public int frame;

            // Whether the renderer's shape can change without its signature
            // saying so - particles, skinned meshes and sprite skins - so it
            // counts as changed every frame.
            public bool always;
        }

        // What keeps one light's map: where it covers, and what made it.
        private sealed class Kept
        {
            // The texture of this light's map. Released when the texture is
            // rebuilt, or the light goes.
            public RTHandle texture;

            // What the held map was keyed on.
            public int key;

            // The light's reach, on tiles.
            public RectInt whole;

            // What the texture covers, on tiles.
            public RectInt area;

            // The map the light last asked for.
            public RectInt map;

            // The world size of a texel.
            public float texel;

            // Which tiles of the area already hold the light's shadow.
            public bool[] valid;

            // Which of those were clipped by the map when cast.
            public bool[] partial;

            // The lamp the held map was cast for and how far its reach went.
            public Vector2 lamp;
            public float lampReach;

            // How many frames the light has looked the same.
            public int still;

            // How many frames the map has stayed the same.
            public int mapStill;

            // Which frame this light last lit, for giving the bookkeeping up
            // once the light lets go.
            public int used;

            // Which format the map is held in: a plain scalar, or a colour
            // map for a tinted light.
            public bool tinted;
            public GraphicsFormat format;

            // What the map costs against the budget: one to a texel of a
            // scalar, two to a texel of a colour map.
            public int cost;
        }

        /// <summary>
        /// Call this before any Note of the frame. It stamps the frame and clears the changed
        /// rectangles, so a sweep forgets only this frame's changes.
        /// </summary>
        public void Begin(int frame)
        {
            m_Frame = frame;
            m_Changed.Clear();
        }

        // Notes a body's box and signature this frame; what it left and what
        // it took, where it changed or is new, is added to the changed
        // rectangles.
        public void Note(Object owner, Renderer target, int signature, Bounds bounds)
        {
            // The box's z is dropped; only x and y count.
            var now = new Rect(bounds.min, bounds.size);
            if (m_Seen.TryGetValue(owner, out var seen))
            {
                // A body marked always adds its rectangles every frame, even when its signature is
                // unchanged.
                if (seen.always || seen.signature != signature)
                {
                    // What a body left is not gone yet: its shadow still
                    // sits there until the map is rebuilt without it.
                    if (seen.box.Overlaps(now))
                    {
                        // Overlapping boxes merge into one. A box at (0,0)-(2,2) that moved to
                        // (1,0)-(3,2) forgets (0,0)-(3,2).
                        m_Changed.Add(Rect.MinMaxRect(
                            Mathf.Min(seen.box.xMin, now.xMin), Mathf.Min(seen.box.yMin, now.yMin),
                            Mathf.Max(seen.box.xMax, now.xMax), Mathf.Max(seen.box.yMax, now.yMax)));
                    }
                    else
                    {
                        // Boxes apart stay apart, so the gap between them is not forgotten.
                        m_Changed.Add(seen.box);
                        m_Changed.Add(now);
                    }
                }
            }
            else
            {
                // Decided once, when the body is first noted. SpriteSkin is looked up by name,
                // which needs no reference to its type.
                seen.always = target is ParticleSystemRenderer or SkinnedMeshRenderer
                    || target != null && target.GetComponent("SpriteSkin") != null;
                // A new body's shadow is in no kept map yet, so its whole box counts as changed.
                m_Changed.Add(now);
            }
            seen.signature = signature;
            seen.box = now;
            seen.frame = m_Frame;
            // The struct copy is written back, or the new box and frame would be lost.
            m_Seen[owner] = seen;
        }

        /// <summary>
        /// Call this after every Note of the frame. Anything not noted this frame is taken as gone,
        /// and its last box is forgotten.
        /// </summary>
        public void EndNotes()
        {
            m_Gone.Clear();
            foreach (var pair in m_Seen)
            {
                if (pair.Value.frame != m_Frame)
                {
                    m_Changed.Add(pair.Value.box);
                    m_Gone.Add(pair.Key);
                }
            }
            // Removed after the loop, since the dictionary cannot be edited while it is
            // enumerated.
            foreach (var key in m_Gone) m_Seen.Remove(key);

            if (m_Changed.Count == 0) return;
            foreach (var kept in m_Kept.Values)
            {
                // A light that holds no texture has no tiles to forget.
                if (kept.valid == null) continue;
                foreach (var rect in m_Changed) Forget(kept, rect);
            }
        }

        // Prepares a light's map for this frame: its texture and area, and
        // in build the runs of tiles still to cast. False where the light is
        // not cast this frame.
        public bool For(StudioLight light, int key, bool tinted, RectInt reach,
            float texel, Vector2 lamp, float lampReach, RectInt map,
            List<Vector4> build, out RTHandle texture, out RectInt area)
        {
            // The out values are set before the first return, so every false return leaves them
            // empty.
            texture = null;
            area = default;

            if (!m_Kept.TryGetValue(light, out var kept))
            {
                // ~key never equals key (5 gives -6), so a new light's first frame never counts as
                // the same lamp, and still starts at 0.
                kept = new Kept { key = ~key };
                m_Kept.Add(light, kept);
            }

            // The reach on tiles, so a small move changes nothing.
            var whole = OnTiles(reach);
            // The reach is compared on whole tiles, but texel, lamp and reach are compared as
            // exact floats, so any change in them counts.
            bool sameLamp = kept.whole.Equals(whole) && kept.texel == texel && kept.key == key
                && kept.lamp == lamp && kept.lampReach == lampReach
                && kept.tinted == tinted;
            kept.still = sameLamp ? kept.still + 1 : 0;
            // Stamped even when nothing is cast, so a light that keeps asking is never forgotten.
            kept.used = m_Frame;
            if (!sameLamp)
            {
                kept.key = key;
                kept.whole = whole;
                kept.texel = texel;
                kept.lamp = lamp;
                kept.lampReach = lampReach;
                kept.tinted = tinted;
                // The texture and its arrays stay; only which tiles are valid is cleared.
                Invalidate(kept);
            }

            bool sameMap = kept.map.Equals(map);
            kept.mapStill = sameMap ? kept.mapStill + 1 : 0;
            // A moved map keeps only the tiles that were cast whole.
            if (!sameMap)
            {
                if (kept.valid != null)
                {
                    for (var k = 0; k < kept.valid.Length; k++)
                    {
                        // A partial tile was cut by the old map, so it may lack shadow the new map
                        // shows.
                        kept.valid[k] = kept.valid[k] && !kept.partial[k];
                    }
                }
                kept.map = map;
            }

            // Whether the lamp's whole circle lies inside the map.
            var at = lamp / texel;
            // The reach in texels, plus one texel of slack. A reach of 10 at texel 0.5 gives 21.
            var far = lampReach / texel + 1f;
            var clear = (at.x - far >= map.xMin) && (at.x + far <= map.xMax)
                && (at.y - far >= map.yMin) && (at.y + far <= map.yMax);

            // A light is cast only once it has stood still, and, where the
            // map clips its circle, once the map has too.
            if (kept.still < StillFrames || !clear && kept.mapStill < StillFrames)
            {
                // Nothing is cast and the texture is left as it is while the light settles.
                return false;
            }

            // The part of the reach the map shows. It is empty when the light lies wholly off the
            // map.
            var shown = Overlap(whole, map);
            if (shown.width <= 0 || shown.height <= 0) return false;

            var wanted = OnTiles(shown);

            // The kept texture stays while it holds the area and its format.
            bool rebuilt = kept.texture == null || !Holds(kept.area, wanted)
                || kept.format != (tinted ? TintedFormat : StudioFormats.Scalar);
            if (rebuilt)
            {
                // A tile of room around the map, so a panning camera finds
                // its room already cast.
                var cover = OnTiles(Overlap(
                    whole, new RectInt(map.xMin - Tile, map.yMin - Tile, map.width + 2 * Tile, map.height + 2 * Tile)));

                // The cost this light already holds, handed back when its texture is replaced.
                int took = kept.texture != null ? kept.cost : 0;
                int asks = cover.width * cover.height * Weight(tinted);
                // The budget is 16 maps of this size, never less than 4 << 20 texels. A 1920x1080
                // map allows 33,177,600.
                if (m_Texels - took + asks > Mathf.Max(BudgetMaps * map.width * map.height, LeastBudget))
                {
                    // A light that will not fit drops the one it held.
                    Drop(kept);
                    return false;
                }

                // Set before the descriptor, which takes its format.
                kept.format = tinted ? TintedFormat : StudioFormats.Scalar;
                var sized = new RenderTextureDescriptor(cover.width, cover.height, kept.format, 0);
                RenderingUtils.ReAllocateHandleIfNeeded(
                    ref kept.texture, sized, FilterMode.Point, TextureWrapMode.Clamp, 1, 0f, "_LightsStudioShadowCache");
                // The budget is charged only the difference from the texture this replaces.
                m_Texels += asks - took;
                kept.cost = asks;
                kept.area = cover;

                // The cover sits on whole tiles, so both divisions are exact. A 320x192 cover
                // gives 5 x 3 = 15 tiles.
                var count = kept.area.width / Tile * (kept.area.height / Tile);
                // New arrays leave every tile unset, since nothing carries over from the old
                // texture.
                kept.valid = new bool[count];
                kept.partial = new bool[count];
            }

            // Every tile the map touches that holds no shadow yet is cast,
            // row by row, in runs.
            int tilesWide = kept.area.width / Tile;
            // The number of tile rows.
            int tilesHigh = kept.area.height / Tile;
            for (int row = 0; row < tilesHigh; row++)
            {
                int run = -1;
                // The extra step past the last column closes a run that reaches the right edge.
                for (int column = 0; column <= tilesWide; column++)
                {
                    bool need = false;
                    if (column < tilesWide)
                    {
                        int x = kept.area.xMin + column * Tile;
                        int y = kept.area.yMin + row * Tile;
                        // A tile must overlap the map by more than an edge, and hold no shadow
                        // yet.
                        need = x < map.xMax && x + Tile > map.xMin && y < map.yMax && y + Tile > map.yMin
                            && !kept.valid[row * tilesWide + column];
                        if (need)
                        {
                            // It is marked held now, so the caller is to cast every run in build
                            // this frame.
                            kept.valid[row * tilesWide + column] = true;
                            // A tile the map cuts, or cast while the map
                            // clips the circle, is partial.
                            kept.partial[row * tilesWide + column] = !clear || x < map.xMin || x + Tile > map.xMax
                                || y < map.yMin || y + Tile > map.yMax;
                        }
                    }
                    // Tiles 1 and 2 of row 0 make the run (64, 0, 192, 64).
                    if (need && run < 0) run = column;
                    else if (!need && run >= 0)
                    {
                        // A run of tiles to cast, in the texture's texels.
                        build.Add(new Vector4(run * Tile, row * Tile, column * Tile, (row + 1) * Tile));
                        run = -1;
                    }
                }
            }

            texture = kept.texture;
            area = kept.area;
            return true;
        }

        /// <summary>
        /// Forgets every tile but keeps the texture and its cost.
        /// </summary>
        private static void Invalidate(Kept kept)
        {
            if (kept.valid != null) System.Array.Clear(kept.valid, 0, kept.valid.Length);
        }

        // Two for a colour map, whose texels take twice a scalar's.
        private static int Weight(bool tinted) => tinted ? 2 : 1;

        /// <summary>
        /// A width or height that misses comes out 0 rather than negative.
        /// </summary>
        private static RectInt Overlap(RectInt a, RectInt b)
        {
            int left = Mathf.Max(a.xMin, b.xMin);
            int bottom = Mathf.Max(a.yMin, b.yMin);
            return new RectInt(left, bottom,
                Mathf.Max(0, Mathf.Min(a.xMax, b.xMax) - left), Mathf.Max(0, Mathf.Min(a.yMax, b.yMax) - bottom));
        }

        /// <summary>
        /// Edges may coincide.
        /// </summary>
        private static bool Holds(RectInt outer, RectInt inner) =>
            outer.xMin <= inner.xMin && outer.yMin <= inner.yMin
            && outer.xMax >= inner.xMax && outer.yMax >= inner.yMax;

        /// <summary>
        /// Drops lights that have not lit for over ForgetAfter frames, or whose key reads as null.
        /// A light last used at frame 10 goes at frame 131.
        /// </summary>
        public void Forget()
        {
            m_Forgotten.Clear();
            foreach (var pair in m_Kept)
            {
                if (m_Frame - pair.Value.used > ForgetAfter || pair.Key == null) m_Forgotten.Add(pair.Key);
            }
            foreach (var light in m_Forgotten)
            {
                // Dropped after the loop, since m_Kept cannot be edited while it is enumerated.
                Drop(m_Kept[light]);
                m_Kept.Remove(light);
            }
        }

        // Called when the scene or area goes.
        public void Release()
        {
            foreach (var kept in m_Kept.Values) Drop(kept);
            m_Kept.Clear();
            // With m_Seen cleared, every body noted next counts as new.
            m_Seen.Clear();
            m_Changed.Clear();
            m_Texels = 0;
        }

        /// <summary>
        /// The entry stays in m_Kept. With no texture, the next For that casts builds a new one.
        /// </summary>
        private void Drop(Kept kept)
        {
            if (kept.texture != null)
            {
                // Cost is taken back only where a texture is held, so dropping twice takes
                // nothing.
                m_Texels -= kept.cost;
                kept.cost = 0;
                kept.texture.Release();
                kept.texture = null;
            }
            // A null valid makes EndNotes skip this light.
            kept.valid = null;
            kept.partial = null;
            kept.area = default;
        }

        // Grows an area outwards to whole tiles.
        internal static RectInt OnTiles(RectInt area)
        {
            // Floor and ceiling work outward on negative values too. (10, -5, 100, 20) becomes (0,
            // -64, 128, 128).
            int left = Mathf.FloorToInt(area.xMin / (float)Tile) * Tile;
            int bottom = Mathf.FloorToInt(area.yMin / (float)Tile) * Tile;
            int right = Mathf.CeilToInt(area.xMax / (float)Tile) * Tile;
            int top = Mathf.CeilToInt(area.yMax / (float)Tile) * Tile;
            return new RectInt(left, bottom, right - left, top - bottom);
        }

        // Forgets the tiles of a kept map that a changed rectangle, grown by
        // the lamp's reach and the margin, may shadow: those inside the wedge
        // it throws from the lamp and not wholly nearer the lamp than it.
        private void Forget(Kept kept, Rect changed)
        {
            // The kept area is in texels; the lamp and the changed rectangle are in world units.
            float texel = kept.texel;
            // The lamp's reach and Margin texels are added on every side.
            float pad = kept.lampReach + Margin * texel;
            float tileSize = Tile * texel;
            var covered = new Rect(kept.area.xMin * texel, kept.area.yMin * texel,
                kept.area.width * texel, kept.area.height * texel);
            var grown = Rect.MinMaxRect(changed.xMin - pad, changed.yMin - pad, changed.xMax + pad, changed.yMax + pad);
            var lamp = kept.lamp;
            var span = Rect.MinMaxRect(
                Mathf.Min(covered.xMin, lamp.x), Mathf.Min(covered.yMin, lamp.y),
                Mathf.Max(covered.xMax, lamp.x), Mathf.Max(covered.yMax, lamp.y));
            // A change that reaches neither the area nor the lamp forgets nothing.
            if (!grown.Overlaps(span)) return;

            int tilesWide = kept.area.width / Tile;
            int tilesHigh = kept.area.height / Tile;
            // From inside the grown rectangle the wedge has no edges, so every tile is forgotten.
            if (grown.Contains(lamp))
            {
                System.Array.Clear(kept.valid, 0, kept.valid.Length);
                return;
            }

            // The corners furthest round either way, seen from the lamp,
            // are the edges of the wedge.
            var toward = grown.center - lamp;
            var leftEdge = Vector2.zero;
            var rightEdge = Vector2.zero;
            float least = float.MaxValue;
            float most = float.MinValue;
            for (int corner = 0; corner < 4; corner++)
            {
                var to = new Vector2((corner & 1) == 0 ? grown.xMin : grown.xMax,
                    (corner & 2) == 0 ? grown.yMin : grown.yMax) - lamp;
                // The signed angle from the centre's direction to the corner, from atan2(cross,
                // dot). It lies within ±π.
                float angle = Mathf.Atan2(toward.x * to.y - toward.y * to.x, Vector2.Dot(toward, to));
                if (angle < least)
                {
                    least = angle;
                    leftEdge = to;
                }
                if (angle > most)
                {
                    most = angle;
                    rightEdge = to;
                }
            }
            // The distance from the lamp to the nearest point of the grown rectangle. A tile
            // wholly nearer than this lies before the change.
            float near = Vector2.Distance(lamp, new Vector2(
                Mathf.Clamp(lamp.x, grown.xMin, grown.xMax), Mathf.Clamp(lamp.y, grown.yMin, grown.yMax)));

            // One value for each corner of the tile grid. The arrays only grow, and are reused.
            int corners = (tilesWide + 1) * (tilesHigh + 1);
            if (m_Left.Length < corners)
            {
                m_Left = new float[corners];
                m_Right = new float[corners];
                m_Far = new float[corners];
            }
            for (int row = 0; row <= tilesHigh; row++)
            {
                for (int column = 0; column <= tilesWide; column++)
                {
                    var to = new Vector2(covered.xMin + column * tileSize, covered.yMin + row * tileSize) - lamp;
                    int index = row * (tilesWide + 1) + column;
                    // Negative where the corner lies outside the wedge's left edge; m_Right below
                    // is negative outside the right edge.
                    m_Left[index] = leftEdge.x * to.y - leftEdge.y * to.x;
                    m_Right[index] = to.x * rightEdge.y - to.y * rightEdge.x;
                    m_Far[index] = to.magnitude;
                }
            }
            for (int row = 0; row < tilesHigh; row++)
            {
                for (int column = 0; column < tilesWide; column++)
                {
                    int tile = row * tilesWide + column;
                    if (!kept.valid[tile]) continue;
                    int a = row * (tilesWide + 1) + column;
                    int b = a + 1;
                    int c = a + tilesWide + 1;
                    int d = c + 1;
                    // A tile keeps its shadow only when all four corners lie past the same edge,
                    // or all lie nearer than near. A tile across an edge is forgotten.
                    bool outside = m_Left[a] < 0f && m_Left[b] < 0f && m_Left[c] < 0f && m_Left[d] < 0f
                        || m_Right[a] < 0f && m_Right[b] < 0f && m_Right[c] < 0f && m_Right[d] < 0f
                        || Mathf.Max(Mathf.Max(m_Far[a], m_Far[b]), Mathf.Max(m_Far[c], m_Far[d])) < near;
                    if (!outside) kept.valid[tile] = false;
                }
            }
        }
    }
}
