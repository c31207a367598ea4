// Stand-in for Unity's Sprite and SortingLayer (stubs/Unity): only the members this project calls; a sprite is a rect of a texture drawn as a quad around its pivot.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        Vector2[] m_Vertices;
        ushort[] m_Triangles;
        readonly List<Vector2[]> m_PhysicsShapes = new List<Vector2[]>();

        Sprite() { }

        // pivot is given as a fraction of the rect, as in Unity; the pivot property answers in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default, bool generateFallbackPhysicsShape = false)
        {
            var sprite = new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), packingMode = meshType == SpriteMeshType.FullRect ? SpritePackingMode.Rectangle : SpritePackingMode.Tight,
            };
            sprite.name = texture != null ? texture.name : "";
            return sprite;
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public bool packed => false;
        public SpritePackingMode packingMode { get; private set; }
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;

        // Local units: the rect's centre less the pivot, over pixels per unit; depth 0.2 as Unity gives.
        public Bounds bounds => new Bounds(
            new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        // The quad's corners in local units: bottom-left, bottom-right, top-right, top-left.
        public Vector2[] vertices
        {
            get
            {
                if (m_Vertices != null) return (Vector2[])m_Vertices.Clone();
                float x0 = -pivot.x / pixelsPerUnit, y0 = -pivot.y / pixelsPerUnit;
                float x1 = x0 + rect.width / pixelsPerUnit, y1 = y0 + rect.height / pixelsPerUnit;
                return new[] { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) };
            }
        }
        public ushort[] triangles => m_Triangles != null ? (ushort[])m_Triangles.Clone() : new ushort[] { 0, 1, 2, 2, 3, 0 };

        // Physics shapes are in local units, as Unity reads them back.
        public int GetPhysicsShapeCount() => m_PhysicsShapes.Count;
        public int GetPhysicsShape(int shapeIdx, List<Vector2> physicsShape)
        {
            physicsShape.Clear();
            physicsShape.AddRange(m_PhysicsShapes[shapeIdx]);
            return physicsShape.Count;
        }
    }

    public struct SortingLayer
    {
        static readonly List<SortingLayer> s_Layers = new List<SortingLayer> { new SortingLayer { id = 0, name = "Default" } };

        public int id { get; private set; }
        public string name { get; private set; }
        public int value => GetLayerValueFromID(id);

        public static bool IsValid(int id) => s_Layers.Exists(l => l.id == id);
        // An unknown id sorts as the default layer.
        public static int GetLayerValueFromID(int id) => Math.Max(s_Layers.FindIndex(l => l.id == id), 0);
    }
}

namespace UnityEngine.U2D
{
    public struct SpriteBone
    {
    }

    public static class SpriteDataAccessExtensions
    {
        // Sprites made here carry no skinning bones.
        public static SpriteBone[] GetBones(this Sprite sprite) => Array.Empty<SpriteBone>();
    }
}
