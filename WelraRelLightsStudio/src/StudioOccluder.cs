using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;
using UnityEngine.U2D;

namespace WelraRel.LightsStudio
{
    // Put this on an object that blocks a Studio Light: a wall, a prop, a character standing in the way.
    // Put it on an empty child under a prop and move the child, to say where the object's blocking part is.
    // It uses whatever is already there: its sprite, or a Collider2D if it has one.
    // Its sprite's own shape is used, so a slanted sprite (the walls drawn right in the map) blocks like the wall it is.
    [ExecuteAlways, DisallowMultipleComponent]
    [AddComponentMenu("2D Lights Studio/Studio Occluder")]
    public sealed class StudioOccluder : MonoBehaviour
    {
    [Tooltip("Sprite alpha at and above this blocks light. Lower it for soft-edged or " +
             "semi-transparent sprites that should still cast shadows.")]
    [Range(0.05f, 1f)] public float alphaCutoff = 0.5f;
    [Tooltip("Scales how deep light reaches into this sprite: each light's Surface Reach, and the Look's " + "Penetration. 0 keeps the whole sprite in shadow.")] [Range(0f, 2f)] public float lightDepth = 1f;
    [Tooltip("How strongly light shows on this sprite, relative to the Look's Surface Light. 0 leaves it dark " + "and it bounces nothing.")] [Range(0f, 2f)] public float surfaceLight = 1f;
    [Tooltip("Tints the light this surface bounces back into the scene.")] [ColorUsage(false)] public Color bounceTint = Color.white;
    [Tooltip("How far the object hangs above the ground, in world units: a lamp on a chain, a beam, a " +
             "bridge, a canopy. It then takes the span from Lift to Lift + Height, and light passes under " +
             "it as well as over it, so its shadow lies off to the side. 0 stands it on the ground.")]
    [Min(0f)] public float lift;
    [Tooltip("How tall this object is, in world units: from the ground, or with Lift from its underside up. A light " +
             "higher than its top shines over it: its shadow is short and its top is lit. A light at or " +
             "below its top is blocked as usual.")] [Min(0f)] public float height = 0.5f;
    [Tooltip("What blocks light. Auto: the footprint when the Look's Camera is Three-quarter, the sprite anywhere " +
             "else. Sprite: the whole picture, right from above or from the side. Collider: the Collider2D " +
             "on the object, the box at its foot. Footprint: the bottom band of the sprite, Footprint Depth " +
             "tall, where an object drawn standing up the screen meets the ground. Profile: the footprint " +
             "with each column of the sprite as tall as it is drawn, Height at its top: a trunk on the " +
             "ground and a crown above it, so the shadow is the silhouette's.")]
    public StudioOccluderShape shape;
    [Tooltip("Footprint: how tall the band at the bottom of the sprite is, in world units: how deep the object is on " +
             "the ground, seen at an angle.")] [Min(0.01f)] public float footprintDepth = 0.25f;
    [Tooltip("A thing that stays where it is, for the bake of a Studio Bake Area: with the renderer feature's " +
             "Lighting set to Baked or Hybrid its shadows in the baked light (the sky, the bounce, glows and " +
             "lamps marked Baked) are read from the bake, as it stood when baked. Off for a thing that moves " +
             "(a crate the player pushes, a door, a character): it is left out of the bake, so it leaves no " +
             "shadow behind where it stood, and it still blocks every light solved live.")]
    public bool baked = true;

    // The Look's Camera, as the world setting stands it: whether a sprite blocks by its footprint.
    internal static bool ThreeQuarter;
    // What counts for this object: its own setting, or where the Auto choice points right now.
    // With no renderer only a collider can shape it, whatever the setting.
    internal StudioOccluderShape ShapeInUse => Target == null ? StudioOccluderShape.Collider
        : shape == StudioOccluderShape.Auto
        ? (ThreeQuarter && Target is SpriteRenderer ? StudioOccluderShape.Footprint : StudioOccluderShape.Sprite)
        : shape;
    internal bool MeshShaped
    {
        get
        {
            // With no renderer only a collider can shape the occluder, so the Collider rule
            // decides.
            StudioOccluderShape shape = Target != null ? ShapeInUse : StudioOccluderShape.Collider;
            if (shape == StudioOccluderShape.Collider) return m_Body.Collider != null && m_Body.Collider.enabled;
            if (shape != StudioOccluderShape.Footprint && shape != StudioOccluderShape.Profile) return false;
            // Footprint and Profile need a simple sprite with a sprite set. Tiled and sliced
            // drawing fall back to the body's shape.
            return Target is SpriteRenderer s && s.sprite != null && s.drawMode == SpriteDrawMode.Simple;
        }
    }
    // A footprint or profile drawn standing up the screen, with no StudioSurface of its own: the
    // band above its ground line is the object's own surface, lit by the lamps in front of it.
    internal bool StandsUp => MeshShaped && (ShapeInUse == StudioOccluderShape.Footprint
                                             || ShapeInUse == StudioOccluderShape.Profile)
                              && !m_HasSurface;
    // Where the object meets the ground: the bottom of its drawn box.
    internal float FootLine => Target.bounds.min.y;
    // How far above the ground line a standing footprint's lit top reaches.
    internal float TopRise => StandsUp && ShapeInUse == StudioOccluderShape.Footprint
        ? Mathf.Min((lift + height) * StudioLight.FlameDrop, 31f) : 0f;
    internal bool HasSurface => m_HasSurface;
    // Tells the sprite's material, through its property block, whether the object stands up, its
    // ground line and how far its top rises above it; only when that has changed.
    internal void TellSurface()
    {
        // x flags a standing surface, y is the ground line and z how far the top rises. A renderer
        // that doesn't stand up gets all zeros.
        Vector4 wanted = StandsUp ? new Vector4(1f, FootLine, TopRise, 0f) : Vector4.zero;
        if (wanted == m_SurfaceTold || Target == null) return;
        s_SurfaceBlock ??= new MaterialPropertyBlock();
        // The shared block is read back from the renderer first, so other values set on it
        // survive.
        Target.GetPropertyBlock(s_SurfaceBlock);
        s_SurfaceBlock.SetVector(s_SurfaceId, wanted);
        Target.SetPropertyBlock(s_SurfaceBlock);
        m_SurfaceTold = wanted;
    }
    private static readonly int s_SurfaceId = Shader.PropertyToID("_LsSurface");

    public float Top => lift + height;
    internal bool Lifted => lift > 0.0001f;
    internal Renderer Target => m_Body.Target;
    // Whether there is an object to find its shape from: an enabled renderer, or a shape without one.
    internal bool IsDrawn => Target != null
        ? Target.enabled && (!MeshShaped || Shape(out _) != null) : Shape(out _) != null;
    internal bool IsSolid => IsDrawn && IsOpaque;
    // Whether the sprite blocks light fully: transparent and translucent parts of an object let
    // light through.
    internal bool IsOpaque
    {
        get
        {
            // A tilemap blocks by its whole colour alpha. A renderer that is not a sprite always
            // blocks, and so does a sprite under the Collider shape.
            if (m_Tilemap != null) return m_Tilemap.color.a >= alphaCutoff;
            var sprite = Target as SpriteRenderer;
            return sprite == null || sprite.color.a >= alphaCutoff || ShapeInUse == StudioOccluderShape.Collider;
        }
    }
    // The occluder's own picture, in the world: the sprite's drawn box, or the collider's.
    internal Bounds Bounds
    {
        get
        {
            if (!MeshShaped) return m_Body.Bounds;
            if (ShapeInUse == StudioOccluderShape.Collider) return m_Body.Collider.bounds;
            PlaceShape((SpriteRenderer)Target);
            // Starting from the first point with no size keeps the box from reaching out to the
            // origin.
            Bounds world = new Bounds(m_World[0], Vector3.zero);
            foreach (Vector2 point in m_World) world.Encapsulate(point);
            // The box keeps the renderer's depth, not the footprint's.
            world.center = new Vector3(world.center.x, world.center.y, Target.bounds.center.z);
            return world;
        }
    }
    // Where the occluder sorts. 0 for a bare collider.
    internal int SortingLayer => Target != null ? Target.sortingLayerID : 0;
    internal int SortingOrder => Target != null ? Target.sortingOrder : 0;

    internal Mesh Shape(out Matrix4x4 matrix)
    {
        if (!MeshShaped)
        {
            return m_Body.Shape(this, out matrix);
        }
        if (ShapeInUse == StudioOccluderShape.Collider) return m_Body.ColliderShape(out matrix);
        if (ShapeInUse == StudioOccluderShape.Profile)
        {
            Mesh ground = ProfileMeshes(out matrix, out Mesh above, out _, out _, out _);
            // Null only when the sprite yields no column at all.
            return ground != null ? ground : above;
        }
        return FootprintMesh(out matrix);
    }
    // The Profile shape: for each column of the sprite, a quad the footprint band tall on the ground
    // and one for what hangs above it, each carrying in its UV the heights the column reaches.
    // groundTop, upperLow and upperTop are the extremes of those heights.
    internal Mesh ProfileMeshes(out Matrix4x4 matrix, out Mesh upper, out float groundTop,
        out float upperLow, out float upperTop)
    {
        SpriteRenderer sprite = (SpriteRenderer)Target;
        PlaceShape(sprite);
        matrix = transform.localToWorldMatrix;
        // Footprint Depth is not checked here, because PlaceShape clears m_ProfileMade when that
        // or the vertical scale changes.
        if (!m_ProfileMade || m_ProfileHeight != height || m_ProfileFlipX != m_FlipX || m_ProfileFlipY != m_FlipY)
            MakeProfile(sprite.sprite);
        upper = m_ProfileUpper;
        groundTop = m_GroundTop;
        upperLow = m_UpperLow;
        upperTop = m_UpperTop;
        return m_ProfileGround;
    }
    private void MakeProfile(Sprite sprite)
    {
        m_ProfileMade = true;
        m_ProfileHeight = height;
        m_ProfileFlipX = m_FlipX;
        m_ProfileFlipY = m_FlipY;
        DestroyMesh(ref m_ProfileGround);
        DestroyMesh(ref m_ProfileUpper);
        m_GroundTop = m_UpperTop = 0f;
        // Starts at MaxValue so the first hanging column sets it; it is put back to 0 when no
        // column hangs.
        m_UpperLow = float.MaxValue;
        PaintMesh(sprite, out Vector2[] points, out ushort[] triangles);
        float left = float.MaxValue;
        float right = float.MinValue;
        float bottom = float.MaxValue;
        float top = float.MinValue;
        foreach (Vector2 p in points)
        {
            left = Mathf.Min(left, p.x);
            right = Mathf.Max(right, p.x);
            bottom = Mathf.Min(bottom, p.y);
            top = Mathf.Max(top, p.y);
        }
        // A flat sprite would make every height below divide by zero.
        float range = Mathf.Max(top - bottom, 0.0001f);
        // Footprint Depth is in world units, so it is divided by the vertical scale to get
        // sprite-local units: 0.25 at a scale of 2 is 0.125. The floor keeps a zero scale from
        // dividing by zero.
        float strip = footprintDepth / Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.y));
        List<Vector3> ground = new List<Vector3>();
        List<Vector2> groundUv = new List<Vector2>();
        List<Vector3> above = new List<Vector3>();
        List<Vector2> aboveUv = new List<Vector2>();
        var run = new List<Vector2>();
        float columnWidth = (right - left) / ProfileColumns;
        for (int column = 0; column < ProfileColumns; column++)
        {
            float x = left + (column + 0.5f) * columnWidth;
            run.Clear();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                if (!CutColumn(points[triangles[i]], points[triangles[i + 1]],
                        points[triangles[i + 2]], x, out Vector2 cut)) continue;
                run.Add(cut);
            }
            if (run.Count == 0) continue;
            run.Sort((a, b) => a.x.CompareTo(b.x));
            var groundRun = new List<Vector2> { run[0] };
            for (int r = 1; r < run.Count; r++)
            {
                Vector2 last = groundRun[groundRun.Count - 1];
                // Runs come sorted by their low end; one that starts within 1% of the sprite's
                // height above the last run's top joins it, so hairline seams between triangles
                // don't split a column. With a range of 2, gaps under 0.02 close.
                if (run[r].x <= last.y + range * 0.01f)
                    groundRun[groundRun.Count - 1] = new Vector2(last.x, Mathf.Max(last.y, run[r].y));
                else groundRun.Add(run[r]);
            }
            int start = 0;
            float x0 = left + column * columnWidth;
            float x1 = x0 + columnWidth;
            // A run starting within the footprint band counts as standing on the ground. Its top
            // becomes a height scaled from the sprite onto Height: bottom 0, range 2, Height 0.5
            // and a top at 1.2 give 0.3.
            if (groundRun[0].x <= bottom + strip)
            {
                float topHeight = (groundRun[0].y - bottom) / range * height;
                Quad(ground, groundUv, x0, x1, bottom, bottom + strip, new Vector2(topHeight, 0f));
                m_GroundTop = Mathf.Max(m_GroundTop, topHeight);
                start = 1;
            }
            // Everything above the ground run becomes one hanging quad, from its lowest start to
            // its highest top, so gaps between hanging parts are filled.
            if (start < groundRun.Count)
            {
                float low = (groundRun[start].x - bottom) / range * height;
                float high = (groundRun[groundRun.Count - 1].y - bottom) / range * height;
                // Both quads lie in the footprint band; the heights they stand for travel only in
                // the UV.
                Quad(above, aboveUv, x0, x1, bottom, bottom + strip, new Vector2(low, high));
                m_UpperLow = Mathf.Min(m_UpperLow, low);
                m_UpperTop = Mathf.Max(m_UpperTop, high);
            }
        }
        m_ProfileGround = ground.Count > 0 ? Strip(ground, groundUv, "Studio Profile Ground") : null;
        m_ProfileUpper = above.Count > 0 ? Strip(above, aboveUv, "Studio Profile Hanging") : null;
        if (m_ProfileUpper == null) m_UpperLow = 0f;
    }
    // Where the vertical line x cuts one triangle: the low and the high height of what it crosses.
    private static bool CutColumn(Vector2 a, Vector2 b, Vector2 c, float x, out Vector2 run)
    {
        float low = float.MaxValue;
        float high = float.MinValue;
        void Edge(Vector2 p, Vector2 q)
        {
            bool wayP = p.x <= x;
            // An edge counts when its ends lie on either side of x, or when its first end lies
            // exactly on x. A near-vertical edge takes p.y instead of dividing by almost nothing.
            if (wayP == (q.x <= x) && p.x != x) return;
            float y = Mathf.Abs(q.x - p.x) < 0.0000001f ? p.y : Mathf.Lerp(p.y, q.y, (x - p.x) / (q.x - p.x));
            low = Mathf.Min(low, y);
            high = Mathf.Max(high, y);
        }
        Edge(a, b);
        Edge(b, c);
        Edge(c, a);
        run = new Vector2(low, high);
        // False when the line misses the triangle or only touches a corner, since then low and
        // high are equal.
        return high > low;
    }
    private void Quad(List<Vector3> points, List<Vector2> uvs, float x0, float x1, float y0, float y1, Vector2 uv)
    {
        float mx = m_FlipX ? -1f : 1f;
        float my = m_FlipY ? -1f : 1f;
        points.Add(new Vector3(x0 * mx, y0 * my, 0f));
        points.Add(new Vector3(x1 * mx, y0 * my, 0f));
        points.Add(new Vector3(x1 * mx, y1 * my, 0f));
        points.Add(new Vector3(x0 * mx, y1 * my, 0f));
        for (int i = 0; i < 4; i++) uvs.Add(uv);
    }
    // Quads in the order they were pushed, with the triangle order that keeps the facing the one the
    // single mesh had: every two reflections and the two cancel, one takes the other back over.
    private Mesh Strip(List<Vector3> points, List<Vector2> uvs, string name)
    {
        // With exactly one flip the quads are mirrored, so two indices of each triangle swap to
        // keep the facing.
        bool turned = m_FlipX != m_FlipY;
        var indices = new int[points.Count / 4 * 6];
        for (int q = 0, i = 0; q < points.Count; q += 4, i += 6)
        {
            indices[i] = q;
            indices[i + 1] = turned ? q + 1 : q + 2;
            indices[i + 2] = turned ? q + 2 : q + 1;
            indices[i + 3] = q;
            indices[i + 4] = turned ? q + 2 : q + 3;
            indices[i + 5] = turned ? q + 3 : q + 2;
        }
        var mesh = new Mesh();
        mesh.name = name;
        mesh.hideFlags = HideFlags.HideAndDontSave;
        mesh.SetVertices(points);
        mesh.SetUVs(0, uvs);
        mesh.triangles = indices;
        mesh.RecalculateBounds();
        return mesh;
    }
    private Mesh FootprintMesh(out Matrix4x4 matrix)
    {
        SpriteRenderer sprite = (SpriteRenderer)Target;
        PlaceShape(sprite);
        matrix = transform.localToWorldMatrix;
        // Cached until the flips change; PlaceShape destroys it when the shape itself changes.
        if (m_FootMesh != null && m_FootFlipX == m_FlipX && m_FootFlipY == m_FlipY) return m_FootMesh;
        if (m_FootMesh == null)
        {
            m_FootMesh = new Mesh();
            m_FootMesh.name = "Studio Footprint";
            m_FootMesh.hideFlags = HideFlags.HideAndDontSave;
        }
        m_FootMesh.Clear();
        var points = new Vector3[m_Local.Length];
        for (int i = 0; i < points.Length; i++)
            points[i] = new Vector3(m_FlipX ? -m_Local[i].x : m_Local[i].x,
                m_FlipY ? -m_Local[i].y : m_Local[i].y, 0f);
        // Exactly one flip mirrors the mesh, so the winding is swapped to keep the facing. Two
        // flips cancel.
        bool turned = m_FlipX != m_FlipY;
        var indices = new int[m_Triangles.Length];
        for (int i = 0; i < indices.Length; i += 3)
        {
            indices[i] = m_Triangles[i];
            indices[i + 1] = m_Triangles[turned ? i + 2 : i + 1];
            indices[i + 2] = m_Triangles[turned ? i + 1 : i + 2];
        }
        m_FootMesh.vertices = points;
        m_FootMesh.triangles = indices;
        m_FootMesh.RecalculateBounds();
        m_FootFlipX = m_FlipX;
        m_FootFlipY = m_FlipY;
        return m_FootMesh;
    }

    // Negative inside the shape: how far a point in the world is from the occluder's edge.
    internal float SignedDistance(Vector2 world)
    {
        if (MeshShaped && ShapeInUse == StudioOccluderShape.Collider)
            return ColliderDistance(m_Body.Collider, world);
        if (m_Tilemap != null) return TilemapDistance(world);
        var sprite = Target as SpriteRenderer;
        if (sprite == null || sprite.sprite == null || sprite.drawMode != SpriteDrawMode.Simple)
        {
            // The body's own collider when it has one.
            Collider2D collider = m_Body.Collider;
            if (collider != null && collider.enabled && collider.shapeCount > 0)
                return ColliderDistance(collider, world);
            // No renderer: the edges of the body's own path.
            if (Target == null && Shape(out Matrix4x4 at) != null && m_Body.Path != null)
                return PathDistance(m_Body.Path, at, world);
            Bounds bounds = Bounds; // The occluder's own box: the wall's, the object's, alone.
            Vector2 offset = new Vector2(Mathf.Abs(world.x - bounds.center.x) - bounds.extents.x,
                Mathf.Abs(world.y - bounds.center.y) - bounds.extents.y);
            // Box distance: centre 0, extents 1 and a point at (3, 0) give offset (2, −1), so 2.
            // Inside, it is the largest negative offset.
            return Vector2.Max(offset, Vector2.zero).magnitude + Mathf.Min(Mathf.Max(offset.x, offset.y), 0f);
        }
        PlaceShape(sprite);
        // The sprite's own edges, so a slanted one is, and the whole of a concave one is too.
        bool inside = false;
        float nearest = float.MaxValue;
        for (int i = 0; i < m_Outline.Length; i += 2)
        {
            Vector2 a = m_World[m_Outline[i]];
            Vector2 b = m_World[m_Outline[i + 1]];
            // Even–odd crossing test on the outline edges. Their direction doesn't matter, and the
            // crossing guard keeps b.y − a.y nonzero.
            if (a.y > world.y != b.y > world.y && world.x < a.x + (world.y - a.y) / (b.y - a.y) * (b.x - a.x))
                inside = !inside;
            nearest = Mathf.Min(nearest, SegmentDistance(world, a, b));
        }
        return inside ? -nearest : nearest;
    }

    // The occluder's four corners in the world, ordered round their middle. False for a shape
    // that is not a quad, for the Collider and Profile shapes, and for a sprite that is not simple.
    internal bool TryGetQuad(out Vector2 p0, out Vector2 p1, out Vector2 p2, out Vector2 p3)
    {
        p0 = p1 = p2 = p3 = Vector2.zero;
        var sprite = Target as SpriteRenderer;
        if (sprite == null || sprite.sprite == null || sprite.drawMode != SpriteDrawMode.Simple
            || (MeshShaped && (ShapeInUse == StudioOccluderShape.Collider
                               || ShapeInUse == StudioOccluderShape.Profile))) return false;
        PlaceShape(sprite);
        if (!m_Quad) return false;
        // Ordered round the middle so the rest of the process does not care where the first
        // point happens to fall.
        Vector2 middle = (m_World[0] + m_World[1] + m_World[2] + m_World[3]) * 0.25f;
        int a = 0, b = 1, c = 2, d = 3;
        float ta = Angle(m_World[a] - middle), tb = Angle(m_World[b] - middle);
        float tc = Angle(m_World[c] - middle), td = Angle(m_World[d] - middle);
        // A four-point insertion sort by hand.
        if (tb < ta) { (a, b) = (b, a); (ta, tb) = (tb, ta); }
        // Atan2 gives −π to π, so the corners come out counterclockwise, starting from the one
        // nearest the −x direction.
        if (tc < tb) { (b, c) = (c, b); (tb, tc) = (tc, tb); if (tb < ta) { (a, b) = (b, a); (ta, tb) = (tb, ta); } }
        if (td < tc) { (c, d) = (d, c); (tc, td) = (td, tc);
            // ta is not read again, so this last swap moves only the indices.
            if (tc < tb) { (b, c) = (c, b); (tb, tc) = (tc, tb); if (tb < ta) { (a, b) = (b, a); } } }
        p0 = m_World[a];
        p1 = m_World[b];
        p2 = m_World[c];
        p3 = m_World[d];
        return true;
    }
    private static float Angle(Vector2 v) => Mathf.Atan2(v.y, v.x);

    // Where the object is drawn in the world: its sprite's shape under its transform.
    private void PlaceShape(SpriteRenderer sprite)
    {
        Matrix4x4 placed = transform.localToWorldMatrix;
        bool foot = ShapeInUse == StudioOccluderShape.Footprint || ShapeInUse == StudioOccluderShape.Profile;
        // The shape is re-read only when the sprite, the footprint mode, or (in that mode) the
        // depth or the vertical scale it is divided by changes. A flip or a move only places the
        // points again.
        bool shapeSame = m_ShapeOf == sprite.sprite && m_Foot == foot
                         && (!foot || m_FootDepth == footprintDepth && m_FootScale == transform.lossyScale.y);
        if (shapeSame && m_FlipX == sprite.flipX && m_FlipY == sprite.flipY && m_Placed == placed) return;
        if (!shapeSame)
        {
            ReadShape(sprite.sprite);
            m_Foot = foot;
            m_FootDepth = footprintDepth;
            m_FootScale = transform.lossyScale.y;
            if (foot) ReadFootprint(sprite.sprite);
            // A new shape makes the cached footprint and profile meshes stale.
            if (m_FootMesh != null) DestroyMesh(ref m_FootMesh);
            m_ProfileMade = false;
        }
        m_ShapeOf = sprite.sprite;
        m_FlipX = sprite.flipX;
        m_FlipY = sprite.flipY;
        m_Placed = placed;
        if (m_World == null || m_World.Length != m_Local.Length)
            m_World = new Vector2[m_Local.Length];
        for (int i = 0; i < m_Local.Length; i++)
        {
            Vector2 p = m_Local[i];
            // Flips mirror the local points before the transform, as the SpriteRenderer does.
            p.x = m_FlipX ? -p.x : p.x;
            p.y = m_FlipY ? -p.y : p.y;
            m_World[i] = placed.MultiplyPoint3x4(p);
        }
    }
    // What blocks light, from the Sprite Editor: the physics shape's edges where there is one
    // (a hand-drawn outline), else the edges of the triangulation.
    private void ReadShape(Sprite sprite)
    {
        m_Local = sprite.vertices;
        // The physics shape is used only when the sprite's own mesh is a plain four-point quad. A
        // sprite with a tighter mesh keeps that mesh.
        int physics = m_Local.Length == 4 ? sprite.GetPhysicsShapeCount() : 0;
        if (physics == 0) { m_Outline = OutlineEdges(sprite.triangles); }
        else
        {
            var points = new List<Vector2>();
            var one = new List<Vector2>();
            var edges = new List<int>();
            for (int shape = 0; shape < physics; shape++)
            {
                sprite.GetPhysicsShape(shape, one);
                for (int i = 0; i < one.Count; i++)
                {
                    edges.Add(points.Count + i);
                    // Each physics path closes back to its first point.
                    edges.Add(points.Count + (i + 1) % one.Count);
                }
                points.AddRange(one);
            }
            m_Local = points.ToArray();
            m_Outline = edges.ToArray();
        }
        m_Quad = m_Local.Length == 4 && m_Outline.Length == 8
                 && (physics == 0 || Convex(m_Local)) && sprite.GetBones().Length == 0;
    }
    // The sprite's own triangles, cut where the footprint band stops: each triangle keeps its part
    // below the line, fanned into triangles, with points that meet merged into one vertex.
    private void ReadFootprint(Sprite sprite)
    {
        PaintMesh(sprite, out Vector2[] points, out ushort[] triangles);
        float foot = float.MaxValue;
        foreach (Vector2 p in points) foot = Mathf.Min(foot, p.y);
        float line = foot + footprintDepth / Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.y));
        var kept = new List<Vector2>();
        var index = new Dictionary<Vector2, int>();
        int Index(Vector2 p)
        {
            // Points are rounded to 1e-4, so the cut point two neighbouring triangles share on the
            // line becomes one vertex and OutlineEdges can see the edge between them as inner.
            p = new Vector2(Mathf.Round(p.x * 10000f) / 10000f, Mathf.Round(p.y * 10000f) / 10000f);
            if (!index.TryGetValue(p, out int i)) { i = kept.Count; index[p] = i; kept.Add(p); }
            return i;
        }
        var cut = new List<ushort>();
        var inside = new List<Vector2>(4);
        for (int i = 0; i < triangles.Length; i += 3)
        {
            inside.Clear();
            for (int c = 0; c < 3; c++)
            {
                Vector2 a = points[triangles[i + c]];
                Vector2 b = points[triangles[i + (c + 1) % 3]];
                if (a.y <= line) inside.Add(a);
                // One half-plane clip: each corner below the line is kept, and a crossing point is
                // added where an edge crosses it. A triangle leaves up to four points. The
                // division is safe because a crossing means a.y differs from b.y.
                if ((a.y <= line) != (b.y <= line)) inside.Add(Vector2.Lerp(a, b, (line - a.y) / (b.y - a.y)));
            }
            for (int f = 1; f + 1 < inside.Count; f++)
            {
                int a = Index(inside[0]), b = Index(inside[f]), c = Index(inside[f + 1]);
                // Rounding can fold fan points together, and such slivers are dropped.
                if (a == b || b == c || a == c) continue;
                // Indices are stored as ushort, so a footprint holds at most 65536 vertices.
                cut.Add((ushort)a);
                cut.Add((ushort)b);
                cut.Add((ushort)c);
            }
        }
        m_Local = kept.ToArray();
        m_Triangles = cut.ToArray();
        m_Outline = OutlineEdges(m_Triangles);
        m_Quad = m_Local.Length == 4 && m_Outline.Length == 8
                 && Convex(SortedRound(m_Local)) && sprite.GetBones().Length == 0;
    }
    // The sprite's shape as the light pass sees it: the physics shape where there is one (a
    // hand-drawn outline), else the mesh's own triangulation.
    private static void PaintMesh(Sprite sprite, out Vector2[] points, out ushort[] triangles)
    {
        points = sprite.vertices;
        triangles = sprite.triangles;
        // Same rule as ReadShape: physics shapes only on a four-vertex mesh. Each path's indices
        // are offset by the vertices already gathered. If triangulation yields nothing, the
        // sprite's own mesh stays.
        int physics = points.Length == 4 ? sprite.GetPhysicsShapeCount() : 0;
        if (physics == 0) return;
        var vertices = new List<Vector2>();
        var indices = new List<ushort>();
        var one = new List<Vector2>();
        var triangle = new List<int>();
        for (int shape = 0; shape < physics; shape++)
        {
            sprite.GetPhysicsShape(shape, one);
            var around = new Vector3[one.Count];
            for (int i = 0; i < one.Count; i++) around[i] = one[i];
            StudioBody.Triangulate(around, triangle);
            foreach (int index in triangle) indices.Add((ushort)(vertices.Count + index));
            vertices.AddRange(one);
        }
        if (indices.Count > 0)
        {
            points = vertices.ToArray();
            triangles = indices.ToArray();
        }
    }
    // Points round their centre, so whatever order they came down in is the order the edges want.
    private static Vector2[] SortedRound(Vector2[] p)
    {
        // Assumes exactly four points. The clone leaves m_Local in its own order.
        Vector2 middle = (p[0] + p[1] + p[2] + p[3]) * 0.25f;
        Vector2[] round = (Vector2[])p.Clone();
        Array.Sort(round, (a, b) => Angle(a - middle).CompareTo(Angle(b - middle)));
        return round;
    }
    private static void DestroyMesh(ref Mesh mesh)
    {
        if (mesh == null) return;
        // Destroy is not allowed outside play mode, and this component also runs in the editor.
        if (Application.isPlaying) Destroy(mesh);
        else DestroyImmediate(mesh);
        mesh = null;
    }

    private static bool Convex(Vector2[] p)
    {
        bool left = false, right = false;
        for (int i = 0; i < 4; i++)
        {
            // Each corner's sign is taken against the edge before it. Mixed signs mean a dent, and
            // a zero counts as neither side, so collinear points pass.
            float cross = Side(p[(i + 2) % 4], p[i], p[(i + 1) % 4]);
            left |= cross > 0f;
            right |= cross < 0f;
        }
        return !(left && right);
    }
    // The mesh's own outline: the edges shared by no two triangles, so touching triangles make
    // one outline and separate shapes keep their own.
    private static int[] OutlineEdges(ushort[] triangles)
    {
        var uses = new Dictionary<int, int>();
        for (int i = 0; i < triangles.Length; i += 3)
        {
            for (int c = 0; c < 3; c++)
            {
                int a = triangles[i + c], b = triangles[i + (c + 1) % 3];
                // Packs the smaller index high and the larger low, so both windings of a shared
                // edge meet on one key. Indices are ushort, so both fit: edge 3–7 is 3 << 16 | 7 =
                // 196615.
                int key = Mathf.Min(a, b) << 16 | Mathf.Max(a, b);
                uses[key] = uses.TryGetValue(key, out int used) ? used + 1 : 1;
            }
        }
        var edges = new List<int>();
        foreach (var edge in uses)
            if (edge.Value == 1)
            {
                edges.Add(edge.Key >> 16);
                edges.Add(edge.Key & 0xffff);
            }
        return edges.ToArray();
    }
    private static float Side(Vector2 p, Vector2 a, Vector2 b) => (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
    private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 d = b - a;
        // The floor keeps a zero-length segment from dividing by zero. The distance is then to its
        // point.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(d.sqrMagnitude, 1e-8f));
        return Vector2.Distance(p, a + d * t);
    }
    // A body's path edges, placed, with the sprite's own rule: every edge, including the one that
    // closes the loop back to its first point.
    private static float PathDistance(Vector3[] path, Matrix4x4 at, Vector2 world)
    {
        bool inside = false;
        float nearest = float.MaxValue;
        // Starting from the last point makes the first edge the one that closes the loop.
        Vector2 a = at.MultiplyPoint3x4(path[path.Length - 1]);
        for (int i = 0; i < path.Length; i++)
        {
            Vector2 b = at.MultiplyPoint3x4(path[i]);
            if (a.y > world.y != b.y > world.y && world.x < a.x + (world.y - a.y) / (b.y - a.y) * (b.x - a.x))
                inside = !inside;
            nearest = Mathf.Min(nearest, SegmentDistance(world, a, b));
            a = b;
        }
        return inside ? -nearest : nearest;
    }
    // A Tilemap: the distance to the nearest cell that is filled when the point's cell is empty,
    // or empty when it is filled, searching three cells out.
    private float TilemapDistance(Vector2 world)
    {
        Vector2 local = m_Tilemap.transform.InverseTransformPoint(world);
        Vector3Int center = m_Tilemap.LocalToCell(local);
        // Only the z = 0 layer of the tilemap is searched.
        center.z = 0;
        Vector2 half = 0.5f * (Vector2)m_Tilemap.cellSize;
        bool filled = m_Tilemap.HasTile(center);
        const int reach = 3;
        // Three cells out is the farthest the search reaches, so it also stands as the distance
        // when nothing differs: 3 for unit cells.
        float nearest = 6f * Mathf.Min(half.x, half.y);
        for (int y = -reach; y <= reach; y++)
            for (int x = -reach; x <= reach; x++)
            {
                var cell = new Vector3Int(center.x + x, center.y + y, 0);
                if (m_Tilemap.HasTile(cell) == filled) continue;
                Vector2 at = m_Tilemap.GetCellCenterLocal(cell);
                Vector2 offset = new Vector2(Mathf.Abs(local.x - at.x) - half.x, Mathf.Abs(local.y - at.y) - half.y);
                nearest = Mathf.Min(nearest, Vector2.Max(offset, Vector2.zero).magnitude);
            }
        Vector3 scale = m_Tilemap.transform.lossyScale;
        // Cell distances are local, so they are scaled by the smaller axis scale to reach the
        // world.
        return (filled ? -nearest : nearest) * Mathf.Min(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
    }
    // A collider's solid region: outside, the distance to its closest point; inside, how far the
    // nearest way out is, probed along eight directions up to one unit.
    private static float ColliderDistance(Collider2D collider, Vector2 world)
    {
        if (!collider.OverlapPoint(world)) return Vector2.Distance(collider.ClosestPoint(world), world);
        // Inside depth is capped at one unit, so a point deeper than that in every direction gets
        // −1.
        float deepest = 1f;
        foreach (Vector2 way in s_Ways)
        {
            float crossed = 0f;
            for (int step = 1; step <= 6; step++)
            {
                // Six steps of 1/6 unit, then four halvings, which settle the exit to within 1/96
                // unit.
                float far = 1f * step / 6f;
                // A ray already past the shallowest exit found cannot lower it, so it stops early.
                if (crossed >= deepest) break;
                if (collider.OverlapPoint(world + way * far)) { crossed = far; continue; }
                // Bisect the last gap: four more tests a ray.
                for (int bisect = 0; bisect < 4; bisect++)
                {
                    float middle = 0.5f * (crossed + far);
                    if (collider.OverlapPoint(world + way * middle)) crossed = middle;
                    else far = middle;
                }
                deepest = Mathf.Min(deepest, far);
                break;
            }
        }
        return -deepest;
    }
    private void OnEnable()
    {
        m_Body.Find(this);
        m_Tilemap = GetComponent<Tilemap>();
        m_HasSurface = TryGetComponent(out StudioSurface _);
        // Cleared so the next TellSurface writes the value again.
        m_SurfaceTold = Vector4.zero;
        StudioRegistry.Enable(this);
    }
    private void OnDisable()
    {
        StudioRegistry.Disable(this);
        // Clears the value on the material so a disabled occluder doesn't leave the sprite lit as
        // a standing surface.
        if (m_SurfaceTold != Vector4.zero && Target != null)
        {
            s_SurfaceBlock ??= new MaterialPropertyBlock();
            Target.GetPropertyBlock(s_SurfaceBlock);
            s_SurfaceBlock.SetVector(s_SurfaceId, Vector4.zero);
            Target.SetPropertyBlock(s_SurfaceBlock);
            m_SurfaceTold = Vector4.zero;
        }
        m_Body.Release();
        DestroyMesh(ref m_FootMesh);
        DestroyMesh(ref m_ProfileGround);
        DestroyMesh(ref m_ProfileUpper);
        m_ProfileMade = false;
        // Forces the shape to be read again on the next enable.
        m_ShapeOf = null;
    }
    private const int ProfileColumns = 32;
    private readonly StudioBody m_Body = new StudioBody();
    // The eight directions a point inside a collider is probed along.
    private static readonly Vector2[] s_Ways = {
        new Vector2(1f, 0f), new Vector2(.7071f, .7071f), new Vector2(0f, 1f), new Vector2(-.7071f, .7071f),
        new Vector2(-1f, 0f), new Vector2(-.7071f, -.7071f), new Vector2(0f, -1f), new Vector2(.7071f, -.7071f),
    };
    private bool m_HasSurface;
    private Vector4 m_SurfaceTold;
    private static MaterialPropertyBlock s_SurfaceBlock;
    private Sprite m_ShapeOf;
    private bool m_FlipX, m_FlipY;
    private Matrix4x4 m_Placed;
    private Vector2[] m_Local;
    private Vector2[] m_World;
    private int[] m_Outline;
    private bool m_Quad;
    private ushort[] m_Triangles;
    private bool m_Foot;
    private float m_FootDepth;
    private float m_FootScale;
    private Mesh m_FootMesh;
    private bool m_FootFlipX, m_FootFlipY;
    private Mesh m_ProfileGround, m_ProfileUpper;
    private float m_GroundTop, m_UpperLow, m_UpperTop;
    private float m_ProfileHeight;
    private bool m_ProfileFlipX, m_ProfileFlipY, m_ProfileMade;
    private Tilemap m_Tilemap;
}
}
