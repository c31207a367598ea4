using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The bench's power strip: E switches its Studio Lights off and on together.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Switches")]
    public sealed class LabSwitches : LabThing
    {
        public StudioLight[] lights = new StudioLight[0];

        private int m_Step;

        public override void Use(LabPlayer player)
        {
            // A step of 0 means on and 1 means off, so the first press switches the lamps off.
            // Null entries are skipped.
            m_Step = (m_Step + 1) % 2;
            foreach (var light in lights)
                if (light != null) light.enabled = m_Step == 0;
            LabGame.Instance.hud.Toast(m_Step == 0 ? "Lamps on." : "Lamps off: only the glowing things light the room now.",
                LabHud.ToastKind.Info);
        }
    }
}
