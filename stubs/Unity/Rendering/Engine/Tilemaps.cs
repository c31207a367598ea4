// Stand-in for Unity's Grid and Tilemaps (stubs/Unity): only the members this project calls; a tilemap keeps a tile per cell and asks the tile for its sprite.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        Vector3 m_CellSize = new Vector3(1f, 1f, 0f);
        public virtual Vector3 cellSize { get => m_CellSize; set => m_CellSize = value; }

        /// <summary>
        /// Only a rectangular layout with no cell gap is modelled here; Unity's grid also applies
        /// cellGap, cellLayout and cellSwizzle in these conversions.
        /// </summary>
        public Vector3 CellToLocal(Vector3Int cell) { var s = cellSize; return new Vector3(cell.x * s.x, cell.y * s.y, cell.z * s.z); }
        public Vector3Int LocalToCell(Vector3 local)
        {
            var s = cellSize;
            return new Vector3Int(Mathf.FloorToInt(local.x / s.x), Mathf.FloorToInt(local.y / s.y), s.z != 0f ? Mathf.FloorToInt(local.z / s.z) : 0);
        }
        public Vector3 CellToWorld(Vector3Int cell) => transform.TransformPoint(CellToLocal(cell));
        public Vector3Int WorldToCell(Vector3 world) => LocalToCell(transform.InverseTransformPoint(world));
        public Vector3 GetCellCenterLocal(Vector3Int cell) => CellToLocal(cell) + new Vector3(cellSize.x * 0.5f, cellSize.y * 0.5f, 0f);
    }

    public sealed class Grid : GridLayout { }
}

namespace UnityEngine.Tilemaps
{
    [Flags] public enum TileFlags { None = 0, LockColor = 1, LockTransform = 2 }

    public struct TileData
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public Matrix4x4 transform { get; set; }
        public TileFlags flags { get; set; }
        public Tile.ColliderType colliderType { get; set; }
    }

    // What a tile sees of the tilemap it is on.
    public class ITilemap
    {
        /// <summary>
        /// Unlike Unity's ITilemap, which gives a tile GetTile, GetSprite, RefreshTile and more,
        /// this one exposes nothing public and only points back at its tilemap.
        /// </summary>
        internal Tilemap m_Tilemap;
    }

    public abstract class TileBase : ScriptableObject
    {
        public virtual void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData) { }
    }

    public class Tile : TileBase
    {
        public enum ColliderType { None, Sprite, Grid }
        public Sprite sprite;
        public Color color = Color.white;
        public Matrix4x4 transform = Matrix4x4.identity;
        public TileFlags flags = TileFlags.LockColor;
        public ColliderType colliderType = ColliderType.Sprite;

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            tileData.sprite = sprite; tileData.color = color; tileData.transform = transform; tileData.flags = flags; tileData.colliderType = colliderType;
        }
    }

    public sealed class Tilemap : GridLayout
    {
        public struct SyncTile
        {
            public Vector3Int position { get; internal set; }
            public TileBase tile { get; internal set; }
            public TileData tileData { get; internal set; }
        }

        // Fired with the cells that changed, by SetTile and ClearAllTiles.
        public static event Action<Tilemap, SyncTile[]> tilemapTileChanged;

        readonly Dictionary<Vector3Int, TileBase> m_Tiles = new Dictionary<Vector3Int, TileBase>();
        ITilemap m_View;

        public Color color { get; set; } = Color.white;
        // The cell size of the Grid above, as in Unity.
        public override Vector3 cellSize { get { var grid = GetComponentInParent<Grid>(); return grid != null ? grid.cellSize : base.cellSize; } }

        // The tight box round the cells that hold a tile (Unity's after CompressBounds).
        public BoundsInt cellBounds
        {
            get
            {
                if (m_Tiles.Count == 0) return new BoundsInt(0, 0, 0, 0, 0, 0);
                Vector3Int min = new Vector3Int(int.MaxValue, int.MaxValue, int.MaxValue), max = new Vector3Int(int.MinValue, int.MinValue, int.MinValue);
                foreach (var p in m_Tiles.Keys)
                {
                    min = new Vector3Int(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3Int(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
                return new BoundsInt(min.x, min.y, min.z, max.x - min.x + 1, max.y - min.y + 1, max.z - min.z + 1);
            }
        }
        public Vector3Int size => cellBounds.size;

        public bool HasTile(Vector3Int position) => m_Tiles.ContainsKey(position);
        public TileBase GetTile(Vector3Int position) => m_Tiles.TryGetValue(position, out var tile) ? tile : null;

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) m_Tiles.Remove(position); else m_Tiles[position] = tile;
            Changed(new[] { new SyncTile { position = position, tile = tile, tileData = Data(position, tile) } });
        }

        public void ClearAllTiles()
        {
            var cleared = new List<SyncTile>();
            foreach (var p in m_Tiles.Keys) cleared.Add(new SyncTile { position = p });
            m_Tiles.Clear();
            Changed(cleared.ToArray());
        }

        public Sprite GetSprite(Vector3Int position) => Data(position, GetTile(position)).sprite;

        TileData Data(Vector3Int position, TileBase tile)
        {
            var data = new TileData { color = Color.white, transform = Matrix4x4.identity };
            if (tile != null) tile.GetTileData(position, m_View ??= new ITilemap { m_Tilemap = this }, ref data);
            return data;
        }

        void Changed(SyncTile[] tiles) { if (tiles.Length > 0) tilemapTileChanged?.Invoke(this, tiles); }
    }

    [RequireComponent(typeof(Tilemap))]
    public sealed class TilemapRenderer : Renderer
    {
        // The box round the filled cells, in the tilemap's local space.
        public override Bounds localBounds
        {
            get
            {
                var map = GetComponent<Tilemap>();
                if (map == null) return default;
                var cells = map.cellBounds;
                Vector3 min = map.CellToLocal(cells.min), max = map.CellToLocal(cells.max);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }
}
