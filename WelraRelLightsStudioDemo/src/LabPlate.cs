/*
 * On each physics step, checks a box of the plate's size for solid colliders on dynamic bodies of
 * at least minimumMass. It acts only when that state flips. It then sets its states, plays a sound
 * and a flash, and tells the game to open or close its door, unless the game is won.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Held down by any dynamic body heavy enough: while pressed, it opens its door.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Plate")]
    public sealed class LabPlate : MonoBehaviour
    {
        /// <summary>The plate's width and depth.</summary>
        public Vector2 size = new Vector2(1.2f, 1.2f);

        /// <summary>The lightest weight it counts.</summary>
        public float minimumMass = 0.5f;

        public string door;

        public LabStates states = new LabStates();

        /// <summary>
        /// Preallocated buffer: OverlapBox fills at most 16 colliders, and any further overlaps go
        /// unseen that step.
        /// </summary>
        private readonly Collider2D[] m_Hits = new Collider2D[16];

        private bool m_Pressed;

        private void FixedUpdate()
        {
            // Trigger colliders are left out, so only solid contact counts.
            var filter = new ContactFilter2D { useTriggers = false };
            var count = Physics2D.OverlapBox(transform.position, size, 0f, filter, m_Hits);
            var pressed = false;
            for (var i = 0; i < count; i++)
            {
                var body = m_Hits[i].attachedRigidbody;
                // One qualifying body is enough. With the default minimum, a mass of exactly 0.5
                // counts.
                if (body != null && body.bodyType == RigidbodyType2D.Dynamic && body.mass >= minimumMass) { pressed = true; break; }
            }
            var game = LabGame.Instance;
            // Edge-triggered: while the state holds, nothing is set again, so the door is told
            // once per change.
            if (pressed != m_Pressed)
            {
                m_Pressed = pressed;
                states.Set(pressed);
                LabFeedback.Play(pressed ? LabFeedback.Sound.Thud : LabFeedback.Sound.Click, pressed ? 0.9f : 1f);
                LabFeedback.Flash(transform.position, new Color(1f, 0.55f, 0.15f), pressed ? 6f : 2f, 2.5f, 0.4f);
                if (game != null && !game.Won) game.SetDoor(door, pressed);
            }
        }
    }
}
