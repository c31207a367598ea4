using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    // The black in an orb light, as a mask: LabDarkness.Covers tells whether a
    // point lies within any of them.
    [AddComponentMenu("2D Lights Studio/Demo/Lab Darkness")]
    public sealed class LabDarkness : MonoBehaviour
    {
        [Tooltip("How far round the orb light is hidden, in world units: within its negative light's Range.")]
        public float radius = 2.2f;

        /// <summary>
        /// Only enabled ones are listed, so Covers ignores a disabled mask without checking.
        /// </summary>
        static readonly List<LabDarkness> s_All = new List<LabDarkness>();

        void OnEnable() { s_All.Add(this); }
        void OnDisable() { s_All.Remove(this); }

        public static bool Covers(Vector2 point)
        {
            foreach (var d in s_All)
            {
                float r = d.radius;
                // Squared distances avoid a square root. A point exactly at the radius counts as
                // covered.
                if (((Vector2)d.transform.position - point).sqrMagnitude <= r * r) return true;
            }
            // With no masks enabled, nothing is covered.
            return false;
        }
    }
}
