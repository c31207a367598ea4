/*
 * Walks the 2D colliders under a root and outlines each one in world space. Box colliders and
 * every path of a polygon collider are turned into world points and drawn as paths, and any other
 * collider draws its axis-aligned bounds. One reused point list carries each outline to the path
 * drawer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Draws the 2D colliders on the stand: box and polygon colliders by their own outline,
    /// in world space; other colliders draw their bounds.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Collider Gizmo")]
    public sealed class StandColliderGizmo : MonoBehaviour, IStandGizmo
    {
        public Transform root;

        /// <summary>
        /// Scratch list shared by every outline, cleared before each one is filled so a draw call
        /// allocates no new list.
        /// </summary>
        private readonly List<Vector2> m_Points = new();

        public void DrawGizmo()
        {
            // Without a root, the colliders under this object are drawn.
            var space = root != null ? root : transform;
            var color = new Color(0.45f, 1f, 0.55f, 0.85f);
            foreach (var col in space.GetComponentsInChildren<Collider2D>())
            {
                // Disabled colliders and those on inactive objects are left out of the picture.
                if (!col.enabled || !col.gameObject.activeInHierarchy) continue;
                if (col is BoxCollider2D box)
                {
                    // Corners come from half the size around the local origin. The offset is added
                    // before TransformPoint, so the box follows the object's position, rotation
                    // and scale.
                    var h = box.size * 0.5f;
                    m_Points.Clear();
                    foreach (var corner in new[]
                    {
                        new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y),
                        new Vector2(h.x, h.y), new Vector2(-h.x, h.y)
                    })
                        m_Points.Add(box.transform.TransformPoint(box.offset + corner));
                    ShowroomGizmos.DrawPath(m_Points, color);
                }
                else if (col is PolygonCollider2D poly)
                {
                    // Each path of a polygon is drawn as its own outline, so holes and separate
                    // islands stay apart.
                    for (var p = 0; p < poly.pathCount; p++)
                    {
                        m_Points.Clear();
                        foreach (var point in poly.GetPath(p))
                            m_Points.Add(poly.transform.TransformPoint(point + poly.offset));
                        ShowroomGizmos.DrawPath(m_Points, color);
                    }
                }
                else
                {
                    // Bounds are an axis-aligned world box, so rotated shapes of other kinds draw
                    // larger than they are.
                    var b = col.bounds;
                    ShowroomGizmos.DrawRect(new Rect(b.min, b.size), color);
                }
            }
        }
    }
}
