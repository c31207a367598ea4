/*
 * Shows a looping flipbook on this object's sprite renderer, choosing the frame from the game
 * clock.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Flipbook sprites on the stand's own sprite renderer, by time.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    [AddComponentMenu("2D Lights Studio/Demo/Stand Frames")]
    public sealed class StandFrames : MonoBehaviour
    {
        public Sprite[] frames = new Sprite[0];
        [Min(0.5f)] public float framesPerSecond = 10f;

        private SpriteRenderer m_Renderer;

        private void Awake()
        {
            m_Renderer = GetComponent<SpriteRenderer>();
        }

        private void Update()
        {
            // Frame is floor(time × rate) mod count. At 10 fps and 2.35 s with 8 frames, that is
            // 23 mod 8, frame 7. Time.time follows the time scale.
            if (frames.Length > 0)
                m_Renderer.sprite = frames[(int)(Time.time * framesPerSecond) % frames.Length];
        }
    }
}
