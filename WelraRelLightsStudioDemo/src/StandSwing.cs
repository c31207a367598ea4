/*
 * Drives the local position, rotation and scale from the pose caught in Awake by one sine value,
 * so each frame writes from the same base and change never piles up. The beat comes from the
 * clock. When perUnit is set and a StandPath is found, it comes from the distance walked instead,
 * and m_Amount fades the swing in and out as that path starts and stops.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Swings its object about where it stands: a little sideslip, a little
    /// turn, a breath in scale. Sine-eased both ways, so it never jumps.
    /// Without a StandPath it beats by the clock; with one, only while it
    /// walks.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Swing")]
    public sealed class StandSwing : MonoBehaviour
    {
        [Tooltip("Swings a second.")]
        public float rate = 0.5f;
        [Tooltip("Degrees either side.")]
        public float angle;
        [Tooltip("Shift either side, in the parent's space.")]
        public Vector2 shift;
        [Tooltip("Scale either side, as a share.")]
        public float breathe;
        [Tooltip("Where in the swing it starts, 0..1.")]
        public float phase;
        [Tooltip("Swings per unit walked when a Stand Path walks it (0: by time only).")]
        public float perUnit;

        Vector3 m_Position;
        Vector3 m_Scale;
        Quaternion m_Rotation;
        StandPath m_Path;
        float m_Amount;

        void Awake()
        {
            m_Position = transform.localPosition;
            m_Rotation = transform.localRotation;
            m_Scale = transform.localScale;
            // Searches this object and then its parents; if none is found, the swing runs by time
            // only.
            m_Path = GetComponentInParent<StandPath>();
        }

        void Update()
        {
            float beat;
            if (perUnit > 0.0f && m_Path != null)
            {
                // Eases toward full swing while the path moves and toward none when it stops, at 4
                // per second, so each change takes a quarter second.
                m_Amount = Mathf.MoveTowards(m_Amount, m_Path.Moving ? 1.0f : 0.0f,
                    Time.deltaTime * 4.0f);
                beat = m_Path.Walked * perUnit;
            }
            else
            {
                m_Amount = 1.0f;
                beat = Time.time * rate;
            }
            // For example, beat 0.25 with phase 0 gives sin(π/2) = 1, a full swing; beat 0.5 gives
            // 0, the rest pose.
            float sway = Mathf.Sin((beat + phase) * Mathf.PI * 2.0f) * m_Amount;
            // A zero range leaves that part of the transform untouched, so it is never reset to
            // the Awake pose.
            if (shift != Vector2.zero)
            {
                transform.localPosition = m_Position + (Vector3)(shift * sway);
            }
            if (angle != 0.0f)
            {
                transform.localRotation = m_Rotation * Quaternion.Euler(0, 0, angle * sway);
            }
            if (breathe != 0.0f)
            {
                transform.localScale = m_Scale * (1.0f + breathe * sway);
            }
        }
    }
}
