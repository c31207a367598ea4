using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>Turns the game object it's on, a little every moment.</summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Spin")]
    public sealed class LabSpin : MonoBehaviour
    {
        public float degreesPerSecond = 90f;

        private void Update()
        {
            // The rate is in degrees per second regardless of frame rate. A negative value turns
            // the other way.
            transform.Rotate(0f, 0f, degreesPerSecond * Time.deltaTime);
        }
    }
}
