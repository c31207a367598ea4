/*
 * Groups the HUD's glyph textures into one serializable object.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>The showroom HUD's glyphs.</summary>
    [System.Serializable]
    public sealed class ShowroomGlyphs
    {
        /// <summary>
        /// Each field is public, so callers read and assign the textures directly.
        /// </summary>
        public Texture2D previous, next, list, reset, demo, gizmo, compare, copy, optimization, graph;
    }
}
