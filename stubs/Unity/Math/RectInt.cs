// Stand-in for Unity's RectInt (stubs/Unity): only the members this project calls; axis-aligned integer rectangle.
using System;

namespace UnityEngine
{
    public struct RectInt : IEquatable<RectInt>
    {
        int m_XMin, m_YMin, m_Width, m_Height;

        public RectInt(int x, int y, int width, int height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
        public RectInt(Vector2Int position, Vector2Int size) : this(position.x, position.y, size.x, size.y) { }

        public int x { get => m_XMin; set => m_XMin = value; }
        public int y { get => m_YMin; set => m_YMin = value; }
        public int width { get => m_Width; set => m_Width = value; }
        public int height { get => m_Height; set => m_Height = value; }
        public Vector2Int size => new Vector2Int(m_Width, m_Height);
        public int xMin => Math.Min(m_XMin, m_XMin + m_Width);
        public int yMin => Math.Min(m_YMin, m_YMin + m_Height);
        public int xMax => Math.Max(m_XMin, m_XMin + m_Width);
        public int yMax => Math.Max(m_YMin, m_YMin + m_Height);

        public bool Contains(Vector2Int p) => p.x >= xMin && p.y >= yMin && p.x < xMax && p.y < yMax;

        public bool Equals(RectInt o) => m_XMin == o.m_XMin && m_YMin == o.m_YMin && m_Width == o.m_Width && m_Height == o.m_Height;
        public override bool Equals(object o) => o is RectInt r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);
        public override string ToString() => $"(x:{x}, y:{y}, width:{width}, height:{height})";
    }
}
