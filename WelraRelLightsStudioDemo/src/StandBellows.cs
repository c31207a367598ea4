using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The stand's bellows: pressing it flares the hearth and squeezes the board, and the
    /// flare dies back over the next few seconds.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Bellows")]
    public sealed class StandBellows : MonoBehaviour, IStandReset
    {
        public StudioEmitter hearth;
        [Min(1f)] public float boost = 2.5f;
        [Tooltip("The bellows' moving board, squeezed with each pump.")]
        public Transform board;

        private float m_Heat;
        private Vector3 m_Scale;

        private void Awake()
        {
            if (board != null) m_Scale = board.localScale;
        }

        /// <summary>The hearth switch action.</summary>
        public void Pump() => m_Heat = 1f;

        /// <summary>One call back to rest.</summary>
        public void ResetStand() => m_Heat = 0f;

        private void Update()
        {
            // Heat falls 0.35 a second, so a full pump dies out in about 2.9 s.
            m_Heat = Mathf.MoveTowards(m_Heat, 0f, Time.deltaTime * 0.35f);
            // With boost 2.5 the scale is 2.5 at heat 1 and 1.75 at heat 0.5.
            if (hearth != null) hearth.intensityScale = 1f + (boost - 1f) * m_Heat;
            if (board != null)
            {
                // The squeeze runs only while heat is above 0.75, about the first 0.7 s. At heat 1
                // the board is 0.65 of its rest height.
                var pump = Mathf.Clamp01((m_Heat - 0.75f) * 4f);
                board.localScale = new Vector3(m_Scale.x, m_Scale.y * (1f - 0.35f * pump), m_Scale.z);
            }
        }
    }
}
