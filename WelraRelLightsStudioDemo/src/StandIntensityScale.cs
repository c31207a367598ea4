using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Scales the stand's lights' <see cref="StudioLight.intensityScale"/> each frame, so
    /// panel sliders never touch <see cref="StudioLight.intensity"/>; 0 puts them out.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Intensity Scale")]
    public sealed class StandIntensityScale : MonoBehaviour, IStandReset
    {
        [Range(0f, 2f)] public float scale = 1f;

        private StudioLight[] m_Lights;

        /// <summary>One call back to rest.</summary>
        public void ResetStand() => scale = 1f;

        private void LateUpdate()
        {
            // Lights are collected once, inactive ones included. Lights added later are not
            // scaled.
            if (m_Lights == null) m_Lights = GetComponentInParent<StandRoot>().GetComponentsInChildren<StudioLight>(true);
            // A light with an active flicker has its current value multiplied by scale. Any other
            // light is set to scale outright, so its value cannot compound from frame to frame.
            foreach (var light in m_Lights)
                light.intensityScale = light.TryGetComponent(out StudioFlicker flicker) && flicker.isActiveAndEnabled
                    ? light.intensityScale * scale : scale;
        }
    }
}
