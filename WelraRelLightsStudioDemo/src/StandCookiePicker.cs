using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>Swaps a light's cookie among a set, by its name: the switch just changes
    /// what the light shows.</summary>
    [RequireComponent(typeof(StudioLight))]
    [AddComponentMenu("2D Lights Studio/Demo/Stand Cookie Picker")]
    public sealed class StandCookiePicker : MonoBehaviour
    {
        public Texture2D[] cookies = new Texture2D[0];
        public string[] names = new string[0];

        /// <summary>The cookie switch's action. "None" clears the cookie.</summary>
        public string cookie
        {
            get
            {
                var current = GetComponent<StudioLight>().cookie;
                var at = System.Array.IndexOf(cookies, current);
                // A cookie outside the set, or one with no name at its index, reads as "None".
                return at < 0 || at >= names.Length ? "None" : names[at];
            }
            set
            {
                var at = System.Array.IndexOf(names, value);
                // Names and cookies pair by index. Any name not found clears the cookie, and so
                // does "None" unless it is listed.
                GetComponent<StudioLight>().cookie = at >= 0 && at < cookies.Length ? cookies[at] : null;
            }
        }
    }
}
