using System;
using UnityEngine;

namespace WelraRel.LightsStudio
{
    // Stored by the editor when a renderer's materials are converted, so a
    // revert can put the originals back.
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class StudioConvertedMaterial : MonoBehaviour
    {
        /// <summary>
        /// Slot order is kept, so entry i goes back to material slot i.
        /// </summary>
        [Tooltip("The materials this renderer had before conversion, in order. Revert puts them back.")]
        public Material[] originals = Array.Empty<Material>();
    }
}
