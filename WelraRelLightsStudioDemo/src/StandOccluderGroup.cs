using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// A part with more than one occluder - the arm, the plate - so one parameter row sets every piece.
    /// The row reads the first; a value written goes to every occluder in the hierarchy below.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Occluder Group")]
    public sealed class StandOccluderGroup : MonoBehaviour
    {
        /// <summary>
        /// Inactive children are included. The search runs again only while the cached array is
        /// empty, so occluders added after some were found are not picked up.
        /// </summary>
        StudioOccluder[] m_All;

        /// <summary>Every occluder under this one, taken from the hierarchy while none have been found yet.</summary>
        StudioOccluder[] All => m_All != null && m_All.Length > 0
            ? m_All
            : m_All = GetComponentsInChildren<StudioOccluder>(true);

        /// <summary>
        /// Each property reads the first occluder and writes to all of them. Pieces that differ
        /// show the first one's value and are made equal by the next write; with no occluders a
        /// read gives 0.
        /// </summary>
        public float height
        {
            get => All.Length > 0 ? All[0].height : 0f;
            set { foreach (StudioOccluder o in All) o.height = value; }
        }

        public float lift
        {
            get => All.Length > 0 ? All[0].lift : 0f;
            set { foreach (StudioOccluder o in All) o.lift = value; }
        }

        public float lightDepth
        {
            get => All.Length > 0 ? All[0].lightDepth : 0f;
            set { foreach (StudioOccluder o in All) o.lightDepth = value; }
        }

        public float surfaceLight
        {
            get => All.Length > 0 ? All[0].surfaceLight : 0f;
            set { foreach (StudioOccluder o in All) o.surfaceLight = value; }
        }
    }
}
