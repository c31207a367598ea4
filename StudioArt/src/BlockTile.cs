using System;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace StudioArt
{
    /// <summary>
    /// One world tile drawn from a repeating block of tiles: the variant for each block is
    /// chosen from its position on the block grid, so the choice is stable and nothing swaps
    /// between paints.
    /// </summary>
    [CreateAssetMenu(menuName = "Studio Art/Block Tile")]
    public sealed class BlockTile : TileBase
    {
        [Tooltip("Tiles along one side of a block.")]
        public int size = 4;
        public Variant[] variants = new Variant[0];

        [Serializable]
        public sealed class Variant
        {
            [Tooltip("The block's tiles, row by row from the top-left.")]
            public Sprite[] tiles = new Sprite[0];
        }

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            tileData.sprite = SpriteAt(position);
            tileData.color = Color.white;
            tileData.transform = Matrix4x4.identity;
            // Locked, so tilemap tint and transform cannot alter the drawn block.
            tileData.flags = TileFlags.LockColor | TileFlags.LockTransform;
            tileData.colliderType = Tile.ColliderType.None;
        }

        public Sprite SpriteAt(Vector3Int position)
        {
            if (variants.Length == 0 || size <= 0) return null;
            // Float division floors negatives: x -1 with size 4 gives block -1, not 0.
            var bx = Mathf.FloorToInt((float)position.x / size);
            var by = Mathf.FloorToInt((float)position.y / size);
            var count = variants.Length;
            // bx>>2 and by>>2 group 4×4 blocks under one hash. The double modulo keeps a negative
            // sum within 0..count-1.
            var pick = ((bx + 2 * by + Pick(bx >> 2, by >> 2, count)) % count + count) % count;
            // Row 0 is the top of the block.
            var v = variants[pick];
            var cx = position.x - bx * size;
            // With size 4, y 5 lies in block 1 at offset 1, which is row 2 counted from the top.
            var row = size - 1 - (position.y - by * size);
            var i = row * size + cx;
            // A variant with fewer than size² tiles leaves the rest empty.
            return i < v.tiles.Length ? v.tiles[i] : null;
        }

        internal static int Pick(int x, int y, int count)
        {
            unchecked
            {
                // Unchecked, so the multiplications wrap instead of throwing in checked builds.
                // The caller guarantees count is positive.
                var h = (uint)x * 0x8DA6B343u ^ (uint)y * 0xD8163841u;
                h = (h ^ (h >> 13)) * 0x5BD1E995u;
                h ^= h >> 15;
                return (int)(h % (uint)count);
            }
        }
    }
}
