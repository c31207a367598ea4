/*
 * Returns, for one named field, a sentence saying why that field has no effect under the current
 * settings, or null when the field takes effect. One Why overload takes a component and hands it
 * to a helper for its type; the other takes a Look and reads the room's Studio Day Night and
 * Studio Bake Area children and the renderer feature's settings. Each helper switches on the field
 * name, so a name that matches no case returns null and reads as a live field. The messages used
 * by more than one case are kept as constants so they read the same everywhere.
 */
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Why a field keeps perfectly good settings and does nothing. A field says why only
    /// when there is a reason a reader could not have guessed: a Light's range on the sun,
    /// an emitter's shadow field off in accumulate mode, Lighting Intensity while the sky is
    /// one shared bake.
    /// </summary>
    internal static class LabFieldRules
    {
        /// <summary>
        /// Returned for each placed, ranged or shaped field of a Directional light, ahead of any
        /// shape or mode check.
        /// </summary>
        private const string SunHasNoPlace
            = "A Directional light shines the same everywhere: it has no place, range or shape.";
        private const string NeedsTraced = "It is for traced shadows: this light's Traced Shadows is off.";
        private const string DayDrives
            = "Studio Day Night sets it from the time of day in this room: move Time Of Day above.";

        /// <summary>
        /// Type tests run in order and the first match wins. A null component or one of any other
        /// type matches no test and returns null.
        /// </summary>
        public static string Why(MonoBehaviour component, string field, StudioLook look)
        {
            if (component is StudioLight l) return Light(l, field, look);
            if (component is StudioOccluder o) return Occluder(o, field, look);
            if (component is StudioEmitter e) return Emitter(e, field);
            if (component is StudioFlicker f) return Flicker(f, field);
            // Glass has a single rule: scatter is dead only while Tint is Flat Color.
            if (component is StudioGlass g)
                return field == "scatter" && g.tint == StudioGlassTint.FlatColor
                    ? "Scatter blurs the glass's picture: with Tint set to Flat Color there is none." : null;
            if (component is StudioDropShadow s) return DropShadow(s, field);
            return null;
        }

        private static string Light(StudioLight l, string field, StudioLook look)
        {
            // Worked out once, because most cases below are gated on the sun first and then on
            // traced shadows.
            bool sun = l.type == StudioLightType.Directional;
            bool traced = l.IsTraced;
            switch (field)
            {
                case "elevation":
                    // Elevation is the reverse of the other placed fields: it takes effect only on
                    // the sun, and this message is returned for every other type.
                    return sun ? null : "Elevation is the sun's: this light's Type is Point.";
                case "range":
                case "falloff":
                case "shape":
                case "mode":
                    return sun ? SunHasNoPlace : null;
                case "length":
                    // Sun wins first, then shape. For example, a Circle lamp gets "Length is for
                    // the Line shape: this light's Shape is Circle."
                    return sun ? SunHasNoPlace
                        : l.shape == StudioLightShape.Line ? null
                        : Shape("Length", "Line", l);
                case "radius":
                    // Radius takes effect for both Circle and Line, so only the remaining shapes
                    // fall through to the message.
                    return sun ? SunHasNoPlace
                        : l.shape == StudioLightShape.Circle || l.shape == StudioLightShape.Line ? null
                        : Shape("Radius", "Circle and Line", l);
                case "size":
                    return sun ? SunHasNoPlace
                        : l.shape == StudioLightShape.Ellipse || l.shape == StudioLightShape.Rectangle ? null
                        : Shape("Size", "Ellipse and Rectangle", l);
                case "height":
                    return sun ? SunHasNoPlace : traced ? null
                        : "Height is read by traced lights: this light's Traced Shadows is off.";
                case "anchor":
                    // A null look counts as the straight-down view, so Anchor is reported dead.
                    return look != null && look.camera.value == StudioCamera.ThreeQuarter ? null
                        : "Anchor is for the Three-quarter camera: this room is seen from straight above.";
                case "spotAngle":
                    return sun ? SunHasNoPlace : null;
                case "spotSoftness":
                case "showSource":
                    // Any angle below 360 leaves a cone: a 90 degree spot returns null, while 360
                    // reports no cone.
                    return sun ? SunHasNoPlace : l.spotAngle < 360f ? null
                        : "Spot Angle is 360: the light has no cone.";
                case "cookieSize":
                case "cookieOffset":
                    return l.cookie == null ? "This light has no Cookie." : null;
                case "tracedShadows":
                    // The toggle itself is reported dead when tracing cannot be turned off, which
                    // applies to the sun and to Precise mode.
                    return sun ? "The sun's shadows are always traced."
                        : l.mode == StudioLightMode.Precise ? "A Precise light always traces its shadows." : null;
                case "shadowSoftness":
                case "shadowStrength":
                    return sun || traced ? null : NeedsTraced;
                case "shadowColor":
                    // Two gates: shadows must be traced, then strength must be below 1. A strength
                    // of 0.6 returns null, and exactly 1 returns the fully-dark message.
                    return sun || traced ? (l.shadowStrength < 1f ? null
                        : "Shadow Strength is 1: the shadow is fully dark and shows no colour.") : NeedsTraced;
                case "cascadeQuality":
                    // This is the inverse of the shadow fields above: cascades matter only when
                    // the light does not trace.
                    return sun || traced ? "It is for lights without traced shadows: this one traces its own." : null;
                case "shineInsideObjects":
                case "surfaceReach":
                case "surfaceStrength":
                    // A lamp is gated on tracing, but the sun is reported every time, whether
                    // traced or not.
                    if (!sun) return traced ? null : NeedsTraced;
                    return "It is for lamps: the sun lights surfaces by the Look's settings.";
            }
            return null;
        }

        /// <summary>
        /// The shape is formatted by its enum name, so the message names the current Shape value as
        /// it appears in the enum.
        /// </summary>
        private static string Shape(string field, string shapes, StudioLight l) =>
            string.Format("{0} is for the {1} shape: this light's Shape is {2}.", field, shapes, l.shape);

        private static string Occluder(StudioOccluder o, string field, StudioLook look)
        {
            switch (field)
            {
                case "lift":
                    // Lift is reported only in the WebGL player. Every other platform returns
                    // null.
                    return Application.platform == RuntimePlatform.WebGLPlayer
                        ? "Not in the browser demo. Light that meets lifted objects is a set of shader programs "
                          + "of its own, and a browser takes about ten seconds to compile them, with the page "
                          + "frozen. Try Lift in the Windows build of the demo."
                        : null;
                case "footprintDepth":
                    // Auto counts as thick only under the Three-quarter camera. With a null look
                    // or a top-down camera, Auto is treated as flat and Footprint Depth is
                    // reported.
                    bool thick = o.shape == StudioOccluderShape.Footprint
                        || o.shape == StudioOccluderShape.Profile
                        || (o.shape == StudioOccluderShape.Auto && look != null
                            && look.camera.value == StudioCamera.ThreeQuarter);
                    return thick ? null
                        : "Footprint Depth is for the Footprint and Profile shapes: this object's Shape is "
                          + o.shape + ".";
            }
            return null;
        }

        private static string Emitter(StudioEmitter e, string field)
        {
            StudioFeature feature = StudioFeature.Find();
            // This is true only when the emitter has no Group and a feature is found set to
            // EachAlone. A missing feature therefore marks these shadow fields as dead.
            bool solved = e.Group == null && feature != null && feature.emitters == StudioEmitterSolve.EachAlone;
            switch (field)
            {
                case "shadowStrength":
                case "cascadeQuality":
                    return solved ? null : "It is for emitters solved each alone: the renderer feature's "
                        + "Emitters is set to solve them together.";
                case "shadowColor":
                    return solved ? (e.shadowStrength < 1f ? null
                        : "Shadow Strength is 1: the shadow is fully dark and shows no colour.")
                        : "It is for emitters solved each alone: the renderer feature's Emitters is set to "
                          + "solve them together.";
            }
            return null;
        }

        private static string Flicker(StudioFlicker f, string field)
        {
            switch (field)
            {
                case "amount":
                case "speed":
                    // Amount and Speed are dead only under Cycle, while Period is live only under
                    // Cycle, so the two rules are exact opposites.
                    return f.pattern == StudioFlickerPattern.Cycle
                        ? "The Cycle pattern follows its Period, Brightness and Tint instead." : null;
                case "period":
                    return f.pattern == StudioFlickerPattern.Cycle ? null
                        : "Period is for the Cycle pattern: this one's Pattern is " + f.pattern + ".";
                case "onShare":
                    return f.pattern == StudioFlickerPattern.Strobe ? null
                        : "On Share is for the Strobe pattern: this one's Pattern is " + f.pattern + ".";
            }
            return null;
        }

        private static string DropShadow(StudioDropShadow s, string field)
        {
            // Whether a light is set in From decides between the offset shadow and the cast
            // shadow. Offset and height or maxLength are never live together.
            bool castShadow = s.from != null;
            bool ySorted = s.sorting == StudioDropShadowSorting.OnGround;
            switch (field)
            {
                case "offset":
                    return castShadow ? "Offset is for a shadow with no light: this one falls away from "
                        + "the light in From." : null;
                case "height":
                case "maxLength":
                    return castShadow ? null : "It is for a shadow cast from a light: From is empty.";
                case "tipFade":
                    return s.shape == StudioDropShadowShape.Shift
                        ? "Tip Fade is for the Lean shape: a shifted shadow is the same all over." : null;
                case "orderOffset":
                    // Order Offset and Ground Order exclude each other: On Ground uses the second,
                    // and any other sorting uses the first.
                    return ySorted ? "Sorting is On Ground: the shadow is sorted by Ground Order." : null;
                case "groundOrder":
                    return ySorted ? null : "Sorting is Behind Sprite: the shadow is sorted by Order Offset.";
            }
            return null;
        }

        /// <summary>
        /// The look must not be null, since its view is read straight away. The room may be null,
        /// in which case night and baked are both false.
        /// </summary>
        public static string Why(StudioLook look, string field, LabRoom room)
        {
            StudioFeature feature = StudioFeature.Find();
            bool pixels = look.view.value == StudioView.PixelArt;
            // Passing true also finds inactive children, so a switched-off day-night component
            // still counts.
            bool night = room != null && room.GetComponentInChildren<StudioDayNight>(true) != null;
            // Baked needs both a non-Realtime Lighting setting and a bake area in the room. Either
            // one alone leaves the fields live.
            bool baked = feature != null && feature.lighting != StudioLighting.Realtime
                && room != null && room.GetComponentInChildren<StudioBakeArea>(true) != null;
            switch (field)
            {
                case "cameraAngle":
                    return look.camera.value == StudioCamera.ThreeQuarter ? null
                        : "Camera Angle is for the Three-quarter camera: this room's Camera is "
                          + look.camera.value + ".";
                case "pixelsPerUnit":
                case "lightSteps":
                case "dither":
                    return pixels ? null : "It works in the Pixel Art view: this room's View is HD.";
                // This is the inverse of the pixel fields: in Pixel Art the density comes from
                // Pixels Per Unit.
                case "lightMapDensity":
                    return pixels ? "It works in the HD view: in Pixel Art the light map follows Pixels Per Unit."
                        : null;
                case "normalHeight":
                    // A missing feature is treated as normals on, so Normal Height returns null.
                    return feature == null || feature.normalMaps ? null
                        : "Normal Maps is off on the 2D Lights Studio renderer feature.";
                case "exposure":
                case "ambient":
                    return night ? DayDrives : null;
                case "sky":
                    // Day-night is checked before the bake, so a room with both reports the
                    // time-of-day message.
                    return night ? DayDrives : baked ? Baked(feature) : null;
                case "bounce":
                case "skyHeight":
                case "surfaceLight":
                case "surfaceFalloff":
                case "penetration":
                    return baked ? Baked(feature) : null;
                case "contactReach":
                    // Contact Reach takes effect only for a Contact Shade strictly above zero, and
                    // exactly 0 reports the message.
                    return look.contactShade.value > 0f ? null
                        : "Contact Shade is 0: raise it first.";
            }
            return null;
        }

        /// <summary>
        /// This is only reached when baked is true, which already required a non-null feature. The
        /// message names the current Lighting value.
        /// </summary>
        private static string Baked(StudioFeature feature) =>
            "This room's sky and bounced light are baked, and Lighting is " + feature.lighting
            + ": the bake holds this value. Set Lighting to Realtime in Settings (Esc) to change it live.";
    }
}
