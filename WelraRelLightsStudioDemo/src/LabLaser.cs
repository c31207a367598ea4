using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// A beam between two ends, across an aisle: it catches the player only while they are revealed, as cameras do.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Laser")]
    public sealed class LabLaser : MonoBehaviour
    {
        public float width = 0.3f;

        /// <summary>Its two ends, from this object's position: where it runs from and to.</summary>
        public Vector2 a, b;

        private void Update()
        {
            var game = LabGame.Instance;
            // No test runs unless the player is revealed, so a dark probe walks straight through
            // the beam.
            if (game == null || !game.Playing || !game.player.Revealed) return;
            var origin = (Vector2)transform.position;
            var offset = game.player.Position - origin;
            var beam = b - a;
            // Projects the player onto the segment a–b, clamped to 0..1 so the ends act as end
            // points. a and b must differ, or the division is by zero.
            var along = Mathf.Clamp01(Vector2.Dot(offset - a, beam) / beam.sqrMagnitude);
            // width is the distance from the centre line, so the catching band is twice as wide:
            // 0.6 for the default 0.3.
            if (Vector2.Distance(offset, a + along * beam) < width)
                game.Alarm(game.player.LightOn
                    ? "The laser caught your light! Turn it off (F): lasers and cameras see only light."
                    : "The laser caught the core's glow! Lay the shadow orb on the beam: nothing is seen in its dark.");
        }
    }
}
