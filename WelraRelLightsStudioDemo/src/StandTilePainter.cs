/*
 * Edits a Tilemap by click. A cell inside area and outside every keepFree rect gets the tile on
 * button 0 or is cleared on any other button, and the click counts as taken. Awake records which
 * cells hold a tile at the start. ResetStand clears the map and repaints those cells with the one
 * configured tile, whatever tile they held before. The tile count and the gizmo both scan the
 * map's current cell bounds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Paints one tile under a click, and blanks it again on the other button,
    /// within an area the scene chooses. Reset puts back the cells that held a
    /// tile at the start.
    /// </summary>
    [RequireComponent(typeof(Tilemap))]
    [AddComponentMenu("2D Lights Studio/Demo/Stand Tile Painter")]
    public sealed class StandTilePainter : MonoBehaviour, IStandClick, IStandReset, IStandGizmo
    {
        [Tooltip("Cells that may be built on, in the tilemap's cell coordinates.")]
        public RectInt area = new RectInt(-4, -3, 8, 6);
        [Tooltip("Cells kept free (under a tower, a path).")]
        public RectInt[] keepFree = new RectInt[0];
        public TileBase tile;

        Tilemap m_Map;
        readonly List<Vector3Int> m_Start = new List<Vector3Int>();

        Tilemap Map
        {
            // The Tilemap is fetched on first use and then cached, so a call that comes before
            // Awake still finds it.
            get { return m_Map != null ? m_Map : m_Map = GetComponent<Tilemap>(); }
        }

        void Awake()
        {
            foreach (var cell in Map.cellBounds.allPositionsWithin)
            {
                if (Map.HasTile(cell))
                {
                    m_Start.Add(cell);
                }
            }
        }

        public bool OnStandClick(Vector2 world, int button)
        {
            // The cell's z is dropped for the checks. With the default area, cell (-4,-3) is
            // inside, but (4,0) is not, since a RectInt's max edge is exclusive.
            Vector3Int cell = Map.WorldToCell(world);
            if (!area.Contains(new Vector2Int(cell.x, cell.y)))
            {
                return false;
            }
            foreach (var hole in keepFree)
            {
                if (hole.Contains(new Vector2Int(cell.x, cell.y)))
                {
                    return false;
                }
            }
            // Button 0 paints; every other button blanks the cell, not only the right button.
            Map.SetTile(cell, button == 0 ? tile : null);
            return true;
        }

        public void ResetStand()
        {
            Map.ClearAllTiles();
            foreach (var cell in m_Start)
            {
                Map.SetTile(cell, tile);
            }
        }

        public int tiles
        {
            get
            {
                int n = 0;
                // The count rescans the whole bounds on every read, so its cost grows with the
                // map's area.
                foreach (var cell in Map.cellBounds.allPositionsWithin)
                {
                    if (Map.HasTile(cell))
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        public void DrawGizmo()
        {
            foreach (var cell in Map.cellBounds.allPositionsWithin)
            {
                if (Map.HasTile(cell))
                {
                    // CellToWorld gives the cell's corner, so the rect spans exactly one cell from
                    // there.
                    ShowroomGizmos.DrawRect(new Rect(Map.CellToWorld(cell), Map.cellSize),
                                            new Color(0.4f, 0.8f, 1.0f, 0.7f));
                }
            }
        }
    }
}
