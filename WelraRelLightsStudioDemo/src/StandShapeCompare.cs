using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Shows the soft lights as plain circles while the toggle is on, to compare shape against falloff.
    /// The stand's own lights are what is switched, so the figures never stop being drawn by the feature.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Shape Compare")]
    public sealed class StandShapeCompare : MonoBehaviour
    {
        /// <summary>
        /// Non-null exactly while the circles are shown, and it holds the lights to restore.
        /// </summary>
        StudioLight[] m_Lights;
        StudioLightShape[] m_Shapes;
        float[] m_Angles;
        Texture2D[] m_Cookies;

        public bool circles
        {
            get => m_Lights != null;
            set
            {
                // Setting the same value again does nothing, so the saved originals are never
                // overwritten.
                if (value == circles)
                    return;
                if (value)
                {
                    // This needs a StandRoot above. Only lights active at this moment are found
                    // and changed.
                    m_Lights = GetComponentInParent<StandRoot>().GetComponentsInChildren<StudioLight>();
                    m_Shapes = new StudioLightShape[m_Lights.Length];
                    m_Angles = new float[m_Lights.Length];
                    m_Cookies = new Texture2D[m_Lights.Length];
                    for (int i = 0; i < m_Lights.Length; i++)
                    {
                        // Shape, angle and cookie are saved before being overwritten, so turning
                        // circles off restores each light.
                        m_Shapes[i] = m_Lights[i].shape;
                        m_Angles[i] = m_Lights[i].spotAngle;
                        m_Cookies[i] = m_Lights[i].cookie;
                        // A 360-degree spot with no cookie draws as a plain circle, leaving only
                        // the falloff to compare.
                        m_Lights[i].shape = StudioLightShape.Circle;
                        m_Lights[i].spotAngle = 360f;
                        m_Lights[i].cookie = null;
                    }
                }
                else
                {
                    for (int i = 0; i < m_Lights.Length; i++)
                    {
                        m_Lights[i].shape = m_Shapes[i];
                        m_Lights[i].spotAngle = m_Angles[i];
                        m_Lights[i].cookie = m_Cookies[i];
                    }
                    m_Lights = null;
                }
            }
        }
    }
}
