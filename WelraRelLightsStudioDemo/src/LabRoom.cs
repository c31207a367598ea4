using UnityEngine;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// One room of the lab: its number, title and story, the look it asks of the art, the features it shows,
    /// where the player starts and its exits.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Room")]
    public sealed class LabRoom : MonoBehaviour
    {
        public int number;
        public string title;
        [TextArea] public string story;

        /// <summary>Half the room's inside, in metres.</summary>
        [Tooltip("Half the room's inside, in metres.")]
        public Vector2 half = new Vector2(8f, 4.5f);

        public Volume look;

        /// <summary>The 2D Lights Studio features this room shows, for the Codex.</summary>
        [Tooltip("The 2D Lights Studio features this room shows, for the Codex.")]
        public string[] features = new string[0];

        /// <summary>Where the player stands when the room is opened from the map.</summary>
        [Tooltip("Where the player stands when the room is opened from the map.")]
        public Vector2 spawn;

        public LabExit[] exits = new LabExit[0];

        /// <summary>
        /// Not saved with the scene, so each play starts with no room visited.
        /// </summary>
        [System.NonSerialized] public bool visited;

        /// <summary>
        /// Only position is offset. Room rotation and scale are ignored.
        /// </summary>
        public Vector2 Local(Vector2 world) => world - (Vector2)transform.position;
        public Vector2 World(Vector2 local) => (Vector2)transform.position + local;
    }
}
