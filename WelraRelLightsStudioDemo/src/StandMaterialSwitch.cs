using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Drives the stand's render materials through shader properties: a reveal on one
    /// renderer and a GI flag on another.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Material Switch")]
    public sealed class StandMaterialSwitch : MonoBehaviour
    {
        private static readonly int s_Hidden = Shader.PropertyToID("_RevealHidden");
        private static readonly int s_Shown = Shader.PropertyToID("_RevealShown");
        private static readonly int s_UseGI = Shader.PropertyToID("_UseGI");

        public Renderer revealed;
        public Renderer shaded;
        [Range(0f, 1f)] public float hiddenAt = 0.25f;
        [Range(0f, 1f)] public float shownAt = 0.55f;
        [Tooltip("Reveal is on when the stand opens.")]
        public bool revealOnStart = true;

        /// <summary>
        /// Applied once, when the stand opens, before the stand records its defaults.
        /// </summary>
        private void Awake() => reveal = revealOnStart;

        /// <summary>The reveal switch's action.</summary>
        public bool reveal
        {
            // Reading material gives each renderer its own copy, so the shared asset is untouched.
            // Off writes 0 to both, and equal values read as off. If hiddenAt equals shownAt,
            // reveal reads false even while on.
            get => revealed != null &&
                revealed.material.GetFloat(s_Hidden) != revealed.material.GetFloat(s_Shown);
            set
            {
                if (revealed == null) return;
                revealed.material.SetFloat(s_Hidden, value ? hiddenAt : 0f);
                revealed.material.SetFloat(s_Shown, value ? shownAt : 0f);
            }
        }

        /// <summary>The GI switch's action.</summary>
        public bool gi
        {
            // Anything above 0.5 counts as on.
            get => shaded != null && shaded.material.GetFloat(s_UseGI) > 0.5f;
            set { if (shaded != null) shaded.material.SetFloat(s_UseGI, value ? 1f : 0f); }
        }
    }
}
