using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Spins its object round its middle at a steady rate.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Spin")]
    public sealed class StandSpin : MonoBehaviour
    {
        public float degreesPerSecond = 30.0f;

        void Update()
        {
            // Scaled by frame time so the rate holds at any frame rate; a negative rate turns the
            // other way.
            transform.Rotate(0, 0, degreesPerSecond * Time.deltaTime);
        }
    }
}
