using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace WelraRel.LightsStudio
{
    /// <summary>
    /// The 2D Lights Studio renderer feature. Added to a URP renderer, it solves the light of every Studio component
    /// around each orthographic camera's view into a light map (the trace pass) and lays that map over the camera's
    /// picture (the compose pass). The Look the camera's Volumes blend decides how the light looks.
    /// </summary>
    public sealed class StudioFeature : ScriptableRendererFeature
    {
        [Tooltip("How fine the light map is and how many rays the light takes. Low is the fastest, Ultra the finest. " +
            "Auto starts from what the device can do and steps down while frames take too long.")]
        public StudioQuality quality = StudioQuality.High;

        [Tooltip("Where the light meets the picture. Screen: the light map is laid over the camera's picture, so every " +
            "sprite is lit as it is. Materials: each sprite's own Studio material reads the light map, and nothing is " +
            "laid over the screen.")]
        public StudioCompose compose = StudioCompose.Screen;

        [Tooltip("Realtime: all the light is solved every frame. Baked: where a Studio Bake Area holds a bake, the sky, " +
            "the bounce and what is marked Baked are read from it. Hybrid: as Baked, but lamps with traced shadows " +
            "stay live, over bakes that hold the indirect light.")]
        public StudioLighting lighting = StudioLighting.Realtime;

        [Tooltip("Together: emitters with no Group share one solve, the shared light, with the Shared Light settings. " +
            "Each Alone: every such emitter is solved on its own, with its own Shadow Strength and Shadow Color; costs " +
            "one solve each.")]
        public StudioEmitterSolve emitters = StudioEmitterSolve.Together;

        [Tooltip("Shared Light: how dark the shared light's shadows are. 0 lets its light shine through everything.")]
        [Range(0f, 1f)]
        public float sharedShadowStrength = 1f;

        [Tooltip("Shared Light: the colour of the light let into the shared light's shadows, as a Shadow Strength " +
            "under 1 lets some in. White keeps the light's own colour.")]
        [ColorUsage(false)]
        public Color sharedShadowColor = Color.white;

        [Tooltip("Light the sprites' normal maps: light then has a direction at every point of the map. Off saves a " +
            "map and its pass.")]
        public bool normalMaps = true;

        [Tooltip("Keep the distance fields of the occluders and glass from frame to frame while none of them changes, " +
            "instead of building them again.")]
        public bool keepFields = true;

        [Tooltip("When nothing the light depends on has changed for a second, show the last light map again instead " +
            "of solving it anew.")]
        public bool reuseStillFrames = true;

        [Tooltip("Shows one stage of the solve on screen instead of the lit picture, to see where light or shadow " +
            "comes from.")]
        public StudioDebugView debugView = StudioDebugView.None;

        [SerializeField, HideInInspector] Shader m_CoreShader;
        [SerializeField, HideInInspector] Shader m_LiftedShader;

        /// <summary>
        /// Per-camera memory. Other code reads it by this name through reflection.
        /// </summary>
        Dictionary<Camera, StudioCameraState> m_States = new Dictionary<Camera, StudioCameraState>();

        static StudioFeature s_Current;
        StudioTracePass m_Trace;
        StudioComposePass m_Compose;
        Material m_Material;
        Material m_Lifted;
        Mesh m_Quad;
        StudioAutoQuality m_Auto;
        int m_TickedFrame = -1;

        /// <summary>
        /// The feature on the renderer in use, or null when no renderer has one.
        /// </summary>
        public static StudioFeature Find() => s_Current;

        /// <summary>
        /// Something the light depends on changed in a way the passes cannot see: the next frame is solved anew, with
        /// no kept frame, field, far cascade or direct light reused.
        /// </summary>
        public static void MarkChanged()
        {
            StudioTracePass.s_Marked++;
            if (s_Current == null) return;
            foreach (var state in s_Current.m_States.Values)
            {
                state.ForgetLevels();
                state.ForgetDirect();
            }
        }

        /// <summary>
        /// The Studio Sight whose explored memory is drawn: the first enabled one that remembers, or null.
        /// </summary>
        internal static StudioSight RememberingSight()
        {
            var sights = StudioRegistry.Sights;
            for (int i = 0; i < sights.Count; i++)
                if (sights[i].rememberExplored) return sights[i];
            return null;
        }

        /// <summary>
        /// Makes the two passes, the materials and the unit quad every lit shape is drawn with.
        /// </summary>
        public override void Create()
        {
            s_Current = this;
            m_Trace ??= new StudioTracePass();
            m_Compose ??= new StudioComposePass();
            // The serialized shaders come first; in a player, Shader.Find sees only shaders the build includes.
            if (m_Material == null)
            {
                var core = m_CoreShader != null ? m_CoreShader : Shader.Find(StudioIds.CoreShader);
                if (core != null) m_Material = new Material(core) { name = "Studio Core", hideFlags = HideFlags.HideAndDontSave };
            }
            if (m_Lifted == null)
            {
                var lifted = m_LiftedShader != null ? m_LiftedShader : Shader.Find(StudioIds.LiftedShader);
                if (lifted != null) m_Lifted = new Material(lifted) { name = "Studio Lifted", hideFlags = HideFlags.HideAndDontSave };
            }
            if (m_Quad == null)
            {
                // Corners at ±0.5 around the origin, so a TRS scales it to the full size; UV 0..1.
                m_Quad = new Mesh { name = "Studio Quad", hideFlags = HideFlags.HideAndDontSave };
                m_Quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
                m_Quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                m_Quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                m_Quad.RecalculateBounds();
            }
        }

        /// <summary>
        /// Sets up and enqueues the trace and compose passes for one camera.
        /// </summary>
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            var camera = renderingData.cameraData.camera;
            // The solve works on the ground plane of an orthographic view.
            if (m_Material == null || camera == null || !camera.orthographic || !StudioFormats.Supported) return;
            var look = VolumeManager.instance.stack.GetComponent<StudioLook>();
            if (look == null) return;

            float halfHeight = camera.orthographicSize, aspect = camera.aspect;
            Vector2 center = camera.transform.position;
            var view = new Rect(center - new Vector2(halfHeight * aspect, halfHeight), new Vector2(2f * halfHeight * aspect, 2f * halfHeight));
            // Zones narrow the lights and emitters first: everything below reads the narrowed lists.
            StudioRegistry.ForView(view);

            var settings = StudioQualitySettings.Preset(Level());
            // Lights and casters up to half a view beyond each edge still reach into it.
            float reach = halfHeight;
            var margins = new Vector4(reach, reach, reach, reach);
            float finest = 1f / settings.MaxTexelsPerUnit;
            // Pixel Art: the map follows the sprites' pixel grid. HD: it follows the screen, at most Light Map Density.
            var grid = look.view.value == StudioView.PixelArt
                ? StudioGrid.Create(center, halfHeight, aspect, Mathf.Max(settings.PixelsPerTexel / look.pixelsPerUnit.value, finest), margins)
                : StudioGrid.Create(center, halfHeight, aspect, camera.pixelHeight, settings.Resolution, margins,
                    Mathf.Max(finest, 1f / look.lightMapDensity.value));

            if (!m_States.TryGetValue(camera, out var state))
            {
                // Cameras destroyed since give their targets back when a new one comes.
                var gone = new List<Camera>();
                foreach (var pair in m_States)
                    if (pair.Key == null) { pair.Value.Release(); gone.Add(pair.Key); }
                foreach (var key in gone) m_States.Remove(key);
                state = new StudioCameraState();
                m_States.Add(camera, state);
            }
            float contactReach = look.contactShade.value > 0f ? look.contactReach.value : 0f;
            state.Begin(in grid, contactReach > 0f);

            bool debug = debugView != StudioDebugView.None;
            var debugMap = state.DebugFor(debug);
            bool baked = lighting != StudioLighting.Realtime && StudioBakeArea.Covers(view, lighting == StudioLighting.Hybrid);
            StudioTracePass.KeepFields = keepFields;
            m_Trace.Setup(m_Material, m_Quad, state, look, in settings, reach, view, camera.worldToCameraMatrix,
                camera.projectionMatrix, state.DirectionsFor(normalMaps), baked, debugView, debugMap, contactReach,
                state.SightFor(StudioRegistry.Sights.Count > 0));
            m_Trace.ReuseStill = reuseStillFrames;
            m_Trace.Hybrid = lighting == StudioLighting.Hybrid;
            m_Trace.EmittersEachAlone = emitters == StudioEmitterSolve.EachAlone;
            m_Trace.SharedThrough = StudioTracePass.Through(sharedShadowStrength, sharedShadowColor);
            m_Trace.Lifted = m_Lifted;

            // What the shaders read besides the pass's own values.
            bool pixels = look.view.value == StudioView.PixelArt;
            Shader.SetGlobalFloat(StudioIds.Materials, compose == StudioCompose.Materials ? 1f : 0f);
            Shader.SetGlobalVector(StudioIds.Ambient, look.ambient.value.linear);
            Shader.SetGlobalFloat(StudioIds.Exposure, look.exposure.value);
            Shader.SetGlobalFloat(StudioIds.Contrast, look.contrast.value);
            Shader.SetGlobalFloat(StudioIds.Smooth, settings.SmoothUpscale ? 1f : 0f);
            // Steps and dither in x and y, only in the Pixel Art view.
            Shader.SetGlobalVector(StudioIds.Steps, pixels ? new Vector4(look.lightSteps.value, look.dither.value, 0f, 0f) : Vector4.zero);
            Shader.SetGlobalFloat(StudioIds.Normal, normalMaps ? look.normalHeight.value : 0f);
            Shader.SetGlobalFloat(StudioIds.Contact, look.contactShade.value);
            // With several sights the first one's Unseen colour is used.
            Shader.SetGlobalVector(StudioIds.SightTint, StudioRegistry.Sights.Count > 0 ? StudioRegistry.Sights[0].unseen.linear : Color.white);
            renderer.EnqueuePass(m_Trace);

            if (compose != StudioCompose.Screen && !debug) return;
            // The view's corners in map UV: origin at the bottom left, right and up along its sides.
            var toMap = grid.WorldToMap;
            var origin = new Vector2(view.xMin * toMap.x + toMap.z, view.yMin * toMap.y + toMap.w);
            m_Compose.Setup(m_Material, debug ? debugMap : state.Current, origin, new Vector2(view.width * toMap.x, 0f),
                new Vector2(0f, view.height * toMap.y), SystemInfo.graphicsUVStartsAtTop,
                debug ? StudioIds.PassDebugShow : StudioIds.PassCompose);
            renderer.EnqueuePass(m_Compose);
        }

        /// <summary>
        /// The quality level in use; Auto follows the frame time, measured once a frame.
        /// </summary>
        StudioQuality Level()
        {
            if (quality != StudioQuality.Auto) return quality;
            m_Auto ??= new StudioAutoQuality(StudioAutoQuality.Guess(
                Application.isMobilePlatform || Application.platform == RuntimePlatform.WebGLPlayer,
                SystemInfo.graphicsMemorySize, StudioAutoQuality.IsIntegrated(SystemInfo.graphicsDeviceName)));
            if (m_TickedFrame != Time.frameCount)
            {
                m_TickedFrame = Time.frameCount;
                m_Auto.Tick(Time.unscaledDeltaTime, 1f / StudioAutoQuality.TargetRate(Application.targetFrameRate,
                    QualitySettings.vSyncCount, Screen.currentResolution.refreshRateRatio.value));
            }
            return m_Auto.Level;
        }

        /// <summary>
        /// Releases every camera's targets, the passes' own resources, the materials and the quad.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            m_Trace?.Dispose();
            foreach (var state in m_States.Values) state.Release();
            m_States.Clear();
            CoreUtils.Destroy(m_Material);
            CoreUtils.Destroy(m_Lifted);
            CoreUtils.Destroy(m_Quad);
            m_Material = m_Lifted = null;
            m_Quad = null;
            if (s_Current == this) s_Current = null;
        }
    }
}
