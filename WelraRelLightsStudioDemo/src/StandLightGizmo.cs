/*
 * Draws each active light's range and radius as circles, and each occluder's renderer bounds as a
 * box tinted by its height.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Draws the stand's lights as wire circles, range and radius, and the bounds of its
    /// occluders.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Light Gizmo")]
    public sealed class StandLightGizmo : MonoBehaviour, IStandGizmo
    {
        public StudioLight[] lights = new StudioLight[0];
        [Tooltip("Occluders whose bounds are drawn, brighter the taller they are.")]
        public StudioOccluder[] occluders = new StudioOccluder[0];

        public void DrawGizmo()
        {
            foreach (var light in lights)
            {
                // Missing, disabled or inactive lights draw nothing.
                if (light == null || !light.isActiveAndEnabled) continue;
                var at = (Vector2)light.transform.position;
                // The range circle is faint and smooth at 64 segments.
                ShowroomGizmos.DrawCircle(at, light.range,
                    new Color(1f, 0.75f, 0.25f, 0.35f), 64);
                // A floor of 0.05 keeps a zero radius visible.
                ShowroomGizmos.DrawCircle(at, Mathf.Max(0.05f, light.radius), ShowroomGizmos.Amber, 20);
            }

            foreach (var occluder in occluders)
            {
                // Occluders without a renderer have no bounds to draw and are skipped.
                if (occluder == null || !occluder.TryGetComponent(out Renderer renderer)) continue;
                var b = renderer.bounds;
                // Height 3 or more reaches full brightness. A height of 1.5 gives 0.5, so the
                // colour is (0.65, 0.8, 1).
                var tall = Mathf.Clamp01(occluder.height / 3f);
                ShowroomGizmos.DrawRect(new Rect(b.min, b.size),
                    new Color(0.3f + 0.7f * tall, 0.6f + 0.4f * tall, 1f, 0.8f));
            }
        }
    }
}
