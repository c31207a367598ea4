using UnityEngine;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Each use steps the room's volume on to its next look.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Moods")]
    public sealed class LabMoods : LabThing
    {
        public VolumeProfile[] looks = new VolumeProfile[0];

        public string[] names = new string[0];

        public Volume volume;

        private int m_At;

        private void Reset() => verb = "Change the mood";

        public override void Use(LabPlayer player)
        {
            if (volume == null || looks.Length == 0) return;
            // The index steps before it is shown, so the first use shows looks[1], not looks[0].
            // With three looks the order is 1, 2, 0, 1...
            m_At = (m_At + 1) % looks.Length;
            volume.profile = null; // drop any instanced copy so the shared look is the one shown
            volume.sharedProfile = looks[m_At];
            // names is read with the same index, so it needs at least as many entries as looks.
            LabGame.Instance.hud.Toast("Look: " + names[m_At] + ".", LabHud.ToastKind.Info, 3f);
        }
    }
}
