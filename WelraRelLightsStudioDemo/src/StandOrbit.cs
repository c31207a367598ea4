using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Sets a light on a circular orbit around a point that itself follows a target. The point lags behind the
    /// target (<see cref="follow"/>) so the light and its shadow visibly separate when the object moves - the
    /// directional behaviour is the demonstration - and the light points along its path so a spot cone sweeps if
    /// the light has one.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Orbit")]
    public sealed class StandOrbit : MonoBehaviour
    {
        public Transform target;
        [Min(0.05f)] public float radius = 0.6f;
        public float speed = 1.5f;
        public float phase;
        [Tooltip("How fast it catches up when the target moves.")] [Min(0.1f)] public float follow = 3f;

        Vector2 m_Centre;

        void Start()
        {
            // The centre starts on the target, so the first frames don't drift in from the origin.
            if (target != null)
                m_Centre = target.position;
        }

        void Update()
        {
            if (target == null)
                return;
            // The lerp clamps at 1. At 60 fps with follow 3, the centre closes 5% of the gap each
            // frame, and a long frame snaps it onto the target.
            m_Centre = Vector2.Lerp(m_Centre, target.position, Time.deltaTime * follow);

            float angle = Time.time * speed + phase;
            // A gentle breath in the orbit, so a shape that never reads "corner" changes from every angle.
            float breathing = radius * (0.8f + 0.25f * Mathf.Sin(angle * 2.7f + phase));

            Vector2 position = m_Centre + breathing * new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // This is the tangent to the circle, flipped with speed so the light faces the way it
            // moves. Mathf.Sign(0) is 1, so a still orbit faces counter-clockwise.
            Vector2 aim = new Vector2(-Mathf.Sin(angle), Mathf.Cos(angle)) * Mathf.Sign(speed);
            transform.position = new Vector3(position.x, position.y, transform.position.z);
            // -90: the lights aim up their own +y when at rest.
            transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg - 90);
        }
    }
}
