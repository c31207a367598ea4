// Stand-in for Unity's Graphics, GL and Gizmos (stubs/Unity): only the members this project calls; copies move stored pixels, draws are recorded for tests to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Graphics
    {
        // The Blits and CopyTextures of the last frame that made any, in order: (what, source, destination).
        public static readonly List<(string op, Texture source, Texture destination)> Recorded = new List<(string, Texture, Texture)>();
        static int s_Frame = -1;
        static void Record(string op, Texture source, Texture destination)
        {
            if (s_Frame != Time.frameCount) { Recorded.Clear(); s_Frame = Time.frameCount; }
            Recorded.Add((op, source, destination));
        }

        // A Blit to no texture goes to the screen, which the stand-in does not keep.
        public static void Blit(Texture source, RenderTexture dest)
        {
            Record("Blit", source, dest);
            if (dest != null) dest.CopyFrom(source, Vector2.one, Vector2.zero);
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            Record("CopyTexture", src, dst);
            Texture.CopyRegion(src, 0, 0, src.width, src.height, dst, 0, 0);
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            Record("CopyTexture", src, dst);
            Texture.CopyRegion(src, srcX, srcY, srcWidth, srcHeight, dst, dstX, dstY);
        }
    }

    public static class GL
    {
        public const int LINES = 1;

        // One Begin..End: its vertices with their colours, and the state they were drawn with.
        public sealed class Batch
        {
            public int mode;
            public readonly List<Vector3> vertices = new List<Vector3>();
            public readonly List<Color> colors = new List<Color>();
            public Matrix4x4 modelview, projection;
            public Rect viewport;
            public Material material;
            public int pass;
            public RenderTexture target;
        }

        // The batches drawn in the last frame that drew any (cleared when a new frame begins drawing).
        public static readonly List<Batch> Recorded = new List<Batch>();
        static int s_Frame = -1;
        static Batch s_Open;
        static Color s_Color = UnityEngine.Color.white;
        static Rect s_Viewport;
        static readonly Stack<(Matrix4x4, Matrix4x4)> s_Stack = new Stack<(Matrix4x4, Matrix4x4)>();
        static Matrix4x4 s_Projection = Matrix4x4.identity;
        internal static Material s_Material;

        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;

        public static void PushMatrix() => s_Stack.Push((modelview, s_Projection));
        public static void PopMatrix() { if (s_Stack.Count > 0) (modelview, s_Projection) = s_Stack.Pop(); }
        public static void LoadProjectionMatrix(Matrix4x4 mat) => s_Projection = mat;
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
        public static void Viewport(Rect pixelRect) => s_Viewport = pixelRect;

        public static void Begin(int mode)
        {
            if (s_Frame != Time.frameCount) { Recorded.Clear(); s_Frame = Time.frameCount; }
            s_Open = new Batch
            {
                mode = mode, modelview = modelview, projection = s_Projection, viewport = s_Viewport,
                material = s_Material, pass = s_Material != null ? s_Material.m_Pass : -1, target = RenderTexture.active,
            };
        }
        public static void Color(Color c) => s_Color = c;
        public static void Vertex(Vector3 v) { s_Open?.vertices.Add(v); s_Open?.colors.Add(s_Color); }
        public static void End() { if (s_Open != null) Recorded.Add(s_Open); s_Open = null; }

        // Clears the active render texture's stored pixels; the screen is not kept.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }
    }

    public static class Gizmos
    {
        // The shapes asked for in the last frame that asked: (kind, centre or start, size or end, colour). The player never calls OnDrawGizmos.
        public static readonly List<(string shape, Vector3 a, Vector3 b, Color color)> Recorded = new List<(string, Vector3, Vector3, Color)>();
        static int s_Frame = -1;
        static void Record(string shape, Vector3 a, Vector3 b)
        {
            if (s_Frame != Time.frameCount) { Recorded.Clear(); s_Frame = Time.frameCount; }
            Recorded.Add((shape, a, b, color));
        }
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) => Record("Line", from, to);
        public static void DrawWireCube(Vector3 center, Vector3 size) => Record("WireCube", center, size);
    }
}
