using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>Two Lights Studio Drawings, by sprite: the unlit face it has when nothing's on it, the lit one it has once something knocks it on.</summary>
    [System.Serializable]
    public sealed class LabStates
    {
        public SpriteRenderer target;
        public Sprite off;
        public Sprite on;

        public void Set(bool value)
        {
            // Without an on sprite this does nothing. A missing off sprite leaves the renderer
            // empty when set off.
            if (target != null && on != null) target.sprite = value ? on : off;
        }
    }
}
