using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// A slot in the reactor door's frame: E slots the core in, where it stays, glowing under its own light.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Socket")]
    public sealed class LabSocket : LabThing
    {
        /// <summary>
        /// Only Insert sets this, and nothing shown clears it. Once it is true, Usable and Accepts
        /// refuse every core.
        /// </summary>
        public bool Filled { get; private set; }

        // Where the core comes to rest, from the slot.
        public Vector2 seat = new Vector2(0f, 0.15f);
        // The core's sprite order when the slot has no sprite of its own.
        public int order = 300;

        private void Reset() { verb = "Insert the core"; }

        public override bool Usable(LabPlayer player)
        {
            return !Filled && player.Carried != null && player.Carried.isCore;
        }

        /// <summary>True if the thing could be inserted right now.</summary>
        public bool Accepts(LabCarry thing)
        {
            return !Filled && thing != null && thing.isCore;
        }

        public override void Use(LabPlayer player)
        {
            var carried = player.Carried;
            if (!Accepts(carried)) return;
            // The player lets go first, so the core is no longer carried when Settle moves it into
            // the slot.
            player.Drop();
            Insert(carried);
        }

        /// <summary>
        /// Seats a core into the slot, one sprite layer above the slot's own.
        /// </summary>
        public void Insert(LabCarry core)
        {
            // Insert does not check Accepts. Callers must check first, as Use does.
            Filled = true;
            var slot = GetComponent<SpriteRenderer>();
            core.Settle(transform, (Vector2)transform.position + seat,
                slot != null ? slot.sortingOrder + 1 : order);
            LabFeedback.Play(LabFeedback.Sound.Chime, 0.8f);
            LabFeedback.Flash(transform.position, new Color(0.5f, 1f, 0.9f),
                range: 12f, intensity: 5f, seconds: 0.9f);
            LabFeedback.Punch(transform, 0.1f, 0.35f);
            LabFeedback.Shake(0.05f, 0.2f);
            // This needs a LabGame in the scene, because Instance is used without a null check.
            LabGame.Instance.CoreInserted();
        }
    }
}
