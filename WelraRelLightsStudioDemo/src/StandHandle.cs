using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Lets the visitor pick the stand's movable object up and put it down, by dragging:
    /// a press at the object starts carrying it, the pointer's world position is where it
    /// goes, releasing drops it. The stand drives the hold; this component says how to move.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Handle")]
    public sealed class StandHandle : MonoBehaviour, IStandReset
    {
        [Tooltip("How close to the object a press must be to pick it up, in world units.")]
        [Min(0.1f)] public float grabRadius = 0.6f;
        [Tooltip("Optional: the area it may move in, in the stand's local space; empty uses the safe zone.")]
        public Rect area;
        [Tooltip("Keeps the object at least this far inside the safe zone, for its glow and shadow.")]
        [Min(0f)] public float keepInside = 0.3f;

        private Vector3 m_Start;

        /// <summary>True while the visitor holds it.</summary>
        public bool Held { get; internal set; }

        private void Awake()
        {
            // The rest pose, in local space, taken before any drag.
            m_Start = transform.localPosition;
        }

        /// <summary>One call back to rest.</summary>
        public void ResetStand()
        {
            transform.localPosition = m_Start;
        }

        /// <summary>Carries it to a world position, held inside its area.</summary>
        internal void MoveTo(Vector2 world, StandRoot stand)
        {
            var safe = stand.Safe;
            // A width or height of zero or less leaves the stand's safe zone in use.
            if (area.width > 0 && area.height > 0)
            {
                // The area is in the stand's local space: bring it to world.
                var offset = (Vector2)stand.transform.position;
                // Only the stand's position shifts the area. Its rotation and scale are not
                // applied.
                safe = new Rect(area.position + offset, area.size);
            }
            // With keepInside 0.3 and a safe xMin of -5, x stays at -4.7 or more.
            world.x = Mathf.Clamp(world.x, safe.xMin + keepInside, safe.xMax - keepInside);
            world.y = Mathf.Clamp(world.y, safe.yMin + keepInside, safe.yMax - keepInside);
            // z is kept, so the drag moves the object only in the plane.
            transform.position = new Vector3(world.x, world.y, transform.position.z);
        }
    }
}
