/*
 * Each frame, asks the assigned StudioSight whether it sees the world point under the pointer, and
 * shows the answer as "Yes", "No" or "—" in seesPointer. It also draws two circles as a gizmo, one
 * for the sight's range and one for its near radius.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    [AddComponentMenu("2D Lights Studio/Demo/Stand Sight Cursor")]
    public sealed class StandSightCursor : MonoBehaviour, IStandGizmo
    {
        public StudioSight sight;

        public string seesPointer { get; private set; } = "—";

        Vector2 m_Point;

        void Update()
        {
            var cam = Camera.main;
            // With no sight or no main camera, the readout keeps its last value rather than being
            // reset.
            if (sight == null || cam == null)
            {
                return;
            }
            var pointer = ShowroomInput.Pointer;
            if (!cam.pixelRect.Contains(pointer))
            {
                seesPointer = "—";
                return;
            }
            // The z of 10 is the distance from the camera at which the screen point is placed in
            // the world.
            m_Point = cam.ScreenToWorldPoint(new Vector3(pointer.x, pointer.y, 10.0f));
            seesPointer = sight.Sees(m_Point) ? "Yes" : "No";
        }

        public void DrawGizmo()
        {
            if (sight != null)
            {
                ShowroomGizmos.DrawCircle(sight.transform.position, sight.range,
                                          new Color(0.5f, 0.9f, 1.0f, 0.4f), 64);
                ShowroomGizmos.DrawCircle(sight.transform.position, sight.nearRadius,
                                          new Color(0.5f, 0.9f, 1.0f, 0.7f), 24);
            }
        }
    }
}
