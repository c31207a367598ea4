/*
 * Draws a bake area's outline and the chunk grid inside it through the showroom's gizmo helpers,
 * with the grid lines in a fainter copy of the outline colour.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>Draws a <see cref="StudioBakeArea"/> on its stand: the area and the chunk grid
    /// inside it.</summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Bake Gizmo")]
    public sealed class StandBakeGizmo : MonoBehaviour, IStandGizmo
    {
        public StudioBakeArea area;

        public void DrawGizmo()
        {
            if (area == null) return;
            var rect = area.Area;
            var color = new Color(1f, 0.85f, 0.3f, 0.8f);
            ShowroomGizmos.DrawRect(rect, color);
            // Grid lines start one chunk in from the min edge and stop before the max edge, so
            // they never overdraw the outline. For a width of 10 and a chunk size of 4, lines fall
            // at xMin+4 and xMin+8.
            for (var x = rect.xMin + area.chunkSize; x < rect.xMax; x += area.chunkSize)
                ShowroomGizmos.DrawLine(new Vector2(x, rect.yMin), new Vector2(x, rect.yMax), Faint(color));
            for (var y = rect.yMin + area.chunkSize; y < rect.yMax; y += area.chunkSize)
                ShowroomGizmos.DrawLine(new Vector2(rect.xMin, y), new Vector2(rect.xMax, y), Faint(color));
        }

        private static Color Faint(Color c) => new(c.r, c.g, c.b, 0.35f);
    }
}
