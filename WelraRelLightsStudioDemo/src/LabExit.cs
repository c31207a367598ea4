using System;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>One doorway: a side of a room, where it opens to, and the door that closes it.</summary>
    [Serializable]
    public sealed class LabExit
    {
        /// <summary>
        /// On East and West walls "along" is measured in y; on North and South walls it is measured
        /// in x.
        /// </summary>
        public LabSide side;
        /// <summary>
        /// This must be set for any doorway the hero can walk through, because arrival reads its
        /// size.
        /// </summary>
        public LabRoom target;

        /// <summary>Key of the door in this doorway; empty for an open doorway.</summary>
        [Tooltip("Key of the door in this doorway; empty for an open doorway.")]
        public string door;

        /// <summary>Where along the wall the doorway's middle is, in metres from the room's centre.</summary>
        [Tooltip("Where along the wall the doorway's middle is, in metres from the room's centre.")]
        public float along;
    }
}
