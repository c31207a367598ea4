using UnityEngine;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Blends the stand's look volume's weight toward the current mood's profile, over a few
    /// seconds: a change of mood fades rather than jumps. A change to a different profile
    /// starts from weight 0.
    /// </summary>
    [RequireComponent(typeof(Volume))]
    [AddComponentMenu("2D Lights Studio/Demo/Stand Look Blend")]
    public sealed class StandLookBlend : MonoBehaviour, IStandReset
    {
        public VolumeProfile[] looks = new VolumeProfile[0];
        public string[] names = new string[0];
        [Tooltip("Seconds a change of mood takes.")]
        [Range(0f, 5f)] public float seconds = 1.5f;

        private Volume m_Volume;
        private float m_Target;
        private string m_Current = "Own";
        /// <summary>
        /// Fetched lazily, so mood can be set before Awake.
        /// </summary>
        private Volume Volume => m_Volume != null ? m_Volume : m_Volume = GetComponent<Volume>();

        /// <summary>The switch's value: "Own" runs the scene's own grade, a name one of the looks.</summary>
        public string mood
        {
            get => m_Current;
            set
            {
                var at = System.Array.IndexOf(names, value);
                // Any name not in names, "Own" included, fades the volume out.
                m_Current = at >= 0 ? value : "Own";
                if (at >= 0 && at < looks.Length)
                {
                    // Switching profiles mid-weight would snap the grade; hand over at weight 0.
                    if (Volume.weight > 0.01f && Volume.sharedProfile != looks[at]) Volume.weight = 0f;
                    Volume.sharedProfile = looks[at];
                    m_Target = 1f;
                }
                else
                    m_Target = 0f;
            }
        }

        /// <summary>The reset shortcut: the scene's own grade, switched off.</summary>
        public void ResetStand()
        {
            m_Current = "Own";
            m_Target = 0f;
            // Unlike a mood change, the weight drops at once, with no fade.
            Volume.weight = 0f;
        }

        private void Update()
        {
            // seconds 0 snaps in one frame. At 1.5 s and 60 fps each frame moves 0.011, so going
            // from 0 to 1 takes 1.5 s. It uses scaled time, so the blend stalls while timeScale is
            // 0.
            var step = seconds <= 0f ? 1f : Time.deltaTime / seconds;
            Volume.weight = Mathf.MoveTowards(Volume.weight, m_Target, step);
        }
    }
}
