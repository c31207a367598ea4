using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// A post's two drop shadows: the pole's shadow is cut to end where the head's square shadow begins.
    /// </summary>
    [ExecuteAlways]
    [AddComponentMenu("2D Lights Studio/Demo/Lab Post Shadow")]
    public sealed class LabPostShadow : MonoBehaviour
    {
        public StudioDropShadow head;
        public StudioDropShadow pole;

        [Tooltip("Half the width of the head's square silhouette, in world units.")]
        public float headHalf = 0.21f;

        /// <summary>
        /// The component runs always, so the fit also holds in edit mode.
        /// </summary>
        private void LateUpdate() => Fit();

        public void Fit()
        {
            if (head == null || pole == null) return;
            // The head is refreshed first, so Cast is current before the pole is cut to it.
            head.Refresh();
            Vector2 cast = head.Cast;
            var length = cast.magnitude;
            // This is where a ray from the square's centre leaves the square. For a cast of (1,
            // 1), length 1.414 gives an inset of 0.21 × 1.414 ≈ 0.30. For a cast of (2, 0), the
            // inset is 0.21.
            var inset = length > 0.0001f ? headHalf * length / Mathf.Max(Mathf.Abs(cast.x), Mathf.Abs(cast.y)) : 0f;
            pole.height = head.height;
            // Never negative, even when the cast is shorter than the inset.
            pole.maxLength = Mathf.Max(length - inset, 0f);
            pole.Refresh();
        }
    }
}
