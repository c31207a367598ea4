// Stand-in for Unity's Mesh (stubs/Unity): only the members this project calls; keeps the vertex data and index lists as set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps vertices, colours, two UV channels and one index array with its topology per submesh;
    /// the array properties copy in and out, and triangles joins every Triangles submesh.
    /// SetIndices grows the submesh list without checking indices against the vertex count, which
    /// Unity checks. SetUVs ignores channels other than 0 and 1, where Unity has eight.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector2[] m_Uv = Array.Empty<Vector2>(), m_Uv2 = Array.Empty<Vector2>();
        Color[] m_Colors = Array.Empty<Color>();
        readonly List<int[]> m_Indices = new List<int[]> { Array.Empty<int>() };
        readonly List<MeshTopology> m_Topology = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { name = ""; }

        public bool isDynamic { get; private set; }
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])value.Clone(); }
        public Vector2[] uv2 { get => (Vector2[])m_Uv2.Clone(); set => m_Uv2 = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])value.Clone(); }
        // Setting the triangles makes one submesh and recalculates the bounds, as Unity does.
        public int[] triangles
        {
            get { var all = new List<int>(); for (int i = 0; i < m_Indices.Count; i++) if (m_Topology[i] == MeshTopology.Triangles) all.AddRange(m_Indices[i]); return all.ToArray(); }
            set { m_Indices.Clear(); m_Topology.Clear(); SetIndices(value, MeshTopology.Triangles, 0, true); }
        }

        public void MarkDynamic() => isDynamic = true;

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Uv = m_Uv2 = Array.Empty<Vector2>();
            m_Colors = Array.Empty<Color>();
            m_Indices.Clear(); m_Indices.Add(Array.Empty<int>());
            m_Topology.Clear(); m_Topology.Add(MeshTopology.Triangles);
            bounds = default;
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) m_Uv = uvs.ToArray();
            else if (channel == 1) m_Uv2 = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            while (m_Indices.Count <= submesh) { m_Indices.Add(Array.Empty<int>()); m_Topology.Add(MeshTopology.Triangles); }
            m_Indices[submesh] = (int[])indices.Clone();
            m_Topology[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
