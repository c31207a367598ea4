using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Drives the museum's lamps off its day/night clock: the lamps light toward night and
    /// go out toward midday, their glows fading with them.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Night Lamps")]
    public sealed class StandNightLamps : MonoBehaviour
    {
        public StudioLight[] lamps = new StudioLight[0];
        [Tooltip("Glowing parts of the lamps, shown only while they are lit.")]
        public SpriteRenderer[] glows = new SpriteRenderer[0];
        public StudioDayNight dayNight;

        private void LateUpdate()
        {
            if (dayNight == null) return;
            var time = dayNight.time;
            // Full day runs from 0.28 to 0.72 and full night is below 0.22 and above 0.78, with
            // ramps of 0.06 between. Time 0.25 gives day 0.5.
            var day = Mathf.Clamp01(Mathf.Min(time - 0.22f, 0.78f - time) / 0.06f);
            var night = 1f - day;
            foreach (var lamp in lamps) lamp.intensityScale = night;
            // Glows keep a floor of 0.25 by day. At night 0.5 the alpha is 0.625.
            foreach (var glow in glows) glow.color = new Color(1f, 1f, 1f, 0.25f + 0.75f * night);
        }
    }
}
