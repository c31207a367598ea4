// Stand-in for Unity's BoundsInt (stubs/Unity): only the members this project calls; integer cell box whose cells can be enumerated.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoundsInt : IEquatable<BoundsInt>
    {
        Vector3Int m_Position, m_Size;

        public BoundsInt(Vector3Int position, Vector3Int size) { m_Position = position; m_Size = size; }
        public BoundsInt(int xMin, int yMin, int zMin, int sizeX, int sizeY, int sizeZ)
            : this(new Vector3Int(xMin, yMin, zMin), new Vector3Int(sizeX, sizeY, sizeZ)) { }

        public Vector3Int size { get => m_Size; set => m_Size = value; }
        public Vector3Int min => m_Position;
        public Vector3Int max => m_Position + m_Size;

        public PositionEnumerator allPositionsWithin => new PositionEnumerator(min, max);

        // Walks x fastest, then y, then z, over [min, max).
        public struct PositionEnumerator : IEnumerator<Vector3Int>
        {
            readonly Vector3Int m_Min, m_Max;
            Vector3Int m_Current;

            public PositionEnumerator(Vector3Int min, Vector3Int max) { m_Min = min; m_Max = max; m_Current = min; m_Current.x--; }

            public PositionEnumerator GetEnumerator() => this;
            public Vector3Int Current => m_Current;
            object IEnumerator.Current => m_Current;

            public bool MoveNext()
            {
                if (m_Min.x >= m_Max.x || m_Min.y >= m_Max.y || m_Min.z >= m_Max.z || m_Current.z >= m_Max.z) return false;
                m_Current.x++;
                if (m_Current.x >= m_Max.x)
                {
                    m_Current.x = m_Min.x; m_Current.y++;
                    if (m_Current.y >= m_Max.y) { m_Current.y = m_Min.y; m_Current.z++; if (m_Current.z >= m_Max.z) return false; }
                }
                return true;
            }

            public void Reset() { m_Current = m_Min; m_Current.x--; }
            public void Dispose() { }
        }

        public bool Equals(BoundsInt o) => m_Position == o.m_Position && m_Size == o.m_Size;
        public override bool Equals(object o) => o is BoundsInt b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(m_Position, m_Size);
        public override string ToString() => $"Position: {m_Position}, Size: {m_Size}";
    }
}
