using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The probe: a body that walks and owns the lamp.
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    [AddComponentMenu("2D Lights Studio/Demo/Lab Player")]
    public sealed class LabPlayer : MonoBehaviour
    {
        public float speed = 3.6f;
        public float acceleration = 22f;
        public StudioLight lamp;

        /// <summary>Where a carried thing rides, from the probe's centre.</summary>
        [Tooltip("Where a carried thing rides, from the probe's centre.")]
        public Vector2 carryOffset = new Vector2(0f, 0.55f);

        public float reach = 1.5f;

        private Rigidbody2D m_Body;

        public LabCarry Carried { get; private set; }
        /// <summary>
        /// On means the lamp component is enabled.
        /// </summary>
        public bool LightOn => lamp != null && lamp.enabled;

        /// <summary>Lit by its own lamp, or by carrying the core.</summary>
        public bool Glows => LightOn || (Carried != null && Carried.isCore);

        /// <summary>And not inside the shadow orb's dark: the one test the camera and the laser both ask.</summary>
        public bool Revealed => Glows && !LabDarkness.Covers(Position);

        /// <summary>Sends whatever is carried back home and returns it: null if nothing was carried.</summary>
        public LabCarry SendCarriedHome()
        {
            var thing = Carried;
            // Carried is cleared before Return runs, so it already reads null by then.
            if (thing != null) { Carried = null; thing.Return(); }
            return thing;
        }

        public Vector2 Position => m_Body != null ? m_Body.position : (Vector2)transform.position;

        private void Awake() => m_Body = GetComponent<Rigidbody2D>();

        /// <summary>Set down without the journey: for a door that leads here, or a reset.</summary>
        public void Place(Vector2 at)
        {
            // Body and transform are both set, so the move shows at once rather than at the next
            // physics step.
            m_Body.position = at;
            transform.position = new Vector3(at.x, at.y, transform.position.z);
            // Velocity is zeroed so the probe does not slide on from its old motion.
            m_Body.linearVelocity = Vector2.zero;
        }

        private void FixedUpdate()
        {
            var game = LabGame.Instance;
            // Outside play the target is zero, so the probe eases to a stop instead of halting
            // dead.
            var target = game != null && game.Playing ? LabInput.Move * speed : Vector2.zero;
            // With acceleration 22 and a 0.02 s step, speed changes by 0.44 per step, so reaching
            // 3.6 from rest takes 9 steps, about 0.18 s.
            m_Body.linearVelocity = Vector2.MoveTowards(m_Body.linearVelocity, target, acceleration * Time.fixedDeltaTime);
        }

        private void Update()
        {
            var game = LabGame.Instance;
            if (game == null || !game.Playing) return;

            // The lamp, on and off.
            if (LabInput.Pressed(LabInput.Key.Light) && lamp != null)
            {
                lamp.enabled = !lamp.enabled;
                LabFeedback.Play(LabFeedback.Sound.Switch, lamp.enabled ? 1.1f : 0.85f);
                LabFeedback.Flash(Position, lamp.color, lamp.enabled ? 6f : 0f, 3f, 0.3f);
                game.hud.Toast(lamp.enabled ? "Probe light on." : "Probe light off: cameras and lasers see only light.", LabHud.ToastKind.Info, 3f);
            }
            // Said plainly when the probe glows but a shadow orb's dark covers it.
            if (Glows && LabDarkness.Covers(Position)) game.hud.Tag(transform, "HIDDEN · the orb's dark covers your light", true);

            if (LabInput.Pressed(LabInput.Key.Use)) Use();
        }

        public LabThing Near => LabThing.Nearest(this, reach);

        private void Use()
        {
            // While carrying, Use never touches other things: it only fills a socket or drops.
            if (Carried != null)
            {
                var socket = LabThing.Nearest(this, reach) as LabSocket;
                if (socket != null && socket.Accepts(Carried))
                {
                    var was = Carried;
                    // Carried is cleared before Insert, so the socket never finds the probe still
                    // holding it.
                    Carried = null;
                    socket.Insert(was);
                }
                else Drop();
                return;
            }
            var thing = Near;
            if (thing != null)
            {
                thing.Use(this);
                // Carry things get their feedback from PickUp instead.
                if (!(thing is LabCarry)) LabFeedback.Used(thing);
            }
            else LabFeedback.Play(LabFeedback.Sound.Low, 1.4f);
        }

        /// <summary>Takes a thing up, dropping whatever was carried before.</summary>
        public void PickUp(LabCarry thing)
        {
            // At most one thing is carried at a time.
            if (Carried != null) Drop();

            Carried = thing;
            thing.Carry(this);
            LabFeedback.Play(LabFeedback.Sound.Chime, 1f);
            LabFeedback.Flash(Position, thing.isCore ? new Color(0.5f, 1f, 0.9f) : new Color(0.6f, 0.6f, 1f), 6f, 3f, 0.5f);
            LabFeedback.Punch(transform, 0.15f, 0.25f);
        }

        public void Drop()
        {
            if (Carried == null) return;
            var thing = Carried;
            Carried = null;
            LabFeedback.Play(LabFeedback.Sound.Low, 1f);
            var game = LabGame.Instance;
            // Set down 0.7 below the probe, under the current room, or at no parent when there is
            // no game.
            thing.Drop(Position + new Vector2(0f, -0.7f), game != null ? game.Room.transform : null);
        }
    }
}
