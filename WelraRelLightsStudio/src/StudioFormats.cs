/*
 * Chooses GPU texture formats for each kind of render target by asking a support check, and keeps
 * the shader names, pass indices and shader property ids the lighting code uses. When
 * StudioFormats is first touched, its static constructor runs Resolve with
 * SystemInfo.IsFormatSupported. Resolve fills each format role by passing a candidate list to
 * Pick, which returns the first format the check accepts. The two exact roles then fall back to
 * their compact roles, and Supported is derived last from five of the roles. StudioIds holds only
 * constants and ids cached once when the type is initialized.
 */
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace WelraRel.LightsStudio
{
    /// <summary>
    /// Holds one resolved format per render-target role plus an overall Supported flag. Every
    /// setter is private, so values change only through Resolve.
    /// </summary>
    internal static class StudioFormats
    {
        /// <summary>
        /// Needs blending, rendering and linear use together. Half-float RGBA is preferred and
        /// full-float RGBA is the fallback. It is None when neither passes.
        /// </summary>
        public static GraphicsFormat Light { get; private set; }
        /// <summary>
        /// Tries one-channel formats first and falls back to four-channel ones. For example, on a
        /// device where R16_SFloat fails the Render check but R32_SFloat passes, this becomes
        /// R32_SFloat.
        /// </summary>
        public static GraphicsFormat Scalar { get; private set; }
        public static GraphicsFormat Pair { get; private set; }
        /// <summary>
        /// Lists only 32-bit candidates. After Resolve it holds Pair's value whenever neither
        /// candidate passes, so it is None only when Pair is None too.
        /// </summary>
        public static GraphicsFormat PairExact { get; private set; }
        /// <summary>
        /// Unlike the exact roles, this has no fallback. It can be None while Supported is still
        /// true, because Supported does not test it.
        /// </summary>
        public static GraphicsFormat TwoPairs { get; private set; }
        public static GraphicsFormat TwoPairsExact { get; private set; }
        public static GraphicsFormat Mask { get; private set; }
        public static GraphicsFormat TwoMasks { get; private set; }
        /// <summary>
        /// Has a single candidate and needs Render plus Linear. It is not part of Supported, so it
        /// can stay None on a device that still reports Supported.
        /// </summary>
        public static GraphicsFormat FourMasks { get; private set; }
        /// <summary>
        /// True only when Light, Scalar, Pair, Mask and TwoMasks all resolved. PairExact, TwoPairs,
        /// TwoPairsExact and FourMasks are not checked here.
        /// </summary>
        public static bool Supported { get; private set; }

        /// <summary>
        /// Runs once, before the first access to any member. All properties therefore already hold
        /// real-device results before any caller reads them.
        /// </summary>
        static StudioFormats()
        {
            // SystemInfo.IsFormatSupported matches the (format, usage) → bool shape that Resolve
            // expects, so it is passed as a method group.
            Resolve(SystemInfo.IsFormatSupported);
        }

        /// <summary>
        /// Accepts any predicate of the same shape as SystemInfo.IsFormatSupported, so it can be
        /// rerun with another support check. Each call overwrites every property, including
        /// Supported, so no value from an earlier call survives. The order matters: every Pick runs
        /// first, then the exact-form fallbacks, then Supported, which reads the final values.
        /// </summary>
        internal static void Resolve(System.Func<GraphicsFormat, GraphicsFormatUsage, bool> supports)
        {
            // The usage flags are ORed into one value and sent in a single query for each
            // candidate. A candidate has to pass the query with all three flags at once.
            Light = Pick(supports, GraphicsFormatUsage.Blend | GraphicsFormatUsage.Render | GraphicsFormatUsage.Linear,
                GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormat.R32G32B32A32_SFloat);
            // Order here is priority. The smallest one-channel formats come first, then the wider
            // four-channel formats, which waste channels but may be the only renderable ones.
            Scalar = Pick(supports, GraphicsFormatUsage.Render,
                GraphicsFormat.R16_SFloat, GraphicsFormat.R32_SFloat,
                GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormat.R32G32B32A32_SFloat);
            // Adds Linear to Render, unlike Scalar. A two-channel format that renders but fails
            // the Linear part of the query is skipped in favour of the next candidate.
            Pair = Pick(supports, GraphicsFormatUsage.Render | GraphicsFormatUsage.Linear,
                GraphicsFormat.R16G16_SFloat, GraphicsFormat.R32G32_SFloat,
                GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormat.R32G32B32A32_SFloat);
            // Only Render is asked for here, while Pair also asks for Linear. So this can resolve
            // to a format that Pair's stricter query would reject.
            PairExact = Pick(supports, GraphicsFormatUsage.Render,
                GraphicsFormat.R32G32_SFloat,
                GraphicsFormat.R32G32B32A32_SFloat);
            // Has no two-channel candidates: two pairs are stored in one four-channel target, half
            // float first.
            TwoPairs = Pick(supports, GraphicsFormatUsage.Render,
                GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormat.R32G32B32A32_SFloat);
            // With only one candidate, this is None after Pick on any device lacking
            // R32G32B32A32_SFloat Render support, until the fallback below replaces it.
            TwoPairsExact = Pick(supports, GraphicsFormatUsage.Render,
                GraphicsFormat.R32G32B32A32_SFloat);
            // Uses 8-bit normalized formats, so stored values are limited to the 0 to 1 range at
            // 1/255 steps. RGBA8 is the fallback when single-channel R8 cannot render.
            Mask = Pick(supports, GraphicsFormatUsage.Render,
                GraphicsFormat.R8_UNorm, GraphicsFormat.R8G8B8A8_UNorm);
            // Same fallback pattern as Mask, with a two-channel first choice.
            TwoMasks = Pick(supports, GraphicsFormatUsage.Render,
                GraphicsFormat.R8G8_UNorm, GraphicsFormat.R8G8B8A8_UNorm);
            // Has no fallback candidate. Four masks need all four channels of RGBA8, and the
            // Linear flag is required as well.
            FourMasks = Pick(supports, GraphicsFormatUsage.Render | GraphicsFormatUsage.Linear,
                GraphicsFormat.R8G8B8A8_UNorm);

            // Exact forms fall back to their compact siblings when unsupported.
            PairExact = PairExact == GraphicsFormat.None ? Pair : PairExact;
            // Runs after every Pick, so TwoPairs is already final. If TwoPairs is also None,
            // TwoPairsExact stays None.
            TwoPairsExact = TwoPairsExact == GraphicsFormat.None ? TwoPairs : TwoPairsExact;

            // A caller that needs one of the unchecked roles must compare that role against
            // GraphicsFormat.None itself. A true value here does not cover those roles.
            Supported = Light != GraphicsFormat.None
                     && Scalar != GraphicsFormat.None
                     && Pair != GraphicsFormat.None
                     && Mask != GraphicsFormat.None
                     && TwoMasks != GraphicsFormat.None;
        }

        /// <summary>
        /// Returns the first candidate, in argument order, for which supports returns true with the
        /// given usage, and stops at that point. Later candidates are never queried. With no
        /// candidates, or none accepted, it returns GraphicsFormat.None. For example, with
        /// candidates (R16_SFloat, R32_SFloat) where only R32_SFloat passes, supports is called
        /// twice and R32_SFloat is returned.
        /// </summary>
        static GraphicsFormat Pick(System.Func<GraphicsFormat, GraphicsFormatUsage, bool> supports, GraphicsFormatUsage usage, params GraphicsFormat[] candidates)
        {
            foreach (GraphicsFormat c in candidates)
                if (supports(c, usage))
                    return c;
            // None serves as the "nothing fits" marker that Resolve and Supported compare against.
            return GraphicsFormat.None;
        }
    }

    /// <summary>
    /// Collects fixed identifiers that tie this code to its shaders. The strings and numbers, not
    /// the field names, are what the shader side sees. A field can be renamed freely, but changing
    /// a value needs the matching shader side changed with it.
    /// </summary>
    internal static class StudioIds
    {
        /// <summary>
        /// Unity keeps shaders whose path starts with "Hidden/" out of the material shader menu.
        /// These two are hidden, while DropShadowShader has no such prefix and stays selectable.
        /// </summary>
        internal const string CoreShader = "Hidden/melmetro/2D Lights Studio/Core";
        internal const string LiftedShader = "Hidden/melmetro/2D Lights Studio/Lifted";
        internal const string DropShadowShader = "melmetro/2D Lights Studio/Drop Shadow";

        /// <summary>
        /// Lifted pass indices use their own numbering from 0, separate from the core Pass
        /// constants below. The same number means a different pass depending on the shader: 1 is
        /// LiftedPassCascade here but PassLight among the core passes.
        /// </summary>
        internal const int LiftedPassDirect = 0;
        internal const int LiftedPassCascade = 1;
        internal const int LiftedPassCascadeFixed = 2;
        internal const int LiftedPassSight = 3;
        internal const int LiftedPassShadowCache = 4;

        /// <summary>
        /// Core passes run without gaps from 0 to 40, 41 values in all. An index means nothing
        /// without the shader it is used with.
        /// </summary>
        internal const int PassOccluder = 0;
        internal const int PassLight = 1;
        internal const int PassBounce = 2;
        internal const int PassSeed = 3;
        internal const int PassJump = 4;
        internal const int PassField = 5;
        internal const int PassCascade = 6;
        internal const int PassCascadeFixed = 7;
        internal const int PassResolve = 8;
        internal const int PassSharpen = 9;
        internal const int PassDirect = 10;
        internal const int PassCompose = 11;
        internal const int PassOccluderMask = 12;
        internal const int PassLayerId = 13;
        internal const int PassClear = 14;
        internal const int PassClasses = 15;
        internal const int PassSolids = 16;
        internal const int PassEmitter = 17;
        internal const int PassUnlit = 18;
        internal const int PassGlass = 19;
        internal const int PassBaked = 20;
        internal const int PassDebug = 21;
        internal const int PassDebugShow = 22;
        internal const int PassEmitterPatch = 23;
        internal const int PassHaze = 24;
        internal const int PassSight = 25;
        internal const int PassOverhead = 26;
        internal const int PassAddSolve = 27;
        internal const int PassGlassLying = 28;
        internal const int PassCascadeSolids = 29;
        internal const int PassDirectBlend = 30;
        internal const int PassShadowCache = 31;
        internal const int PassSeedPair = 32;
        internal const int PassJumpPair = 33;
        internal const int PassSurface = 34;
        internal const int PassSurfaceGrow = 35;
        internal const int PassStampAdd = 36;
        internal const int PassStampDarken = 37;
        internal const int PassStampRaise = 38;
        internal const int PassExplore = 39;
        internal const int PassStampGloss = 40;

        /// <summary>
        /// BlitScaleBias, MainTex and BaseMap do not use the _Ls prefix, unlike every other id
        /// here. They use the plain property names that Unity's own shaders and blit helpers use.
        /// </summary>
        internal static readonly int BlitScaleBias = Shader.PropertyToID("_BlitScaleBias");
        /// <summary>
        /// Each Shader.PropertyToID call runs once, when StudioIds is initialized. The cached int
        /// stays the same for the same name for the rest of the session, so no name string has to
        /// be looked up again when a property is set.
        /// </summary>
        internal static readonly int MapSize = Shader.PropertyToID("_LsMapSize");
        internal static readonly int WorldToMap = Shader.PropertyToID("_LsWorldToMap");
        internal static readonly int Map = Shader.PropertyToID("_LsMap");
        internal static readonly int Classes = Shader.PropertyToID("_LsClasses");
        internal static readonly int Contact = Shader.PropertyToID("_LsContact");
        internal static readonly int Sight = Shader.PropertyToID("_LsSight");
        internal static readonly int SightTint = Shader.PropertyToID("_LsSightTint");
        internal static readonly int Explored = Shader.PropertyToID("_LsExplored");
        internal static readonly int ExploredTint = Shader.PropertyToID("_LsExploredTint");
        internal static readonly int ExploredArea = Shader.PropertyToID("_LsExploredArea");
        internal static readonly int ExploreRect = Shader.PropertyToID("_LsExploreRect");
        internal static readonly int SightDepth = Shader.PropertyToID("_LsSightDepth");
        internal static readonly int ContactReach = Shader.PropertyToID("_LsContactReach");
        internal static readonly int Solids = Shader.PropertyToID("_LsSolids");
        internal static readonly int Surfaces = Shader.PropertyToID("_LsSurfaces");
        internal static readonly int SurfacesOn = Shader.PropertyToID("_LsSurfacesOn");
        internal static readonly int SurfaceFeet = Shader.PropertyToID("_LsSurfaceFeet");
        internal static readonly int SurfaceGrow = Shader.PropertyToID("_LsSurfaceGrow");
        internal static readonly int Ambient = Shader.PropertyToID("_LsAmbient");
        internal static readonly int Exposure = Shader.PropertyToID("_LsExposure");
        internal static readonly int Contrast = Shader.PropertyToID("_LsContrast");
        internal static readonly int Smooth = Shader.PropertyToID("_LsSmooth");
        internal static readonly int Steps = Shader.PropertyToID("_LsSteps");
        internal static readonly int Normal = Shader.PropertyToID("_LsNormal");
        internal static readonly int Materials = Shader.PropertyToID("_LsMaterials");
        internal static readonly int Directions = Shader.PropertyToID("_LsDirections");
        internal static readonly int Scene = Shader.PropertyToID("_LsScene");
        internal static readonly int Albedo = Shader.PropertyToID("_LsAlbedo");
        internal static readonly int History = Shader.PropertyToID("_LsHistory");
        internal static readonly int Seeds = Shader.PropertyToID("_LsSeeds");
        internal static readonly int Field = Shader.PropertyToID("_LsField");
        internal static readonly int Prev = Shader.PropertyToID("_LsPrev");
        internal static readonly int Far = Shader.PropertyToID("_LsFar");
        internal static readonly int Layers = Shader.PropertyToID("_LsLayers");
        internal static readonly int Heights = Shader.PropertyToID("_LsHeights");
        internal static readonly int Tall = Shader.PropertyToID("_LsTall");
        internal static readonly int Ranks = Shader.PropertyToID("_LsRanks");
        internal static readonly int Tint = Shader.PropertyToID("_LsTint");
        internal static readonly int Occluder = Shader.PropertyToID("_LsOccluder");
        internal static readonly int MainTex = Shader.PropertyToID("_MainTex");
        internal static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        internal static readonly int Plain = Shader.PropertyToID("_LsPlain");
        internal static readonly int ScreenSize = Shader.PropertyToID("_LsScreenSize");
        internal static readonly int DebugView = Shader.PropertyToID("_LsDebugView");
        internal static readonly int BakedLight = Shader.PropertyToID("_LsBakedLight");
        internal static readonly int BakedRange = Shader.PropertyToID("_LsBakedRange");
        internal static readonly int BakedToward = Shader.PropertyToID("_LsBakedToward");
        /// <summary>
        /// The four Baked ids form a related set of shader inputs under one name prefix.
        /// </summary>
        internal static readonly int BakedDirected = Shader.PropertyToID("_LsBakedDirected");
        internal static readonly int Glass = Shader.PropertyToID("_LsGlass");
        internal static readonly int GlassField = Shader.PropertyToID("_LsGlassField");
        internal static readonly int GlassBoxes = Shader.PropertyToID("_LsGlassBoxes");
        internal static readonly int GlassFar = Shader.PropertyToID("_LsGlassFar");
        internal static readonly int GlassFarField = Shader.PropertyToID("_LsGlassFarField");
        internal static readonly int GlassLyingFar = Shader.PropertyToID("_LsGlassLyingFar");
        internal static readonly int GlassLyingFarHeights = Shader.PropertyToID("_LsGlassLyingFarHeights");
        internal static readonly int CasterHeights = Shader.PropertyToID("_LsCasterHeights");
        internal static readonly int CascadeField = Shader.PropertyToID("_LsCascadeField");
        internal static readonly int ProbeRegion = Shader.PropertyToID("_LsProbeRegion");
        internal static readonly int LightClip = Shader.PropertyToID("_LsLightClip");
        internal static readonly int RayPhase = Shader.PropertyToID("_LsRayPhase");
        internal static readonly int DirectShift = Shader.PropertyToID("_LsDirectShift");
        internal static readonly int DirectHistory = Shader.PropertyToID("_LsDirectHistory");
        internal static readonly int ShadowCache = Shader.PropertyToID("_LsShadowCache");
        internal static readonly int ShadowCacheOn = Shader.PropertyToID("_LsShadowCacheOn");
        internal static readonly int ShadowCacheOffset = Shader.PropertyToID("_LsShadowCacheOffset");
        internal static readonly int ShadowCacheSize = Shader.PropertyToID("_LsShadowCacheSize");
        internal static readonly int ShadowTile = Shader.PropertyToID("_LsShadowTile");
        internal static readonly int GlassLying = Shader.PropertyToID("_LsGlassLying");
        internal static readonly int GlassLyingHeights = Shader.PropertyToID("_LsGlassLyingHeights");
        /// <summary>
        /// LyingInfo and LyingCount sit next to the GlassLying ids and use the same name pattern as
        /// other data-and-count pairs in this class.
        /// </summary>
        internal static readonly int LyingInfo = Shader.PropertyToID("_LsLyingInfo");
        internal static readonly int LyingCount = Shader.PropertyToID("_LsLyingCount");
        internal static readonly int LightCookieShift = Shader.PropertyToID("_LsLightCookieShift");
        internal static readonly int Overhead = Shader.PropertyToID("_LsOverhead");
        internal static readonly int OverheadField = Shader.PropertyToID("_LsOverheadField");
        internal static readonly int OverheadSeeds = Shader.PropertyToID("_LsOverheadSeeds");
        internal static readonly int OverheadInfo = Shader.PropertyToID("_LsOverheadInfo");
        internal static readonly int OverheadFar = Shader.PropertyToID("_LsOverheadFar");
        internal static readonly int OverheadFarField = Shader.PropertyToID("_LsOverheadFarField");
        internal static readonly int OverheadFarSeeds = Shader.PropertyToID("_LsOverheadFarSeeds");
        internal static readonly int OverheadFarSize = Shader.PropertyToID("_LsOverheadFarSize");
        internal static readonly int Emit = Shader.PropertyToID("_LsEmit");
        internal static readonly int EmitInfo = Shader.PropertyToID("_LsEmitInfo");
        internal static readonly int GlassSpread = Shader.PropertyToID("_LsGlassSpread");
        internal static readonly int Gloss = Shader.PropertyToID("_LsGloss");
        internal static readonly int GlassRect = Shader.PropertyToID("_LsGlassRect");
        internal static readonly int Haze = Shader.PropertyToID("_LsHaze");
        internal static readonly int PatchBox = Shader.PropertyToID("_LsPatchBox");
        internal static readonly int PatchUv = Shader.PropertyToID("_LsPatchUv");
        internal static readonly int LightColor = Shader.PropertyToID("_LsLightColor");
        internal static readonly int ShadowColor = Shader.PropertyToID("_LsShadowColor");
        internal static readonly int CascadeThrough = Shader.PropertyToID("_LsCascadeThrough");
        internal static readonly int ReceiverField = Shader.PropertyToID("_LsReceiverField");
        internal static readonly int LightFalloff = Shader.PropertyToID("_LsLightFalloff");
        internal static readonly int LayerId = Shader.PropertyToID("_LsLayerId");
        internal static readonly int HistoryMap = Shader.PropertyToID("_LsHistoryMap");
        internal static readonly int Bounce = Shader.PropertyToID("_LsBounce");
        internal static readonly int FieldSize = Shader.PropertyToID("_LsFieldSize");
        internal static readonly int Jump = Shader.PropertyToID("_LsJump");
        internal static readonly int SeedPick = Shader.PropertyToID("_LsSeedPick");
        internal static readonly int FieldScale = Shader.PropertyToID("_LsFieldScale");
        internal static readonly int Cascade = Shader.PropertyToID("_LsCascade");
        internal static readonly int Sky = Shader.PropertyToID("_LsSky");
        internal static readonly int SkyUp = Shader.PropertyToID("_LsSkyUp");
        internal static readonly int ThreeQuarter = Shader.PropertyToID("_LsThreeQuarter");
        internal static readonly int CascadeScale = Shader.PropertyToID("_LsCascadeScale");
        /// <summary>
        /// This field has the same name as StudioFormats.Resolve, but it is a separate int in a
        /// different class. It holds only the id for "_LsResolve".
        /// </summary>
        internal static readonly int Resolve = Shader.PropertyToID("_LsResolve");
        internal static readonly int Sharpen = Shader.PropertyToID("_LsSharpen");
        internal static readonly int LightPosition = Shader.PropertyToID("_LsLightPosition");
        internal static readonly int LightTarget = Shader.PropertyToID("_LsLightTarget");
        /// <summary>
        /// NearQuads, NearHeights and NearCount follow the data-plus-count naming also used by
        /// LightPolygon and LightPolygonCount.
        /// </summary>
        internal static readonly int NearQuads = Shader.PropertyToID("_LsNearQuads");
        internal static readonly int NearHeights = Shader.PropertyToID("_LsNearHeights");
        internal static readonly int NearCount = Shader.PropertyToID("_LsNearCount");
        internal static readonly int LightShape = Shader.PropertyToID("_LsLightShape");
        internal static readonly int ShadowLength = Shader.PropertyToID("_LsShadowLength");
        internal static readonly int LightSurface = Shader.PropertyToID("_LsLightSurface");
        internal static readonly int LightCone = Shader.PropertyToID("_LsLightCone");
        internal static readonly int LightCore = Shader.PropertyToID("_LsLightCore");
        internal static readonly int LightForm = Shader.PropertyToID("_LsLightForm");
        internal static readonly int LightPolygon = Shader.PropertyToID("_LsLightPolygon");
        internal static readonly int LightPolygonCount = Shader.PropertyToID("_LsLightPolygonCount");
        internal static readonly int LightCookie = Shader.PropertyToID("_LsLightCookie");
        internal static readonly int Cookie = Shader.PropertyToID("_LsCookie");
        internal static readonly int HeightInfo = Shader.PropertyToID("_LsHeightInfo");
        internal static readonly int MapToFar = Shader.PropertyToID("_LsMapToFar");
        internal static readonly int FarStep = Shader.PropertyToID("_LsFarStep");
        /// <summary>
        /// The Receiver fields use the shorter "Recv" spelling in their shader names. A search for
        /// "_LsReceiver" finds ReceiverField but not these four.
        /// </summary>
        internal static readonly int ReceiverCount = Shader.PropertyToID("_LsRecvCount");
        internal static readonly int ReceiverLayers = Shader.PropertyToID("_LsRecvLayers");
        internal static readonly int ReceiverOrders = Shader.PropertyToID("_LsRecvOrders");
        internal static readonly int Receivers = Shader.PropertyToID("_LsReceivers");
        internal static readonly int State = Shader.PropertyToID("_LsState");
        /// <summary>
        /// The three Cam ids are the last group and are set as separate properties, each with its
        /// own id.
        /// </summary>
        internal static readonly int CamOrigin = Shader.PropertyToID("_LsCamOrigin");
        internal static readonly int CamRight = Shader.PropertyToID("_LsCamRight");
        internal static readonly int CamUp = Shader.PropertyToID("_LsCamUp");
    }
}
