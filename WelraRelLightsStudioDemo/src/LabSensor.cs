using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The sensor next to the reactor door: a Studio Probe reads how lit it is,
    /// a Lights Studio Drawing swaps between a dark face and a shining one,
    /// and the light next to it goes from red to green as it sees more of your lamp.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Sensor")]
    public sealed class LabSensor : MonoBehaviour
    {
        [Tooltip("Its two drawings: waiting (red lamps, dark cells) and lit (green lamps, shining cells).")]
        public LabStates states = new LabStates();
        public StudioProbe probe;
        public StudioLight glow;

        /// <summary>The door it opens, by name.</summary>
        public string door;

        private bool m_Shown;
        /// <summary>
        /// Negative means never tripped, so the check below adds no burst before the first trip.
        /// </summary>
        private float m_TrippedAt = -1f;

        // The lamp beside the sensor: the waiting colour and the lit colour.
        private static readonly Color WaitingGlow = new Color(1f, 0.3f, 0.22f);
        private static readonly Color SeeingGlow = new Color(0.45f, 1f, 0.5f);
        private float m_GlowBase = 2.2f;

        private void Awake()
        {
            // The inspector's intensity becomes the base, once: Update overwrites glow.intensity
            // every frame, and the room may be left and entered again mid-burst.
            if (glow != null) m_GlowBase = glow.intensity;
        }

        private void OnEnable()
        {
            // The knock comes from Studio Probe's On Lit.
            if (probe != null) probe.onLit.AddListener(Lit);
        }

        private void OnDisable()
        {
            if (probe != null) probe.onLit.RemoveListener(Lit);
        }

        private void Update()
        {
            if (probe == null) return;
            var game = LabGame.Instance;
            var open = game != null && game.DoorOpen(door);
            // The drawing is swapped only when the door state changes, not every frame.
            if (open != m_Shown) { m_Shown = open; states.Set(open); }
            // An open door pins the level at 1. Otherwise the level is the reading as a fraction
            // of litAbove, and Max keeps a zero litAbove from dividing by zero. For example, a
            // brightness of 0.3 against a litAbove of 0.6 gives 0.5.
            var level = open ? 1f : probe.HasReading ? Mathf.Clamp01(probe.Brightness / Mathf.Max(probe.litAbove, 0.001f)) : 0f;
            if (glow != null)
            {
                // Squaring the level keeps the lamp reddish until it is nearly lit: a level of 0.5
                // moves it only 0.25 of the way to green.
                glow.color = Color.Lerp(WaitingGlow, SeeingGlow, level * level);
                // A short burst of brightness right after it trips, fading away.
                var since = Time.time - m_TrippedAt;
                // Just after a trip the intensity is 5 times the base. One second later 4·e^-3 is
                // about 0.2, so it is back to about 1.2 times.
                glow.intensity = m_GlowBase * (1f + (m_TrippedAt > 0f ? 4f * Mathf.Exp(-since * 3f) : 0f));
            }
            if (game != null && game.hud != null)
                game.hud.Tag(transform, open
                    ? "LIGHT SENSOR · lit, door open"
                    : $"LIGHT SENSOR · light {Mathf.RoundToInt(level * 100f)}% · shine your lamp on it (F)",
                    open);
        }

        /// <summary>It's lit: opens its door, once.</summary>
        private void Lit()
        {
            var game = LabGame.Instance;
            // On Lit may fire again, but a door that is already open stops everything after this,
            // so the effects run once.
            if (game == null || game.DoorOpen(door)) return;
            game.SetDoor(door, true);
            LabFeedback.Play(LabFeedback.Sound.Chime, 1.2f);
            LabFeedback.Flash(transform.position, new Color(0.5f, 1f, 0.5f),
                range: 16f, intensity: 5f, seconds: 1.1f);
            LabFeedback.Punch(transform, 0.3f, 0.5f);
            m_TrippedAt = Time.time;
            game.hud.Toast("The sensor is lit: the reactor door opens (Studio Probe, On Lit).", LabHud.ToastKind.Good);
        }
    }
}
