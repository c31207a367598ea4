using System;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// One drop-down over this stand's sprite renderers: pick a name, they all
    /// wear that picture.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Sprite Picker")]
    public sealed class StandSpritePicker : MonoBehaviour
    {
        /// <summary>
        /// names[i] labels sprites[i]; the arrays are matched by index.
        /// </summary>
        public SpriteRenderer[] targets = new SpriteRenderer[0];
        public Sprite[] sprites = new Sprite[0];
        public string[] names = new string[0];

        public string picture
        {
            get
            {
                // Only the first target is read; a sprite not in the list, or one without a name
                // at its index, reads as empty.
                var at = targets.Length > 0 ? Array.IndexOf(sprites, targets[0].sprite) : -1;
                return at >= 0 && at < names.Length ? names[at] : "";
            }
            set
            {
                var at = Array.IndexOf(names, value);
                // An unknown name, or one with no sprite at the same index, leaves every target
                // unchanged.
                if (at < 0 || at >= sprites.Length)
                {
                    return;
                }
                foreach (var target in targets)
                {
                    target.sprite = sprites[at];
                }
                // Changed at runtime: tell the studio.
                StudioFeature.MarkChanged();
            }
        }
    }
}
