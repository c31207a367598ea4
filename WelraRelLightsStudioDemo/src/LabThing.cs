using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Something the player can use: stand near it, press E. The nearest usable thing in reach is
    /// the one E uses; a thing's own scripts do the doing.
    /// </summary>
    public abstract class LabThing : MonoBehaviour
    {
        [Tooltip("What the HUD's hint says E does here.")]
        public string verb = "Use";

        /// <summary>
        /// This holds every enabled thing. Subclasses that override OnEnable or OnDisable must call
        /// base, or Nearest never sees them.
        /// </summary>
        private static readonly List<LabThing> s_All = new List<LabThing>();

        protected virtual void OnEnable() { s_All.Add(this); }
        protected virtual void OnDisable() { s_All.Remove(this); }

        public virtual bool Usable(LabPlayer player) { return true; }

        public abstract void Use(LabPlayer player);

        /// <summary>The nearest usable thing closer than <paramref name="reach"/> to the player.</summary>
        public static LabThing Nearest(LabPlayer player, float reach)
        {
            LabThing best = null;
            // Starting at reach means a thing must be strictly closer than reach. On a tie, the
            // one registered first wins.
            var bestDistance = reach;
            var position = player.Position;
            foreach (var thing in s_All)
            {
                // Never what the player has picked up, however close it is.
                if (thing.transform.IsChildOf(player.transform) || !thing.Usable(player)) continue;
                var distance = Vector2.Distance(position, thing.transform.position);
                if (distance < bestDistance) { best = thing; bestDistance = distance; }
            }
            return best;
        }
    }
}
