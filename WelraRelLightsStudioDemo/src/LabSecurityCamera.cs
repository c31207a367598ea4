using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>A head on a pole, sweeping: an eye and nothing more, until the player shows it a light of theirs.</summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Security Camera")]
    public sealed class LabSecurityCamera : MonoBehaviour
    {
        /// <summary>How far it turns to either side of its rest.</summary>
        [Tooltip("How far it turns to either side of its rest.")]
        public float sweep = 45f;

        /// <summary>Seconds for one sweep there and back.</summary>
        [Tooltip("Seconds for one sweep there and back.")]
        public float period = 7f;

        public float range = 6.5f;
        public float fieldOfView = 56f;

        /// <summary>The lens from the foot of the pole, as drawn.</summary>
        [Tooltip("The lens from the foot of the pole, as drawn.")]
        public Vector2 lens = new Vector2(0f, -0.72f);

        /// <summary>The angle it rests at, in degrees: 0 looks down the screen, 90 to the right.</summary>
        [Tooltip("The angle it rests at, in degrees: 0 looks down the screen, 90 to the right.")]
        public float baseAngle;

        /// <summary>The foot of its pole from this object's own position, as drawn (looking down the screen): what it turns round.</summary>
        [Tooltip("The foot of its pole from this object's own position, as drawn (looking down the screen): what it turns round.")]
        public Vector2 pole;

        public LayerMask walls = ~0;

        private Vector2 m_Pole;
        private bool m_Found;
        private float m_Awake;

        public float Facing { get; private set; }

        /// <summary>
        /// A 2.5 s grace after enabling before the camera can raise an alarm.
        /// </summary>
        private void OnEnable() => m_Awake = Time.time + 2.5f;

        private void Update()
        {
            // The sweep runs even outside play. With period 7 and sweep 45, it swings from
            // baseAngle − 45 to baseAngle + 45 and back every 7 s.
            Aim(baseAngle + Mathf.Sin(Time.time * 2f * Mathf.PI / period) * sweep);

            var game = LabGame.Instance;
            if (game == null || !game.Playing || Time.time < m_Awake || !game.player.Revealed) return;
            var eye = Lens;
            var to = game.player.Position - eye;
            // Forward is screen-down turned by the rotation, matching baseAngle 0 looking down.
            var forward = (Vector2)(transform.rotation * Vector2.down);
            // Half the field on each side: 56 gives 28 degrees either way.
            if (to.magnitude < range && Vector2.Angle(forward, to) < fieldOfView / 2f && Clear(eye, game.player.Position))
                game.Alarm(game.player.LightOn
                    ? "A camera saw your light! Turn it off (F) and slip past in the dark."
                    : "A camera saw the core's glow! Cross while it looks away, or in the shadow orb's dark.");
        }

        /// <summary>
        /// Turns to an angle round the foot of the pole, which stays where it was first found.
        /// </summary>
        public void Aim(float angle)
        {
            // The pole's foot is fixed in world space on the first call. Later aims turn round
            // that point even if the transform was moved.
            if (!m_Found) { m_Pole = (Vector2)transform.TransformPoint(pole); m_Found = true; }
            var rotation = Quaternion.Euler(0f, 0f, angle);
            // Placed so that the rotated pole offset lands back on the foot.
            var at = m_Pole - (Vector2)(rotation * pole);
            transform.SetPositionAndRotation(new Vector3(at.x, at.y, transform.position.z), rotation);
            Facing = angle;
        }

        public Vector2 Lens => transform.TransformPoint(pole + lens);

        private bool Clear(Vector2 from, Vector2 to)
        {
            foreach (var hit in Physics2D.LinecastAll(from, to, walls))
                if (hit.rigidbody == null && !hit.collider.isTrigger && !hit.transform.IsChildOf(transform)) return false;
            return true;
        }
    }
}
