using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Pull it and the tube stops buzzing, reaching straight into another object's own feature (its
    /// <see cref="StudioFlicker"/>).
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Lever")]
    public sealed class LabLever : LabThing
    {
        public LabStates states = new LabStates();

        /// <summary>Turned off while the lever is pulled, so the buzzing actually stops.</summary>
        public StudioFlicker[] flickers = new StudioFlicker[0];

        private bool m_On;

        public override void Use(LabPlayer player)
        {
            // Each use flips the lever. The states and the flickers follow the same flag, with the
            // flickers set to its inverse.
            m_On = !m_On;
            states.Set(m_On);
            foreach (var flicker in flickers)
                if (flicker != null) flicker.enabled = !m_On;
            LabGame.Instance.hud.Toast(m_On ? "Lever pulled: the tube burns steady (Studio Flicker off)." : "Lever back: the tube buzzes again (Flicker: Faulty).", LabHud.ToastKind.Info, 3f);
        }
    }
}
