using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// A drifting stick-lamp. Nothing about it knows about lighting: it only wanders within its room.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Spark")]
    public sealed class LabSpark : MonoBehaviour
    {
        /// <summary>
        /// This is not a hard clamp. The heading flips once the next step would pass this.
        /// </summary>
        [Tooltip("Half the room's inside, from the room's centre: the spark turns back there.")]
        public Vector2 bounds = new Vector2(7.5f, 4f);
        public float speed = 1.4f;
        public float wander = 1.5f;
        public Vector2 velocity;

        private Transform m_Room;

        private void Start()
        {
            // Keep to its own room's centre.
            m_Room = GetComponentInParent<LabRoom>()?.transform;
            // A zero velocity gets a random heading at `speed`. LabSpawner sets its own velocity
            // instead.
            if (velocity == Vector2.zero) velocity = Random.insideUnitCircle.normalized * speed;
        }

        private void Update()
        {
            // A drift: the heading turns a little each moment, the speed stays.
            velocity = (Quaternion.Euler(0f, 0f, Random.Range(-wander, wander) * 60f * Time.deltaTime) * velocity)
                .normalized * Mathf.MoveTowards(velocity.magnitude, speed, Time.deltaTime);
            var next = transform.position + (Vector3) (velocity * Time.deltaTime);
            // Without a LabRoom parent the centre is the world origin.
            var centre = m_Room != null ? (Vector2) m_Room.position : Vector2.zero;
            var offset = (Vector2) next - centre;
            // Each component is pointed back toward the centre rather than just flipped, so a
            // spark already outside cannot jitter there.
            if (Mathf.Abs(offset.x) > bounds.x) velocity.x = -Mathf.Sign(offset.x) * Mathf.Abs(velocity.x);
            if (Mathf.Abs(offset.y) > bounds.y) velocity.y = -Mathf.Sign(offset.y) * Mathf.Abs(velocity.y);
            transform.position = next;
        }
    }
}
