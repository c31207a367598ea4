using System.Collections.Generic;
using WelraRel.LightsStudio;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The showroom's drawing layer: selection rings, outlines and Gizmos are all submitted as line
    /// segments and drawn after the camera has rendered.
    /// <para>
    /// The Scene view's own Gizmos are editor-only; the <b>Gizmos</b> button draws the same
    /// information in the player. Submission requires no context — the director calls
    /// <see cref="Clear"/> and the drawing methods from its own <c>Update</c>/<c>LateUpdate</c> — and
    /// <see cref="Attach"/> registers one end-of-camera draw of all of them.
    /// </para>
    /// </summary>
    public static class ShowroomGizmos
    {
        /// <summary>
        /// Endpoints are Vector3; lines submitted through DrawLine get z = 0.
        /// </summary>
        struct Line { public Vector3 a, b; public Color color; }

        static readonly List<Line> s_Lines = new List<Line>();
        static Material s_Material;
        /// <summary>
        /// Only this camera draws the lines; other cameras return at once.
        /// </summary>
        static Camera s_Camera;

        public static readonly Color Blue = new Color(0.3f, 0.6f, 1f, 0.9f);
        public static readonly Color White = new Color(1f, 1f, 1f, 0.75f);
        public static readonly Color Amber = new Color(1f, 0.75f, 0.25f, 0.85f);

        internal static void Attach(Camera camera, Shader shader)
        {
            s_Camera = camera;
            if (s_Material == null && shader != null)
            {
                s_Material = new Material(shader);
                // The material is neither saved nor shown in the hierarchy, and it is created only
                // once across Attach calls.
                s_Material.hideFlags = HideFlags.HideAndDontSave;
            }
            // Removing first keeps repeated Attach calls from registering Draw twice.
            RenderPipelineManager.endCameraRendering -= Draw;
            RenderPipelineManager.endCameraRendering += Draw;
        }

        internal static void Detach()
        {
            RenderPipelineManager.endCameraRendering -= Draw;
            s_Lines.Clear();
        }

        internal static void Clear() => s_Lines.Clear();

        public static void DrawLine(Vector2 a, Vector2 b, Color color) =>
            s_Lines.Add(new Line { a = a, b = b, color = color });

        public static void DrawRect(Rect r, Color color)
        {
            DrawLine(new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), color);
            DrawLine(new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), color);
            DrawLine(new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax), color);
            DrawLine(new Vector2(r.xMin, r.yMax), new Vector2(r.xMin, r.yMin), color);
        }

        public static void DrawCircle(Vector2 c, float radius, Color color, int segments = 40)
        {
            var previous = c + new Vector2(radius, 0f);
            for (var i = 1; i <= segments; i++)
            {
                // At i = segments the angle is 2π, so the circle closes back on its starting
                // point.
                var a = i * Mathf.PI * 2f / segments;
                var next = c + radius * new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                DrawLine(previous, next, color);
                previous = next;
            }
        }

        public static void DrawPath(IReadOnlyList<Vector2> points, Color color)
        {
            for (var i = 0; i < points.Count; i++)
                DrawLine(points[i], points[(i + 1) % points.Count], color);
        }

        static void Draw(ScriptableRenderContext context, Camera camera)
        {
            // With no lineShader there is no material, so nothing is drawn.
            if (camera != s_Camera || s_Lines.Count == 0 || s_Material == null) return;
            GL.PushMatrix();
            // The viewport and matrices match the camera's narrowed rect, so world-space vertices
            // land where the camera shows them.
            GL.Viewport(camera.pixelRect);
            GL.LoadProjectionMatrix(GL.GetGPUProjectionMatrix(camera.projectionMatrix, false));
            GL.modelview = camera.worldToCameraMatrix;
            s_Material.SetPass(0);
            GL.Begin(GL.LINES);
            foreach (var line in s_Lines) { GL.Color(line.color); GL.Vertex(line.a); GL.Vertex(line.b); }
            GL.End();
            GL.PopMatrix();
        }
    }
}
