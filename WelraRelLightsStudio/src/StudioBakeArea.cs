using UnityEngine;

namespace WelraRel.LightsStudio
{
    // An area a light bake covers, and the bake it holds, centred on its
    // object.
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("2D Lights Studio/Studio Bake Area")]
    public sealed class StudioBakeArea : MonoBehaviour
    {
        [Tooltip("The baked light, made by the Bake button. Clear it to go back to none.")]
        public StudioBakedData data;

        [Tooltip("Width and height of the baked rectangle in world units, centred on this object.")]
        public Vector2 size = new Vector2(40, 24);

        [Tooltip("Texels of baked light per world unit. More keeps the edges of baked " +
            "shadows crisper and takes more memory: memory grows with its square.")]
        [Range(2, 64)] public float texelsPerUnit = 16;

        [Tooltip("The area is cut into square chunks of this many world units, each a " +
            "texture of its own. Smaller chunks suit levels far larger than the screen.")]
        [Min(4)] public float chunkSize = 32;

        [Tooltip("How many times light bounces during the bake. More fills deep " +
            "corners; each costs bake time only.")]
        [Range(1, 32)] public int bounces = 8;

        // An area takes part while its object is active.
        private void OnEnable() => StudioRegistry.Enable(this);
        private void OnDisable() => StudioRegistry.Disable(this);

        /// <summary>
        /// Centred on the object. Position (10, 5) and size (40, 24) give (-10, -7) to (30, 17).
        /// </summary>
        public Rect Area => new Rect((Vector2)transform.position - 0.5f * size, size);

        // Whether the area holds a bake of the current layout with chunks in it.
        public bool HasData =>
            data != null && data.version == StudioBakedData.CurrentVersion && data.chunks.Length > 0;

        // Whether every chunk with light also holds its indirect light.
        public bool HasIndirect
        {
            get
            {
                // Without a current bake there is nothing to hold indirect light.
                if (!HasData) return false;
                foreach (var chunk in data.chunks)
                {
                    // A chunk with no light needs no indirect light.
                    if (chunk.light != null && chunk.indirect == null) return false;
                }
                return true;
            }
        }

        // Whether a baked area overlaps the view. Hybrid lighting counts only
        // areas that hold the indirect light of every chunk.
        internal static bool Covers(Rect view, bool hybrid = false)
        {
            // Only areas that are enabled are in the registry.
            var areas = StudioRegistry.BakeAreas;
            for (var i = 0; i < areas.Count; i++)
            {
                if ((hybrid ? areas[i].HasIndirect : areas[i].HasData)
                    && areas[i].Area.Overlaps(view)) return true;
            }
            return false;
        }

        private void OnDrawGizmosSelected()
        {
            var a = Area;
            Gizmos.color = new Color(1f, 0.75f, 0.2f, 0.9f);
            Gizmos.DrawWireCube(a.center, new Vector3(a.width, a.height, 0));

            Gizmos.color = new Color(1f, 0.75f, 0.2f, 0.35f);
            // The same lower bound of 4 as chunkSize's Min.
            var step = Mathf.Max(4f, chunkSize);
            // The small tolerance keeps a line off the far edge when the size is a whole number of
            // steps.
            for (var x = a.xMin + step; x < a.xMax - 0.001f; x += step)
                Gizmos.DrawLine(new Vector3(x, a.yMin), new Vector3(x, a.yMax));
            for (var y = a.yMin + step; y < a.yMax - 0.001f; y += step)
                Gizmos.DrawLine(new Vector3(a.xMin, y), new Vector3(a.xMax, y));
        }
    }
}
