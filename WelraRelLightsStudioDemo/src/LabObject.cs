using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// What a click on the room can name: every prop keeps its name and description, so the inspector
    /// answers in the art's own words.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Object")]
    public sealed class LabObject : MonoBehaviour
    {
        /// <summary>
        /// What the inspector names the object by.
        /// </summary>
        public string displayName;

        /// <summary>The model it is drawn from: its name in the art's list of models.</summary>
        [Tooltip("The model it is drawn from: its name in the art's list of models.")]
        public string model;

        [TextArea]
        public string about;

        /// <summary>Never picked by a click: floors, walls.</summary>
        [Tooltip("Never picked by a click: floors, walls.")]
        public bool background;

        /// <summary>
        /// Pick tests this sprite's bounds and sorting order. A missing or disabled sprite means
        /// the object is never picked.
        /// </summary>
        public SpriteRenderer sprite;
    }
}
