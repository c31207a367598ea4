using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio
{
    /// <summary>
    /// A region of a level: the lights and emitters that belong to it, listed or standing
    /// inside it, shine only while it is in view, and only inside it. Once a level has
    /// zones, a source that belongs to none shines only while some zone is in view.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent]
    [AddComponentMenu("2D Lights Studio/Studio Zone")]
    public sealed class StudioZone : MonoBehaviour
    {
        [Tooltip("Width and height of the zone in world units, centred on this object.")]
        public Vector2 size = new Vector2(20f, 12f);

        [Tooltip("Lights and emitters standing inside the rectangle belong to this zone, with those listed below.")]
        public bool takeInside = true;

        [Tooltip("Lights that belong to this zone wherever they stand: they shine only while it is in view, and only inside it.")]
        public StudioLight[] lights = new StudioLight[0];

        [Tooltip("Emitters that belong to this zone wherever they stand: they glow only while it is in view.")]
        public StudioEmitter[] emitters = new StudioEmitter[0];

        /// <summary>
        /// The area is axis-aligned: rotation and scale are ignored, and so is z.
        /// </summary>
        public Rect Area => new Rect((Vector2)transform.position - 0.5f * size, size);

        // Whether there are zones at all, the zones in the current view, and the box
        // they cover together: an empty box at the view's centre when none is in view.
        static readonly List<StudioZone> s_Visible = new List<StudioZone>();
        static bool s_Any;
        static Rect s_VisibleBounds;

        /// <summary>Whether a source of light is this zone's, by who holds it or where it stands.</summary>
        public bool Holds(Component source)
        {
            if (source == null)
                return false;
            if (source is StudioLight light && System.Array.IndexOf(lights, light) >= 0)
                return true;
            if (source is StudioEmitter emitter && System.Array.IndexOf(emitters, emitter) >= 0)
                return true;
            // Only the source's position is tested, so a light standing inside can reach past the
            // edge.
            return takeInside && Area.Contains(source.transform.position);
        }

        internal static bool Any => s_Any;
        internal static Rect VisibleBounds => s_VisibleBounds;

        /// <summary>Finds which of the zones a view overlaps, and the box they cover.</summary>
        internal static void ForView(List<StudioZone> zones, Rect view)
        {
            s_Visible.Clear();
            // This stays true with no zone in view, which is what turns off sources that belong to
            // no zone.
            s_Any = zones.Count > 0;
            bool first = true;
            for (int i = 0; i < zones.Count; i++)
            {
                var area = zones[i].Area;
                if (!area.Overlaps(view))
                    continue;
                s_Visible.Add(zones[i]);
                // The first zone in view replaces the box left from an earlier view instead of
                // joining it.
                s_VisibleBounds = first ? area : Union(s_VisibleBounds, area);
                first = false;
            }
            if (first)
                s_VisibleBounds = new Rect(view.center, Vector2.zero);
        }

        /// <summary>Whether a source of light counts for the current view: always when there
        /// are no zones; when it belongs to zones, only if one of them is in view, its bounds
        /// then the box of those in view; when it belongs to none, only if some zone is in
        /// view, its bounds then the box of all that are.</summary>
        internal static bool Counts(Component source, List<StudioZone> zones, out Rect bounds)
        {
            // ±1e7 world units stands for no limit while there are no zones.
            bounds = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
            if (!s_Any)
                return true;
            bool held = false, counts = false;
            for (int i = 0; i < zones.Count; i++)
                if (zones[i].Holds(source))
                {
                    held = true;
                    if (s_Visible.Contains(zones[i]))
                    {
                        bounds = counts ? Union(bounds, zones[i].Area) : zones[i].Area;
                        counts = true;
                    }
                }
            // A source in no zone is bounded by the box of every zone in view.
            if (!held)
            {
                bounds = s_VisibleBounds;
                return s_Visible.Count > 0;
            }
            return counts;
        }

        static Rect Union(Rect a, Rect b) =>
            Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));

        void OnEnable() => StudioRegistry.Enable(this);
        void OnDisable() => StudioRegistry.Disable(this);

        // Selected, the box is drawn brighter, with a line to each listed light or
        // emitter that stands outside it.
        void OnDrawGizmos()
        {
            var r = Area;
            Gizmos.color = new Color(0.55f, 0.8f, 1f, 0.35f);
            Gizmos.DrawWireCube(r.center, new Vector3(r.width, r.height, 0f));
        }

        void OnDrawGizmosSelected()
        {
            var r = Area;
            Gizmos.color = new Color(0.55f, 0.8f, 1f, 0.9f);
            Gizmos.DrawWireCube(r.center, new Vector3(r.width, r.height, 0f));
            Gizmos.color = new Color(0.55f, 0.8f, 1f, 0.5f);
            foreach (var light in lights)
                if (light != null && !r.Contains(light.transform.position))
                    Gizmos.DrawLine(r.center, light.transform.position);
            foreach (var emitter in emitters)
                if (emitter != null && !r.Contains(emitter.transform.position))
                    Gizmos.DrawLine(r.center, emitter.transform.position);
        }
    }
}
