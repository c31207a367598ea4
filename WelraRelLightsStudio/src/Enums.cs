/*
 * Option sets for the lights studio, covering flicker patterns, glass placement and tint, where
 * emitter light comes from and how emitters are solved, drop shadow shape and sorting, light mode,
 * shape and anchor, compositing, cascade quality, debug views and camera kind. A small static
 * class beside them holds version and website constants.
 */
namespace WelraRel.LightsStudio
{
    public enum StudioFlickerPattern
    {
        Flame,
        Pulse,
        Drift,
        Faulty,
        Cycle,
        Strobe,
    }

    public enum StudioGlassPlacement
    {
        Upright,
        Lying,
    }

    public enum StudioEmitterSource
    {
        SpriteColors,
        EmissionMap,
        FlatColor,
    }

    public enum StudioEmitterSolve
    {
        Together,
        EachAlone,
    }

    public enum StudioGlassTint
    {
        SpriteColors,
        FlatColor,
    }

    public enum StudioDropShadowShape
    {
        Lean,
        Shift,
    }

    public enum StudioDropShadowSorting
    {
        BehindSprite,
        OnGround,
    }

    public enum StudioLightMode
    {
        Soft,
        Precise,
    }

    public enum StudioLightShape
    {
        Circle,
        Ellipse,
        Rectangle,
        Line,
        Polygon,
    }

    public enum StudioLightAnchor
    {
        Flame,
        Ground,
    }

    public enum StudioCompose
    {
        Screen,
        Materials,
    }

    public enum StudioCascadeQuality
    {
        Low,
        Medium,
        High,
        Ultra,
        /// <summary>
        /// Cheapest is pinned to -1, so it sorts below Low; Low through Ultra keep the implicit
        /// values 0 to 3.
        /// </summary>
        Cheapest = -1,
    }

    public enum StudioDebugView
    {
        None,
        Light,
        SharedLight,
        Emission,
        Occluders,
        DistanceField,
    }

    public enum StudioCamera
    {
        TopDown,
        ThreeQuarter,
        Side,
    }

    public static class StudioInfo
    {
        /// <summary>
        /// A const, so each assembly that reads it compiles the value in rather than looking it up
        /// at run time.
        /// </summary>
        public const string Version = "1.0.0";
        public const string Website = "https://studio-tools.example/lights";
    }
}
