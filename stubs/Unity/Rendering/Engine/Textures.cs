// Stand-in for Unity's textures (stubs/Unity): only the members this project calls; every texture keeps its pixels on the CPU (row 0 at the bottom).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal Color[] m_Pixels;
        // Until something writes single pixels, a cleared texture is one colour and keeps no array.
        internal Color m_Uniform;
        int m_Width, m_Height;
        GraphicsFormat m_Format = GraphicsFormat.R8G8B8A8_UNorm;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public virtual GraphicsFormat graphicsFormat { get => m_Format; set => m_Format = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        protected Texture() { name = ""; }

        // The stored pixels, made (in the last clear colour, else black) on first use and remade when the size changed.
        internal Color[] Pixels
        {
            get
            {
                int n = Math.Max(width, 0) * Math.Max(height, 0);
                if (m_Pixels == null || m_Pixels.Length != n)
                {
                    m_Pixels = new Color[n];
                    if (m_Uniform != default) Array.Fill(m_Pixels, m_Uniform);
                }
                return m_Pixels;
            }
        }

        static int Wrap(int i, int n, TextureWrapMode mode) =>
            mode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);

        internal Color Texel(int x, int y, TextureWrapMode mode)
        {
            if (width <= 0 || height <= 0) return Color.clear;
            if (m_Pixels == null) return m_Uniform;
            return Pixels[Wrap(y, height, mode) * width + Wrap(x, width, mode)];
        }

        internal Color Sample(float u, float v, bool bilinear, TextureWrapMode mode)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            if (!bilinear) return Texel((int)Math.Round(x), (int)Math.Round(y), mode);
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            var bottom = Color.Lerp(Texel(x0, y0, mode), Texel(x0 + 1, y0, mode), fx);
            var top = Color.Lerp(Texel(x0, y0 + 1, mode), Texel(x0 + 1, y0 + 1, mode), fx);
            return Color.Lerp(bottom, top, fy);
        }

        internal void Fill(Color color) { m_Pixels = null; m_Uniform = color; }

        // A Blit: every pixel of this texture samples the source at its own uv * scale + offset.
        internal void CopyFrom(Texture source, Vector2 scale, Vector2 offset)
        {
            if (source.m_Pixels == null) { Fill(source.m_Uniform); return; }
            var to = Pixels;
            if (source.width == width && source.height == height && scale == Vector2.one && offset == Vector2.zero)
            {
                Array.Copy(source.Pixels, to, to.Length);
                return;
            }
            bool bilinear = source.filterMode != FilterMode.Point;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    to[y * width + x] = source.Sample((x + 0.5f) / width * scale.x + offset.x, (y + 0.5f) / height * scale.y + offset.y, bilinear, TextureWrapMode.Clamp);
        }

        // Copies a block of texels, clipped to both textures.
        internal static void CopyRegion(Texture src, int srcX, int srcY, int w, int h, Texture dst, int dstX, int dstY)
        {
            var from = src.Pixels;
            var to = dst.Pixels;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int sx = srcX + i, sy = srcY + j, dx = dstX + i, dy = dstY + j;
                    if (sx < 0 || sy < 0 || sx >= src.width || sy >= src.height || dx < 0 || dy < 0 || dx >= dst.width || dy >= dst.height) continue;
                    to[dy * dst.width + dx] = from[sy * src.width + sx];
                }
        }
    }

    public class Texture2D : Texture
    {
        bool m_Linear;
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; } = 1;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Linear = linear;
            Reinitialize(width, height, textureFormat, mipChain);
        }

        public override GraphicsFormat graphicsFormat =>
            GraphicsFormatUtility.GetGraphicsFormat(format, !m_Linear && QualitySettings.activeColorSpace == ColorSpace.Linear);

        static Texture2D s_White, s_Black;
        static Texture2D Builtin(ref Texture2D cache, string name, Color color)
        {
            if (cache != null) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
            cache.Fill(color);
            return cache;
        }
        public static Texture2D whiteTexture => Builtin(ref s_White, "UnityWhite", Color.white);
        public static Texture2D blackTexture => Builtin(ref s_Black, "UnityBlack", Color.clear);

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            mipmapCount = hasMipMap ? 1 + (int)Math.Floor(Math.Log2(Math.Max(Math.Max(width, height), 1))) : 1;
            m_Pixels = null; m_Uniform = default;
            return true;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says; Unity clamps
        /// or repeats them according to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)] = color;
        /// <summary>
        /// SetPixels and SetPixels32 ignore miplevel and write only the one stored level, while
        /// Unity writes the mip level it is given.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel = 0) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            var to = Pixels;
            for (int i = 0; i < Math.Min(colors.Length, to.Length); i++) to[i] = colors[i];
        }
        public Color GetPixel(int x, int y) => Texel(x, y, wrapMode);
        public Color32[] GetPixels32(int miplevel = 0) => Array.ConvertAll(Pixels, c => (Color32)c);

        /// <summary>
        /// mipLevel is ignored and the bytes are decoded straight into the stored base-level
        /// colours; Unity copies them into the given mip level of the texture's raw data.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct =>
            Texels.Decode(MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex)), Texels.Layout(format), Pixels);

        /// <summary>
        /// Nothing is uploaded and no mipmaps are built, because pixel writes already land in the
        /// stored colours; in Unity the changes reach the GPU only on Apply, which also rebuilds
        /// mipmaps when updateMipmaps is true.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        // Copies from the active render texture's stored pixels; with none active there is no screen to read.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            if (from == null) return;
            CopyRegion(from, (int)source.x, (int)source.y, (int)source.width, (int)source.height, this, destX, destY);
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public int depthBufferBits { get; set; }
        public bool autoGenerateMips { get; set; }

        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            depthStencilFormat = depthBufferBits > 0 ? GraphicsFormat.D24_UNorm_S8_UInt : GraphicsFormat.None;
            msaaSamples = 1;
            volumeDepth = 1;
            mipCount = -1;
            autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        RenderTextureDescriptor m_Desc;
        bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, GraphicsFormatUtility.GetGraphicsFormat(format, readWrite), depth)) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(RenderTextureDescriptor desc) { m_Desc = desc; }

        public static RenderTexture active { get; set; }

        public override int width { get => m_Desc.width; set => m_Desc.width = value; }
        public override int height { get => m_Desc.height; set => m_Desc.height = value; }
        public override GraphicsFormat graphicsFormat { get => m_Desc.graphicsFormat; set => m_Desc.graphicsFormat = value; }

        /// <summary>
        /// Only marks the texture created and makes its CPU pixel array; Unity allocates the
        /// texture on the GPU.
        /// </summary>
        public bool Create() { m_Created = true; _ = Pixels; return true; }
        public void Release() { m_Created = false; m_Pixels = null; m_Uniform = default; }
        public bool IsCreated() => m_Created;
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex, true, quality);

        // Image files run top row first, textures bottom row first.
        static byte[] Encode(Texture2D tex, bool jpg, int quality)
        {
            int w = tex.width, h = tex.height, comps = tex.format == TextureFormat.RGB24 || jpg ? 3 : 4;
            var bytes = new byte[w * h * comps];
            var px = tex.Pixels;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    int o = ((h - 1 - y) * w + x) * comps;
                    bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b;
                    if (comps == 4) bytes[o + 3] = c.a;
                }
            using var stream = new MemoryStream();
            var writer = new StbImageWriteSharp.ImageWriter();
            var components = comps == 4 ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            if (jpg) writer.WriteJpg(bytes, w, h, components, stream, quality);
            else writer.WritePng(bytes, w, h, components, stream);
            return stream.ToArray();
        }
    }

    public static class ScreenCapture
    {
        // There is no back buffer here: the capture is a black texture the size of the screen.
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }

    // Raw texel data: channel order and bytes per channel of a format, to and from stored colours.
    internal static class Texels
    {
        internal readonly struct Format
        {
            public readonly string order; public readonly int size; public readonly bool half;
            public Format(string order, int size, bool half) { this.order = order; this.size = size; this.half = half; }
        }

        internal static Format Layout(TextureFormat f) => f switch
        {
            TextureFormat.ARGB32 => new Format("ARGB", 1, false),
            TextureFormat.BGRA32 => new Format("BGRA", 1, false),
            TextureFormat.Alpha8 => new Format("A", 1, false),
            TextureFormat.R16 => new Format("R", 2, false),
            _ => Layout(GraphicsFormatUtility.GetGraphicsFormat(f, false)),
        };

        internal static Format Layout(GraphicsFormat f)
        {
            var name = f.ToString();
            int cut = name.IndexOf('_'), bits = 0;
            string order = "";
            for (int i = 0; i < Math.Max(cut, 0); i++)
                if (char.IsLetter(name[i])) order += name[i];
                else if (order.Length == 1) bits = bits * 10 + name[i] - '0';
            return bits switch
            {
                8 => new Format(order, 1, false),
                16 => new Format(order, 2, name.EndsWith("SFloat")),
                32 => new Format(order, 4, false),
                _ => new Format("RGBA", 4, false),
            };
        }

        static float Get(Color c, char ch) => ch switch { 'R' => c.r, 'G' => c.g, 'B' => c.b, _ => c.a };

        internal static byte[] Encode(IList<Color> pixels, Format f)
        {
            int stride = f.order.Length * f.size;
            var bytes = new byte[pixels.Count * stride];
            for (int i = 0; i < pixels.Count; i++)
                for (int k = 0; k < f.order.Length; k++)
                {
                    float v = Get(pixels[i], f.order[k]);
                    var at = bytes.AsSpan(i * stride + k * f.size);
                    if (f.size == 1) at[0] = (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
                    else if (f.size == 4) BinaryPrimitives.WriteSingleLittleEndian(at, v);
                    else if (f.half) BinaryPrimitives.WriteHalfLittleEndian(at, (Half)v);
                    else BinaryPrimitives.WriteUInt16LittleEndian(at, (ushort)Math.Round(Math.Clamp(v, 0f, 1f) * 65535f));
                }
            return bytes;
        }

        internal static void Decode(ReadOnlySpan<byte> data, Format f, Color[] into)
        {
            int stride = f.order.Length * f.size;
            for (int i = 0; i < into.Length && (i + 1) * stride <= data.Length; i++)
            {
                var c = new Color(0f, 0f, 0f, 1f);
                for (int k = 0; k < f.order.Length; k++)
                {
                    var at = data.Slice(i * stride + k * f.size);
                    float v = f.size == 1 ? at[0] / 255f
                        : f.size == 4 ? BinaryPrimitives.ReadSingleLittleEndian(at)
                        : f.half ? (float)BinaryPrimitives.ReadHalfLittleEndian(at)
                        : BinaryPrimitives.ReadUInt16LittleEndian(at) / 65535f;
                    switch (f.order[k]) { case 'R': c.r = v; break; case 'G': c.g = v; break; case 'B': c.b = v; break; default: c.a = v; break; }
                }
                into[i] = c;
            }
        }

        internal static NativeArray<T> ToNative<T>(byte[] bytes) where T : struct =>
            new NativeArray<T>(MemoryMarshal.Cast<byte, T>(bytes).ToArray(), Allocator.Persistent);
    }
}
