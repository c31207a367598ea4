// Stand-in for Unity's rendering enums (stubs/Unity): only the members this project calls; Unity's names and values.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R16 = 9, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, RG16 = 62, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, RG16 = 25 }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpritePackingMode { Tight, Rectangle }
    public enum SpritePackingRotation { None = 0 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum MeshTopology { Triangles = 0, Points = 5 }
    public enum CameraClearFlags { Color = 2 }
    public enum ColorSpace { Linear = 1 }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum ParticleSystemSimulationSpace { Local }
}

namespace UnityEngine.Rendering
{
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
    public enum GraphicsDeviceType { Null = 4 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4, R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8,
        R16_SFloat = 45, R16G16_SFloat = 46, R16G16B16A16_SFloat = 48,
        R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32A32_SFloat = 52,
        D24_UNorm_S8_UInt = 92,
    }

    [Flags]
    public enum GraphicsFormatUsage { None = 0, Linear = 2, Render = 16, Blend = 32 }

    public static class GraphicsFormatUtility
    {
        /// <summary>
        /// Formats not listed here, such as R16 and BGRA32, fall back to 8-bit RGBA in this stub,
        /// whereas Unity maps them to R16_UNorm and the B8G8R8A8 formats.
        /// </summary>
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB) => format switch
        {
            TextureFormat.R8 or TextureFormat.Alpha8 => isSRGB ? GraphicsFormat.R8_SRGB : GraphicsFormat.R8_UNorm,
            TextureFormat.RG16 => isSRGB ? GraphicsFormat.R8G8_SRGB : GraphicsFormat.R8G8_UNorm,
            TextureFormat.RGB24 => isSRGB ? GraphicsFormat.R8G8B8_SRGB : GraphicsFormat.R8G8B8_UNorm,
            TextureFormat.RHalf => GraphicsFormat.R16_SFloat,
            TextureFormat.RGHalf => GraphicsFormat.R16G16_SFloat,
            TextureFormat.RGBAHalf => GraphicsFormat.R16G16B16A16_SFloat,
            TextureFormat.RFloat => GraphicsFormat.R32_SFloat,
            TextureFormat.RGFloat => GraphicsFormat.R32G32_SFloat,
            TextureFormat.RGBAFloat => GraphicsFormat.R32G32B32A32_SFloat,
            _ => isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm,
        };

        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            bool srgb = readWrite != RenderTextureReadWrite.Linear && QualitySettings.activeColorSpace == ColorSpace.Linear;
            return format switch
            {
                RenderTextureFormat.R8 => GraphicsFormat.R8_UNorm,
                RenderTextureFormat.RG16 => GraphicsFormat.R8G8_UNorm,
                RenderTextureFormat.ARGBHalf or RenderTextureFormat.DefaultHDR => GraphicsFormat.R16G16B16A16_SFloat,
                RenderTextureFormat.ARGBFloat => GraphicsFormat.R32G32B32A32_SFloat,
                RenderTextureFormat.RGFloat => GraphicsFormat.R32G32_SFloat,
                RenderTextureFormat.RGHalf => GraphicsFormat.R16G16_SFloat,
                RenderTextureFormat.RFloat => GraphicsFormat.R32_SFloat,
                RenderTextureFormat.RHalf => GraphicsFormat.R16_SFloat,
                RenderTextureFormat.Depth => GraphicsFormat.None,
                _ => srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm,
            };
        }
    }
}
