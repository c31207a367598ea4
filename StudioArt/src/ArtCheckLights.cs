using UnityEngine;

namespace StudioArt
{
    /// <summary>
    /// A character's own lights, placed by its art; the rig prefers these to the staging
    /// defaults. Positions are offsets from the subject.
    /// </summary>
    public sealed class ArtCheckLights : MonoBehaviour
    {
        /// <summary>
        /// World-unit offsets from the subject, not scaled by the view. Warm is ignored while the
        /// rig orbits.
        /// </summary>
        public Vector2 warm = new Vector2(-1.5f, .5f);
        public Vector2 red = new Vector2(-2.5f, -1.5f);
        public Vector2 teal = new Vector2(2.5f, .5f);
    }
}
