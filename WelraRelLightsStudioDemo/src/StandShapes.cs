using System;
using WelraRel.LightsStudio;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// A switch a Compare button holds: either a member value of a target or the Look, or the
    /// visibility of an object in the stand.
    /// </summary>
    [Serializable]
    public sealed class StandSwitch
    {
        /// <summary>
        /// With no target, only a look: or feature: member resolves to anything.
        /// </summary>
        public UnityEngine.Object target;
        [Tooltip("A field or property of the target, or look:<field> for the stand's Look.")]
        public string member;
        [Tooltip("The value while Compare is held: a number, true/false, an enum name or #RRGGBB.")]
        public string value;
        /// <summary>
        /// When flip is set, Compare uses it and ignores target, member and value.
        /// </summary>
        [Tooltip("Instead of a member: turn this object off while Compare is held (or on, when it starts off).")]
        public GameObject flip;
    }

    /// <summary>
    /// One step of a stand's demonstration: a parameter swept from one value to another over some seconds.
    /// </summary>
    [Serializable]
    public sealed class StandDemoStep
    {
        /// <summary>
        /// The index into the stand's parameters array.
        /// </summary>
        [Tooltip("Index of the parameter in the stand's list.")]
        public int param;
        public float from;
        public float to = 1f;
        [Min(0.5f)] public float seconds = 6f;
        /// <summary>
        /// An index into the stand's selectable objects.
        /// </summary>
        [Tooltip("The selectable object picked when the step starts, for parameters that follow the selection; -1 keeps the selection.")]
        public int select = -1;
    }
}
