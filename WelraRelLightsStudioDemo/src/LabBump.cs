using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    // Any body carrying this that hits hard enough gives the thud. No trigger
    // volume needed: this is how lobbing it about gets a response.
    [RequireComponent(typeof(Rigidbody2D))]
    [AddComponentMenu("2D Lights Studio/Demo/Lab Bump")]
    public sealed class LabBump : MonoBehaviour
    {
        // Lighter impacts are below some sound and collide many times a second.
        public float threshold = 0.9f;

        float m_Next;

        void OnCollisionEnter2D(Collision2D collision)
        {
            if (collision.relativeVelocity.magnitude < threshold || Time.time < m_Next) return;

            // One thud per body per 0.12s, so a landing that touches several times in quick
            // succession is heard once.
            m_Next = Time.time + 0.12f;

            // A heavier body is a duller, deeper thud.
            float mass = GetComponent<Rigidbody2D>().mass;
            // Mass 2 gives pitch 1.4 - 0.3 = 1.1. From mass 5.33 up it holds at 0.6.
            LabFeedback.Play(LabFeedback.Sound.Thud, Mathf.Clamp(1.4f - mass * 0.15f, 0.6f, 1.4f));
        }
    }
}
