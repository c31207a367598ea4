using UnityEngine;

namespace WelraRel.LightsStudio
{
    // A bake's light, the part that outlives the session that made it: the
    // lightmaps of an area, cut into chunks, and the fingerprint of what went
    // in.
    public sealed class StudioBakedData : ScriptableObject
    {
        /// <summary>
        /// One chunk of the area, stored with the asset.
        /// </summary>
        [System.Serializable]
        public struct Chunk
        {
            [Tooltip("The part of the world this chunk covers.")]
            public Rect area;

            [Tooltip("The light over the chunk. Each channel holds the square root of the " +
                "light over Range.")]
            public Texture2D light;

            [Tooltip("The brightest light in the chunk, which the texture's 1 stands for.")]
            public float range;

            // Where the light over the chunk comes from, for normal maps: the red and
            // green channels hold the share of it that arrives along x and y, at 0.5
            // for none. A bake made before 2D Lights Studio had directions has none, and
            // then the light simply shades no normal map.
            [Tooltip("Where the light over the chunk comes from, for normal maps: red and " +
                "green hold the share of it that comes from one way, x and y, at 0.5 for " +
                "none. Empty in a bake made before 2D Lights Studio baked directions: that light " +
                "then shades no normal map.")]
            public Texture2D toward;

            // The light over the chunk without the direct light of the lamps
            // that Hybrid lighting draws live.
            [Tooltip("The light over the chunk without the direct light of its traced " +
                "lamps, which Hybrid lighting draws live: the sky, the bounce (the lamps' " +
                "too), emitters and the lights that live in the cascades. Encoded as Light. " +
                "Empty in a bake made before 2D Lights Studio had Hybrid lighting: rebake.")]
            public Texture2D indirect;

            [Tooltip("The brightest light of Indirect, which its 1 stands for.")]
            public float indirectRange;
        }

        /// <summary>
        /// Raising this makes HasData false for every bake of an older layout, so those bakes read
        /// as none.
        /// </summary>
        public const int CurrentVersion = 1;

        [Tooltip("Texels of baked light per world unit.")]
        public float texelsPerUnit;

        /// <summary>
        /// Compared against the scene's fingerprint to tell whether the bake is stale.
        /// </summary>
        [Tooltip("A fingerprint of everything that went into the bake. When the " +
            "scene's no longer matches, the bake is stale.")]
        public string hash;

        [Tooltip("What went into the bake, one line each: what it is and a " +
            "fingerprint of how it stood. Lets the editor say what changed since.")]
        public string[] sources = System.Array.Empty<string>();

        [Tooltip("The chunks, row by row.")]
        public Chunk[] chunks = System.Array.Empty<Chunk>();

        [Tooltip("The layout version this was baked with.")]
        public int version = CurrentVersion;
    }
}
