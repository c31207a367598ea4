using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The sundial in the courtyard: E advances the day by three hours, and the Day-Night rig
    /// applies the new time.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Sundial")]
    public sealed class LabSundial : LabThing
    {
        public StudioDayNight day;

        private void Reset() { verb = "Turn the day"; }

        public override void Use(LabPlayer player)
        {
            if (day == null) return;
            // An eighth of a day is three hours. Repeat wraps 0.875 + 0.125 back to 0.
            day.time = Mathf.Repeat(day.time + 0.125f, 1f);
            day.Apply();
            // The % 24 is needed because a time just below 1 rounds to 24.
            var hour = Mathf.RoundToInt(day.time * 24f) % 24;
            LabGame.Instance.hud.Toast($"{hour:00}:00 in the courtyard.", LabHud.ToastKind.Info);
        }
    }
}
