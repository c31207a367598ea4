using System;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// A square of room that a click cuts away and a second click gives back: the art's own blocks, turned off and on, so
    /// the grid the darkness is carved by can be seen being carved.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Paint Grid")]
    public sealed class LabPaintGrid : MonoBehaviour
    {
        [Serializable]
        public sealed class Cell
        {
            public Vector2 at;
            public GameObject block;
        }

        public Cell[] cells = new Cell[0];

        /// <summary>
        /// The grid enabled last is the active one.
        /// </summary>
        public static LabPaintGrid Active { get; private set; }

        private void OnEnable() => Active = this;

        private void OnDisable()
        {
            // Cleared only if this grid is still the active one, so disabling an older grid leaves
            // a newer one in place.
            if (Active == this) Active = null;
        }

        /// <summary>Toggles the cell under a world point: false if there is none there.</summary>
        public bool Toggle(Vector2 world)
        {
            foreach (var cell in cells)
            {
                var offset = world - ((Vector2)transform.position + cell.at);
                // Each cell is a one-unit square centred on position + at, with its edges
                // excluded. Where cells overlap, the first in the array wins.
                if (Mathf.Abs(offset.x) < 0.5f && Mathf.Abs(offset.y) < 0.5f)
                {
                    // A cell's block must be set. A null block throws here.
                    cell.block.SetActive(!cell.block.activeSelf);
                    StudioFeature.MarkChanged();
                    // A returning block clicks lower (0.8) than one cut away (1.4).
                    LabFeedback.Play(LabFeedback.Sound.Click, cell.block.activeSelf ? 0.8f : 1.4f);
                    LabFeedback.Flash((Vector2)transform.position + cell.at, new Color(1f, 0.6f, 0.2f), 5f, 2f, 0.35f);
                    if (cell.block.activeSelf) LabFeedback.Punch(cell.block.transform, 0.15f, 0.25f);
                    return true;
                }
            }
            return false;
        }
    }
}
