// Stand-in for Unity's AsyncGPUReadback, SystemInfo and QualitySettings (stubs/Unity): only the members this project calls; readbacks complete at once with the stored pixels, device facts are plain settable values.
using System;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Each request encodes the texture's stored pixels in the asked format at once and calls back
    /// before returning, so Update and WaitForCompletion have nothing to do. Mip, z, depth and
    /// layer are ignored, and a missing texture or bad region gives hasError. The SystemInfo and
    /// QualitySettings values are plain settable properties, read-only in Unity, and
    /// IsFormatSupported ignores usage.
    /// </summary>
    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] m_Data;

        internal AsyncGPUReadbackRequest(byte[] data, int width, int height) { m_Data = data; this.width = width; this.height = height; }

        public bool hasError => m_Data == null;
        public int width { get; }
        public int height { get; }
        public void Update() { }
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct =>
            m_Data != null ? Texels.ToNative<T>(m_Data) : throw new InvalidOperationException("Cannot access the data as it is not available");
    }

    // Each request reads the texture's stored pixels at once and calls back before returning.
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) =>
            Read(src, 0, src != null ? src.width : 0, 0, src != null ? src.height : 0, Texels.Layout(dstFormat), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth,
            GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) => Read(src, x, width, y, height, Texels.Layout(dstFormat), callback);

        // A missing texture or a region outside it is an error, as in Unity.
        static AsyncGPUReadbackRequest Read(Texture src, int x, int width, int y, int height, Texels.Format format, Action<AsyncGPUReadbackRequest> callback)
        {
            byte[] data = null;
            if (src != null && x >= 0 && y >= 0 && width > 0 && height > 0 && x + width <= src.width && y + height <= src.height)
            {
                var block = new Color[width * height];
                var pixels = src.Pixels;
                for (int j = 0; j < height; j++) Array.Copy(pixels, (y + j) * src.width + x, block, j * width, width);
                data = Texels.Encode(block, format);
            }
            var request = new AsyncGPUReadbackRequest(data, width, height);
            callback?.Invoke(request);
            return request;
        }
    }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback { get; set; } = true;
        public static CopyTextureSupport copyTextureSupport { get; set; } =
            CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
        public static bool graphicsUVStartsAtTop { get; set; }
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
        public static string graphicsDeviceName { get; set; } = "Stand-in (no GPU)";
        public static bool supportsGpuRecorder { get; set; }
        public static int graphicsMemorySize { get; set; } = 4096;
        // Every format but None works here.
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) => format != GraphicsFormat.None;
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static int vSyncCount { get; set; }
    }
}
