using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Swaps an emitter stand between its lights and its point-light twins: the emitters'
    /// components turn off and the point lights turn on, driven by one value so the switch
    /// action can be a plain bool.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Emitter Compare")]
    public sealed class StandEmitterCompare : MonoBehaviour
    {
        [Tooltip("Point lights standing in for the emitters, off until Compare.")]
        public GameObject points;

        /// <summary>The swap action's value.</summary>
        public bool emittersToPoints
        {
            // Reads only the point lights, so with no points set this stays false even after being
            // set true.
            get => points != null && points.activeSelf;
            set
            {
                // Needs a StandRoot above. Inactive emitters are included.
                foreach (var emitter in GetComponentInParent<StandRoot>().GetComponentsInChildren<StudioEmitter>(true))
                    emitter.enabled = !value;
                if (points != null) points.SetActive(value);
            }
        }
    }
}
