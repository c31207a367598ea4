using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace WelraRel.LightsStudio
{
    // Owns the meshes of one shadow-casting body: its renderer, or else the
    // mesh of its collider or of its ShadowCaster2D's path. Every mesh is
    // created lazily and destroyed when the body goes: the lighting must leave
    // no assets behind in the user's scene.
    internal sealed class StudioBody
    {
        /// <summary>
        /// Shared scratch for triangulation. SetTriangles reads it before the next use.
        /// </summary>
        private static readonly List<int> s_Triangles = new List<int>();

        internal Transform m_PathOf;
        internal Mesh m_PathMesh;
        internal int m_PathHash;
        internal Mesh m_Mesh;
        private uint m_Hash;

        // The collider's transform when its mesh was built.
        private Matrix4x4 m_BuiltAt = Matrix4x4.identity;

        internal Renderer Target { get; private set; }

        /// <summary>
        /// Set only by Shape when it casts with a ShadowCaster2D path, and cleared on every call to
        /// Shape or ColliderShape.
        /// </summary>
        internal Vector3[] Path { get; private set; }

        internal Collider2D Collider { get; private set; }

        // The world box of whatever the body casts with.
        internal Bounds Bounds
        {
            get
            {
                if (Target != null) return Target.bounds;
                // The path holds local points, so its box goes through the transform it was read
                // from.
                if (Path != null) return GeometryUtility.CalculateBounds(Path, m_PathOf.localToWorldMatrix);
                // At least one of renderer, path or collider must exist, or this line throws.
                return Collider.bounds;
            }
        }

        // Finds the owner's renderer and collider.
        internal void Find(Component owner)
        {
            Target = owner.TryGetComponent<Renderer>(out var renderer) ? renderer : null;
            Collider = FindCollider(owner);
        }

        private static Collider2D FindCollider(Component owner)
        {
            // A CompositeCollider2D comes first, so the merged outline wins over the colliders
            // that feed it.
            if (owner.TryGetComponent<CompositeCollider2D>(out var composite)) return composite;
            return owner.TryGetComponent<Collider2D>(out var own) ? own : null;
        }

        // The mesh the body casts with and the matrix that places it, or null
        // where its renderer's own mesh is the right one.
        internal Mesh Shape(Component owner, out Matrix4x4 matrix)
        {
            matrix = Matrix4x4.identity;
            Path = null;
            // A renderer casts with its own mesh, so no mesh is needed.
            if (Target != null) return null;
            if (owner.TryGetComponent<Renderer>(out var direct))
            {
                Target = direct;
                return null;
            }

            if (Collider == null) Collider = FindCollider(owner);
            // An enabled collider wins over a ShadowCaster2D path.
            if (Collider != null && Collider.enabled) return ColliderMesh(out matrix);
            // Fewer than three points make no area.
            if (owner.TryGetComponent<ShadowCaster2D>(out var caster) && caster.shapePath != null && caster.shapePath.Length >= 3)
            {
                Path = caster.shapePath;
                m_PathOf = owner.transform;
                matrix = m_PathOf.localToWorldMatrix;
                return PathMesh();
            }
            return null;
        }

        internal void Release()
        {
            Destroy(ref m_PathMesh);
            Path = null;
            Destroy(ref m_Mesh);
        }

        // The mesh of a ShadowCaster2D's path, rebuilt only when its points
        // change.
        private Mesh PathMesh()
        {
            // The hash wraps on overflow, which C# leaves unchecked by default.
            var hash = Path.Length;
            foreach (var point in Path) hash = hash * 31 + point.GetHashCode();
            if (m_PathMesh == null || hash != m_PathHash)
            {
                Destroy(ref m_PathMesh);
                Triangulate(Path, s_Triangles);
                m_PathHash = hash;
                // Hidden and never saved, so no asset is left in the scene.
                m_PathMesh = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                m_PathMesh.SetVertices(Path);
                m_PathMesh.SetTriangles(s_Triangles, 0);
            }
            return m_PathMesh;
        }

        // Triangulates a simple polygon of any winding by removing ears: the corner
        // must agree with the path's winding, and no other corner may sit inside it.
        internal static void Triangulate(Vector3[] path, List<int> triangles)
        {
            triangles.Clear();
            var count = path.Length;
            var ring = new List<int>(count);
            var signedArea = 0f;
            for (var i = 0; i < count; i++)
            {
                ring.Add(i);
                // The shoelace sum taken from the origin. Its sign gives the winding, which way
                // records as ±1.
                signedArea += Cross(Vector3.zero, path[i], path[(i + 1) % count]);
            }
            var way = signedArea >= 0f ? 1f : -1f;

            var stalled = 0;
            // stalled counts corners passed over since the last ear. A whole lap with no ear ends
            // the loop, so a path that is not simple cannot spin forever.
            for (var corner = 0; ring.Count >= 3 && stalled < ring.Count;)
            {
                var size = ring.Count;
                var a = ring[corner % size];
                var b = ring[(corner + 1) % size];
                var c = ring[(corner + 2) % size];

                // A corner that is not an ear is passed over; a flat one is
                // dropped without a triangle.
                var wound = Cross(path[a], path[b], path[c]) * way;
                // Positive means the corner turns the same way as the path, so it is convex.
                var ear = wound > 0f;
                for (var k = 0; k < size && ear; k++)
                {
                    var i = ring[k];
                    ear = i == a || i == b || i == c || !Inside(path[i], path[a], path[b], path[c], way);
                }
                if (!ear && wound != 0f)
                {
                    corner++;
                    stalled++;
                    continue;
                }

                if (ear)
                {
                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(c);
                }
                // The middle corner is removed. Each removal leaves one corner fewer, so at most n
                // - 2 triangles are made.
                ring.RemoveAt((corner + 1) % size);
                stalled = 0;
            }
        }

        /// <summary>
        /// z is ignored. The result is positive when a, b, c turn counter-clockwise.
        /// </summary>
        private static float Cross(Vector3 a, Vector3 b, Vector3 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

        /// <summary>
        /// Points on an edge count as inside, so they too stop an ear.
        /// </summary>
        private static bool Inside(Vector3 p, Vector3 a, Vector3 b, Vector3 c, float way)
            => Cross(a, b, p) * way >= 0f && Cross(b, c, p) * way >= 0f && Cross(c, a, p) * way >= 0f;

        private static void Destroy(ref Mesh mesh)
        {
            if (mesh != null)
            {
                // Object.Destroy cannot run in edit mode, so DestroyImmediate is used there.
                if (Application.isPlaying) Object.Destroy(mesh);
                else Object.DestroyImmediate(mesh);
            }
            mesh = null;
        }

        // The collider's mesh, or null where no enabled collider is.
        internal Mesh ColliderShape(out Matrix4x4 matrix)
        {
            Path = null;
            if (Collider == null || !Collider.enabled)
            {
                matrix = Matrix4x4.identity;
                return null;
            }
            return ColliderMesh(out matrix);
        }

        // A collider's mesh, built once per shape, and the matrix that places
        // it now: its rigidbody's pose, or else how far the collider's
        // transform moved since the build.
        private Mesh ColliderMesh(out Matrix4x4 matrix)
        {
            var placed = Collider.transform.localToWorldMatrix;
            // The mesh is rebuilt only when the shape's hash changes, not when the collider moves.
            var hash = Collider.GetShapeHash();
            if (m_Mesh == null || hash != m_Hash)
            {
                Destroy(ref m_Mesh);
                m_Mesh = Collider.CreateMesh(false, false);
                m_Hash = hash;
                m_BuiltAt = placed;
                if (m_Mesh != null) m_Mesh.hideFlags = HideFlags.HideAndDontSave;
            }

            var body = Collider.attachedRigidbody;
            // With a rigidbody the mesh follows the body's pose, with scale left at one. Without
            // one, it follows the transform's change since the build. A move of (3, 0) since the
            // build gives a translation of (3, 0).
            matrix = body != null
                ? Matrix4x4.TRS(body.transform.position, body.transform.rotation, Vector3.one)
                : placed * m_BuiltAt.inverse;
            return m_Mesh;
        }
    }
}
