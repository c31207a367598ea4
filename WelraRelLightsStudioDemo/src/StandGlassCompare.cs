using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>The glass stand's switch: turns every pane's tint off and back on.</summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Glass Compare")]
    public sealed class StandGlassCompare : MonoBehaviour
    {
        private bool m_Clear;

        /// <summary>True when the panes have stopped throwing their tint.</summary>
        public bool clear
        {
            get => m_Clear;
            set
            {
                m_Clear = value;
                // Panes are found anew on each set, inactive ones included. Needs a StandRoot
                // above.
                foreach (var glass in GetComponentInParent<StandRoot>().GetComponentsInChildren<StudioGlass>(true))
                    glass.enabled = !value;
            }
        }
    }
}
