/*
 * Flattens every occluder under the stand root by zeroing its height and lift, keeping the old
 * values in a parallel array so that switching off puts them back.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Flattens every occluder on the stand, and puts their values back: the panel's switch.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Flatten")]
    public sealed class StandFlatten : MonoBehaviour
    {
        private StudioOccluder[] m_Occluders;
        private Vector2[] m_Kept;

        /// <summary>The flatten switch's action.</summary>
        public bool flat
        {
            // Being flat is marked by the saved array alone.
            get => m_Kept != null;
            set
            {
                // Setting the same value twice does nothing, so a second flatten cannot save the
                // zeros over the real values.
                if (value == flat) return;
                if (value)
                {
                    m_Occluders = GetComponentInParent<StandRoot>().GetComponentsInChildren<StudioOccluder>(true);
                    m_Kept = new Vector2[m_Occluders.Length];
                    for (var i = 0; i < m_Occluders.Length; i++)
                    {
                        // Height is saved in x and lift in y.
                        m_Kept[i] = new Vector2(m_Occluders[i].height, m_Occluders[i].lift);
                        m_Occluders[i].height = 0f;
                        m_Occluders[i].lift = 0f;
                    }
                }
                else
                {
                    // Only the occluders gathered at flatten time are restored. Occluders added
                    // since then keep whatever values they have.
                    for (var i = 0; i < m_Occluders.Length; i++)
                    {
                        m_Occluders[i].height = m_Kept[i].x;
                        m_Occluders[i].lift = m_Kept[i].y;
                    }
                    m_Kept = null;
                }
            }
        }
    }
}
