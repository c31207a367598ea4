// Stand-in for Unity's Rigidbody2D and TargetJoint2D (stubs/Unity): only the members this project calls; Physics2D.Simulate moves the bodies.
using System;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float gravityScale { get; set; } = 1f;
        public float linearDamping { get; set; }
        public Vector2 linearVelocity { get; set; }
        // The body's pose is its transform's: read and written live.
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }
    }

    public class Joint2D : Behaviour { }

    // A spring from a point on the body (anchor, local) to a world target, its force capped at maxForce.
    public class TargetJoint2D : Joint2D
    {
        public Vector2 anchor { get; set; }
        public Vector2 target { get; set; }
        public bool autoConfigureTarget { get; set; } = true;
        public float maxForce { get; set; } = 1000f;
        public float dampingRatio { get; set; } = 1f;
        public float frequency { get; set; } = 5f;

        internal void Pull(float step)
        {
            var body = GetComponent<Rigidbody2D>();
            if (body == null || !body.simulated || body.bodyType != RigidbodyType2D.Dynamic) return;
            Vector2 at = transform.TransformPoint(anchor);
            if (autoConfigureTarget) target = at;
            float w = 2f * Mathf.PI * frequency, m = Math.Max(body.mass, 1e-4f);
            var force = Vector2.ClampMagnitude((target - at) * (m * w * w) - body.linearVelocity * (2f * m * dampingRatio * w), maxForce);
            body.linearVelocity += force / m * step;
        }
    }
}
