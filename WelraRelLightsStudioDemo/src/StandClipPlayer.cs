using System.Collections;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>Plays a stand's authored clip once, from its rest pose, for a set time,
    /// and then hands it back at rest.</summary>
    [RequireComponent(typeof(Animator))]
    [AddComponentMenu("2D Lights Studio/Demo/Stand Clip Player")]
    public sealed class StandClipPlayer : MonoBehaviour, IStandReset
    {
        [Min(0.1f)] public float seconds = 5f;

        private Animator m_Animator;
        private StudioLight m_Light;
        private float m_Intensity;
        private Coroutine m_Running;

        private void Awake()
        {
            m_Animator = GetComponent<Animator>();
            m_Light = GetComponent<StudioLight>();
            // Kept so ResetStand can undo whatever intensity the clip leaves behind.
            m_Intensity = m_Light != null ? m_Light.intensity : 0;
            // Off until Play, so the clip never runs on its own.
            m_Animator.enabled = false;
        }

        /// <summary>The play action's call.</summary>
        public void Play()
        {
            // A second Play restarts the clip rather than running two at once.
            if (m_Running != null) StopCoroutine(m_Running);
            m_Running = StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            m_Animator.enabled = true;
            m_Animator.Play(0, 0, 0f);
            // Uses scaled time: while Time.timeScale is 0 the wait does not end.
            yield return new WaitForSeconds(seconds);

            // Hand it back: the animator stops and the light's own intensity returns.
            ResetStand();
        }

        /// <summary>One call back to rest.</summary>
        public void ResetStand()
        {
            if (m_Running != null) StopCoroutine(m_Running);
            m_Running = null;
            if (m_Animator != null) m_Animator.enabled = false;
            if (m_Light != null) m_Light.intensity = m_Intensity;
        }
    }
}
