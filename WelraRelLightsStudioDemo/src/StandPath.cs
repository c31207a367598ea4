/*
 * Moves its object around a closed loop of local points at a fixed speed, pausing at each point,
 * and turns it toward the next point. Awake sums the loop's length once. Update advances a clock,
 * and Place derives position and heading from that clock alone, so ResetStand only has to zero the
 * clock to put the object back at the first point. Walked and Moving are refreshed by Place for
 * other code to read.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Walks an object along a loop of points, pausing at each, and keeps it facing the way it walks.
    /// The stand's character; kept simple enough to read from the outside.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Path")]
    public sealed class StandPath : MonoBehaviour, IStandReset
    {
        public Vector2[] points = new Vector2[0];
        [Min(0.05f)] public float speed = 0.9f;
        [Tooltip("Seconds to stand at each point.")] [Min(0)] public float pause;
        [Tooltip("Degrees the art faces when its rotation is 0: 90 for art drawn facing up.")]
        public float facing = 90f;
        [Tooltip("Side view: face left or right only, by flipping the scale.")] public bool side;
        [Min(0)] public float turnSpeed = 360f;

        /// <summary>Local units walked since the stand was last reset.</summary>
        public float Walked { get; private set; }
        /// <summary>True while the object is between points.</summary>
        public bool Moving { get; private set; }

        float m_Time;
        float m_Length;

        void Awake()
        {
            // Includes the closing leg from the last point back to the first, so the length
            // matches the legs Place walks.
            for (int i = 0; i < points.Length; i++)
                m_Length += Vector2.Distance(points[i], points[(i + 1) % points.Length]);
            Place(true);
        }

        public void ResetStand()
        {
            m_Time = 0;
            Walked = 0;
            Place(true);
        }

        void Update()
        {
            if (points.Length < 2)
                return;
            m_Time += Time.deltaTime;
            Place(false);
        }

        void Place(bool snap)
        {
            if (points.Length < 2)
                return;
            // One lap in seconds is travel time plus one pause per point. Example: points (0,0)
            // and (2,0), speed 1 and pause 0.5 give length 4 and a 5 s lap; at t = 1.5 the pause
            // uses 0.5, leaving 1 of the 2 s leg, so the object sits at (1,0) and Moving is true.
            float loop = m_Length / speed + pause * points.Length;
            float t = m_Time % loop;

            Vector2 position = points[0], to = points[1];
            Moving = false;
            for (int i = 0; i < points.Length; i++)
            {
                Vector2 a = points[i], b = points[(i + 1) % points.Length];
                to = b;
                if (t < pause) { position = a; break; }
                t -= pause;
                float leg = Vector2.Distance(a, b) / speed;
                if (t < leg) { position = Vector2.Lerp(a, b, t / leg); Moving = true; break; }
                t -= leg;
                position = b;
            }

            Vector2 prev = transform.localPosition;
            transform.localPosition = new Vector3(position.x, position.y, transform.localPosition.z);
            // A snap is a reset or start, not a walk, so only ordinary frames add to Walked.
            if (Moving && !snap)
                Walked += Vector2.Distance(prev, position);

            Vector2 dir = to - position;
            // Skips turning when the object is already on its next point, where the direction has
            // no angle.
            if (dir.sqrMagnitude < 1e-8f)
                return;
            if (side)
            {
                Vector3 s = transform.localScale;
                s.x = Mathf.Abs(s.x) * (dir.x < 0 ? -1 : 1);
                transform.localScale = s;
            }
            else
            {
                float target = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - facing;
                float current = transform.localEulerAngles.z;
                // A snap faces the path at once; otherwise the turn is limited to turnSpeed
                // degrees per second.
                float angle = snap ? target : Mathf.MoveTowardsAngle(current, target, turnSpeed * Time.deltaTime);
                transform.localRotation = Quaternion.Euler(0, 0, angle);
            }
        }
    }
}
