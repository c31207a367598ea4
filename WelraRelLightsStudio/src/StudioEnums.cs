/*
 * Declares the enumerations for light, shadow, occluder, order, view, surface, stamp blend, probe
 * area and quality settings, each with its first member at zero so an unset field defaults to it.
 */
using System;

namespace WelraRel.LightsStudio
{
    public enum StudioLightType
    {
        Point = 0,
        Directional = 1,
    }

    public enum StudioLighting
    {
        Realtime = 0,
        Baked = 1,
        Hybrid = 2,
    }

    public enum StudioShadowQuality
    {
        Renderer = 0,
        /// <summary>
        /// Low to Ultra take 1 to 4 implicitly, so reordering them changes their integer values.
        /// </summary>
        Low,
        Medium,
        High,
        Ultra,
    }

    public enum StudioOccluderShape
    {
        Auto = 0,
        Sprite,
        Collider,
        Footprint,
        Profile,
    }

    public enum StudioOrderChoice
    {
        Any = 0,
        One,
        Range,
    }

    public enum StudioView
    {
        HD = 0,
        PixelArt = 1,
    }

    public enum StudioSurfaceKind
    {
        Face = 0,
        Floor = 1,
    }

    public enum StudioStampBlend
    {
        Add = 0,
        Darken = 1,
        Raise = 2,
        Gloss = 3,
    }

    public enum StudioProbeArea
    {
        Point = 0,
        Bounds = 1,
    }

    public enum StudioQuality
    {
        Low = 0,
        /// <summary>
        /// Mobile to Auto take 1 to 6 implicitly, which puts Custom and Auto above Ultra
        /// numerically.
        /// </summary>
        Mobile,
        Medium,
        High,
        Ultra,
        Custom,
        Auto,
    }
}
