using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio
{
    /// <summary>
    /// Reads the lit map where this object stands and calls what is wired to it: it turns lit when the object steps into
    /// light and dark again when it steps into shadow. Put it on whatever should hear that: the Player, an enemy that wants
    /// to see them, a camera that wants to know whether it catches them. It reads the map rather than the lights, so
    /// overlapping, switched and moved lights are all reflected.
    ///
    /// It reads every Interval seconds while it is enabled, and reads nothing for a probe whose object is off the map.
    /// The probes that come due in a frame share one readback of the lit map.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("2D Lights Studio/Studio Probe")]
    public sealed class StudioProbe : MonoBehaviour
    {
        [Tooltip("Seconds between readings while the game runs. 0 reads every frame.")]
        [Min(0f)] public float interval = 0.1f;
        [Tooltip("Point reads where the object stands. Bounds reads a grid of points over its renderer or 2D "
               + "collider: how much of the object is lit, not only its middle.")]
        public StudioProbeArea area;
        [Tooltip("Bounds: points along each side of the grid read, 2 to 8. More follows the edge of a shadow across "
               + "the object more finely.")]
        [Range(2, 8)] public int samples = 3;
        [Tooltip("Bounds: the share of the object, 0 to 1, that has to be at Lit Above or brighter for it to count as "
               + "lit. It counts as dark again below three quarters of this.")]
        [Range(0.05f, 1f)] public float litShare = 0.5f;

        [Tooltip("The probe counts as lit once its Brightness reaches this. Brightness is 0 in full shadow and around 1 "
               + "and more in a lamp's pool.")]
        [Min(0f)] public float litAbove = 0.5f;
        [Tooltip("The probe counts as dark once its Brightness falls to this. Between the two values it stays what it "
               + "was, so a reading that hovers at a threshold does not flip it back and forth.")]
        [Min(0f)] public float darkBelow = 0.25f;

        [Tooltip("Called when the probe becomes lit, and at its first reading if it is lit then.")]
        public UnityEvent onLit = new UnityEvent();
        [Tooltip("Called when the probe becomes dark, and at its first reading if it is dark then.")]
        public UnityEvent onDark = new UnityEvent();

        [Tooltip("Follows which lights reach the probe. At every reading the lights whose range and cone hold it, with "
               + "no occluder as tall as the light in between, are found from their shapes; On Light Enter and On Light "
               + "Exit are called for each light that began or stopped reaching it. Off, none of this is worked out.")]
        public bool trackLights;
        [Tooltip("Track Lights: called with a light when it begins to reach the probe: it came into the light's range "
               + "and cone, an occluder between them moved away, or the light was switched on.")]
        public UnityEvent<StudioLight> onLightEnter = new UnityEvent<StudioLight>();
        [Tooltip("Track Lights: called with a light when it stops reaching the probe: it left the light's range or cone, "
               + "an occluder came between them, or the light was switched off.")]
        public UnityEvent<StudioLight> onLightExit = new UnityEvent<StudioLight>();

        /// <summary>
        /// The light the probe read: where it stands on a point probe, or the mean of a Bounds probe's texels. Negative
        /// texels count as none.
        /// </summary>
        public Color Light { get; private set; }
        /// <summary>Perceived brightness of the light the probe reads, from 0 in full shadow upward.</summary>
        public float Brightness => 0.2126f * Light.r + 0.7152f * Light.g + 0.0722f * Light.b;

        /// <summary>True once the lit map has been read at least once, so IsLit and Light mean something.</summary>
        public bool HasReading { get; private set; }
        /// <summary>Whether the thing the probe is on is lit. It turns lit at Lit Above and turns dark again at Dark Below.</summary>
        public bool IsLit { get; private set; }
        /// <summary>Bounds reads only: the share of its texels, 0 to 1, that were at least Lit Above on its last reading, so
        /// how much of the object a lamp covers, not only whether it covers the middle. Point reads leave it at 1 when lit
        /// and 0 when not.</summary>
        public float LitFraction { get; private set; }
        /// <summary>Track Lights: the lights the probe's last reading found reaching it. Empty while Track Lights is off.</summary>
        public IReadOnlyList<StudioLight> Lights => m_Reaching;

        /// <summary>Called after each reading, lit or not. On Lit and On Dark fire only when IsLit changes.</summary>
        public event Action<StudioProbe> Updated;

        // Probes that have come due this frame and wait for the shared readback of the lit map, asked for in LateUpdate.
        static readonly List<StudioProbe> s_Due = new List<StudioProbe>();
        // The probes reading each pending request, oldest first: requests arrive in the order they were asked, so an
        // arrival is answered by taking the readers at the front.
        static readonly Queue<List<StudioProbe>> s_Asked = new Queue<List<StudioProbe>>();
        // Empty lists kept for the next step, so a frame that begins one does not allocate for it.
        static readonly Stack<List<StudioProbe>> s_Spare = new Stack<List<StudioProbe>>();
        /// <summary>
        /// Cached once so each request does not allocate a delegate.
        /// </summary>
        static readonly Action<AsyncGPUReadbackRequest> s_OnReadAll = OnReadAll;
        // The texels of the current step's copies, reused every step.
        static readonly List<Vector2Int> s_Texels = new List<Vector2Int>();
        // One 1x1 per probe for a direct read, for a map that cannot be collected asynchronously.
        Texture2D m_One;
        float m_Next;
        bool m_Waiting;
        // Where the current step's first texel landed in the shared row, and how many it took.
        int m_RowFirst, m_RowCount;
        List<StudioLight> m_Reaching = new List<StudioLight>();
        List<StudioLight> m_ReachedBefore = new List<StudioLight>();
        // Whether the reading has been judged yet, so the first one calls On Lit or On Dark even if there is no change.
        bool m_Judged;
        Action<AsyncGPUReadbackRequest> m_OnRead;

        // The row every due probe copies its texels into, and a count of enabled probes, shared across probes so the
        // row is created once rather than per object.
        static RenderTexture s_Row;
        static int s_Enabled;

        /// <summary>
        /// Runs before the first scene loads, including when domain reload is off, where these
        /// statics would otherwise still hold the last play session's probes and requests.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ForgetLastSession()
        {
            s_Due.Clear();
            s_Asked.Clear();
            s_Enabled = 0;
        }

        void OnEnable()
        {
            // Cached for the same reason; OnDisable does not clear it.
            m_OnRead = OnRead;
            // Cleared so the first reading after enabling fires On Lit or On Dark.
            m_Judged = false;
            s_Enabled++;
        }

        void OnDisable()
        {
            HasReading = false;
            // A callback that arrives after this finds m_Waiting false and drops its result.
            m_Waiting = false;
            m_Reaching.Clear();
            // Keeps a disabled probe out of the next shared readback.
            s_Due.Remove(this);
            if (m_One != null) Destroy(m_One);

            // The shared row is released when the last probe to use it goes, rather than per probe.
            if (--s_Enabled <= 0 && s_Row != null)
            {
                s_Row.Release();
                Destroy(s_Row);
                s_Row = null;
            }
        }

        void Update()
        {
            // The probe only comes due here; the copy and the readback are asked for at the end of the frame (LateUpdate).
            if (Time.unscaledTime >= m_Next && !m_Waiting)
            {
                m_Next = Time.unscaledTime + interval;
                m_Waiting = true;
                s_Due.Add(this);
            }
        }

        void LateUpdate()
        {
            // Every probe's Update has run by LateUpdate, so the first probe to get here asks for
            // all of them and the rest find s_Due empty.
            if (s_Due.Count > 0) AskForAll();
        }

        /// <summary>
        /// Takes every probe that has come due into one readback of the lit map: each one's copy of its texel(s) goes into a
        /// row of one shared target, which is read once.
        /// A probe with a Bounds area reads a grid of texels, so a step's row can take more than one entry per probe.
        /// </summary>
        static void AskForAll()
        {
            var map = Shader.GetGlobalTexture(StudioIds.Map) as RenderTexture;

            // One readback for several probes needs a copyable map. Where it is not available, or a single point probe
            // is due, each probe reads its own texel.
            bool anyBounds = false;
            for (int i = 0; i < s_Due.Count; i++)
                anyBounds |= s_Due[i] != null && s_Due[i].area == StudioProbeArea.Bounds;
            // A lone point probe reads its one texel directly rather than through the row.
            if ((s_Due.Count <= 1 && !anyBounds) || map == null || !map.IsCreated()
                || !SystemInfo.supportsAsyncGPUReadback
                || (SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) == 0)
            {
                for (int i = 0; i < s_Due.Count; i++)
                    if (s_Due[i] != null) { s_Due[i].m_Waiting = false; s_Due[i].Read(); }
                s_Due.Clear();
                return;
            }

            int total = 0;
            for (int i = 0; i < s_Due.Count; i++)
                total += s_Due[i] == null ? 0 : s_Due[i].area == StudioProbeArea.Bounds ? Mathf.Clamp(s_Due[i].samples, 2, 8) * Mathf.Clamp(s_Due[i].samples, 2, 8) : 1;

            // CopyTexture needs matching formats, so a format change also recreates the row.
            if (s_Row == null || s_Row.width < total || s_Row.graphicsFormat != map.graphicsFormat)
            {
                if (s_Row != null) { s_Row.Release(); Destroy(s_Row); }
                // Width rounds up to a power of two, at least 16: 19 texels make a 32-wide row, so
                // growth is rare.
                s_Row = new RenderTexture(Mathf.NextPowerOfTwo(Mathf.Max(total, 16)), 1, 0, map.graphicsFormat)
                { name = "Studio Probes", hideFlags = HideFlags.HideAndDontSave };
                s_Row.Create();
            }

            var readers = s_Spare.Count > 0 ? s_Spare.Pop() : new List<StudioProbe>();
            int start = 0;
            for (int i = 0; i < s_Due.Count; i++)
            {
                var probe = s_Due[i];
                if (probe == null) continue;
                // No texel on the map: no copy, and the probe is freed to come due again at its
                // next interval.
                if (!probe.Texels(map, s_Texels))
                {
                    probe.HasReading = false;
                    probe.m_Waiting = false;
                    continue;
                }
                // Each probe's slice of the row. Its count can fall short of samples * samples
                // where grid points lie off the map.
                probe.m_RowFirst = start;
                probe.m_RowCount = s_Texels.Count;
                for (int j = 0; j < s_Texels.Count; j++)
                    Graphics.CopyTexture(map, 0, 0, s_Texels[j].x, s_Texels[j].y, 1, 1, s_Row, 0, 0, start++, 0);
                readers.Add(probe);
            }
            s_Due.Clear();
            // No probe had a texel, so the list goes back to the pool and nothing is requested.
            if (readers.Count == 0) { s_Spare.Push(readers); return; }

            // Enqueued before the request is made: requests complete in the order asked, so
            // OnReadAll's Dequeue pairs each arrival with the readers it was asked for.
            s_Asked.Enqueue(readers);
            Readbacks++;
            // Columns 0 to start-1 of the row are read back as RGBA floats, so GetData<Color>
            // yields one Color per copied texel whatever the map's own format.
            AsyncGPUReadback.Request(s_Row, 0, 0, start, 0, 1, 0, 1, GraphicsFormat.R32G32B32A32_SFloat, s_OnReadAll);
        }

        /// <summary>The request just collected belongs to the reading at the head of the queue: each of its probes takes its
        /// own part of the row.</summary>
        static void OnReadAll(AsyncGPUReadbackRequest request)
        {
            // Nothing queued to answer, so the arrival is dropped.
            if (s_Asked.Count == 0) return;
            var readers = s_Asked.Dequeue();
            // On error read stays default with IsCreated false, so every reader is released from
            // waiting without a reading and keeps its last state.
            var read = request.hasError ? default : request.GetData<Color>(0);
            for (int i = 0; i < readers.Count; i++)
            {
                var probe = readers[i];
                // A probe disabled since the request has m_Waiting cleared and is skipped; a
                // destroyed one compares equal to null.
                if (probe == null || !probe.m_Waiting) continue;
                probe.m_Waiting = false;
                if (read.IsCreated && probe.m_RowFirst + probe.m_RowCount <= read.Length)
                    probe.Took(read, probe.m_RowFirst, probe.m_RowCount);
            }
            readers.Clear();
            s_Spare.Push(readers);
        }

        /// <summary>
        /// Read the lit map now rather than waiting for the next tick. Asks the GPU and gets the pixels back later,
        /// so it does not stall the frame; where the map cannot be read back asynchronously it reads it at once.
        /// </summary>
        public void Read()
        {
            if (area == StudioProbeArea.Bounds)
            {
                // Through the same shared readback as the other probes, when the copy is available.
                var mine = Shader.GetGlobalTexture(StudioIds.Map) as RenderTexture;
                if (mine == null || !mine.IsCreated() || !SystemInfo.supportsAsyncGPUReadback
                    || (SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) == 0)
                {
                    ReadImmediate();
                    return;
                }
                if (!m_Waiting)
                {
                    m_Waiting = true;
                    s_Due.Add(this);
                    // Other probes already due this frame join this probe's request.
                    AskForAll();
                }
                return;
            }

            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                ReadImmediate();
                return;
            }

            if (!Texel(out var map, out int x, out int y)) { HasReading = false; return; }
            m_Waiting = true;
            Readbacks++;
            // ??= covers Read being called before OnEnable has cached the delegate.
            AsyncGPUReadback.Request(map, 0, x, 1, y, 1, 0, 1, GraphicsFormat.R32G32B32A32_SFloat, m_OnRead ??= OnRead);
        }

        /// <summary>Read the lit map this instant, on the CPU, rather than waiting a frame for the GPU's copy.</summary>
        public void ReadImmediate()
        {
            var map = Shader.GetGlobalTexture(StudioIds.Map) as RenderTexture;
            if (map == null || !map.IsCreated() || !Texels(map, s_Texels))
            {
                HasReading = false;
                return;
            }
            if (m_One == null)
                m_One = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true) { hideFlags = HideFlags.HideAndDontSave };
            // Temp allocation, disposed after Took.
            var read = new NativeArray<Color>(s_Texels.Count, Allocator.Temp);
            // ReadPixels reads from the active render target, so the previous one is restored
            // afterwards. Each ReadPixels waits for the GPU.
            var previous = RenderTexture.active;
            RenderTexture.active = map;
            for (int i = 0; i < s_Texels.Count; i++)
            {
                m_One.ReadPixels(new Rect(s_Texels[i].x, s_Texels[i].y, 1, 1), 0, 0, false);
                read[i] = m_One.GetPixel(0, 0);
            }
            RenderTexture.active = previous;
            Took(read, 0, read.Length);
            read.Dispose();
        }

        /// <summary>
        /// The map texel(s) this probe reads: one where the object stands from its translation, or a grid over its renderer or
        /// 2D collider when its Area is Bounds (falling back to one where it stands when it has neither).
        /// </summary>
        bool Texels(RenderTexture map, List<Vector2Int> into)
        {
            into.Clear();
            // World to map UV: u = x * wtm.x + wtm.z. With wtm = (0.05, 0.05, 0.5, 0.5) and a
            // 256-wide map, x = 4 gives u = 0.7 and texel 179.
            var wtm = Shader.GetGlobalVector(StudioIds.WorldToMap);
            if (area == StudioProbeArea.Bounds && AreaBounds(out var box))
            {
                int n = Mathf.Clamp(samples, 2, 8);
                for (int gy = 0; gy < n; gy++)
                    for (int gx = 0; gx < n; gx++)
                    {
                        // Cell centres: n = 3 over a box from 0 to 6 reads at 1, 3 and 5.
                        float wx = box.min.x + box.size.x * (gx + 0.5f) / n;
                        float wy = box.min.y + box.size.y * (gy + 0.5f) / n;
                        float u = wx * wtm.x + wtm.z, v = wy * wtm.y + wtm.w;
                        int x = Mathf.FloorToInt(u * map.width), y = Mathf.FloorToInt(v * map.height);
                        // Grid points off the map are dropped, so a partly covered object is
                        // judged on its points inside.
                        if (u >= 0f && v >= 0f && x < map.width && y < map.height) into.Add(new Vector2Int(x, y));
                    }
            }
            else if (Texel(out _, out int px, out int py)) into.Add(new Vector2Int(px, py));
            return into.Count > 0;
        }

        bool AreaBounds(out Bounds box)
        {
            // Renderer first, then Collider2D; only the x and y of the world-space bounds are
            // used.
            if (TryGetComponent<Renderer>(out var renderer)) { box = renderer.bounds; return true; }
            if (TryGetComponent<Collider2D>(out var collider)) { box = collider.bounds; return true; }
            box = default;
            return false;
        }

        /// <summary>
        /// Which lights reach the object the probe is on, from their shapes rather than the map: a light's range and cone,
        /// then line of sight over the occluders. A Bounds probe is judged from the centre of its area. Negative lights and
        /// lights that do not shine are left out.
        /// </summary>
        public int LightsReaching(List<StudioLight> into)
        {
            into.Clear();
            Vector2 at = area == StudioProbeArea.Bounds && AreaBounds(out var box)
                ? (Vector2)box.center : (Vector2)transform.position;
            var lights = StudioRegistry.Lights;
            for (int i = 0; i < lights.Count; i++)
            {
                var light = lights[i];
                if (light == null || light.negative || !light.Shines) continue;

                // A directional light has no position or range: it reaches everything, so only its occluders decide.
                if (light.type == StudioLightType.Directional)
                {
                    var sun = -(Vector2)light.transform.up;
                    // Checks a 50-unit segment from the object along the light's negative up axis;
                    // occluders farther along it are not considered.
                    if (StudioLineOfSight.Clear(at, at + sun * 50f, 0f, light, Mathf.Tan(light.elevation * Mathf.Deg2Rad))) into.Add(light);
                    continue;
                }
                var source = (Vector2)light.Ground;
                var across = at - source;
                float reach = across.magnitude;
                // The cutoff is range plus Extent, not range alone.
                if (reach > light.range + light.Extent) continue;

                // A spot light's cone; an object at the source itself counts as inside it.
                if (light.spotAngle < 360f && across.sqrMagnitude > 1e-6f
                    && Vector2.Angle(light.transform.up, across) > 0.5f * light.spotAngle) continue;

                if (StudioLineOfSight.Clear(source, at, light.height, light, 0f)) into.Add(light);
            }
            return into.Count;
        }

        void FollowLights()
        {
            (m_ReachedBefore, m_Reaching) = (m_Reaching, m_ReachedBefore);
            LightsReaching(m_Reaching);
            for (int i = 0; i < m_ReachedBefore.Count; i++)
                if (m_ReachedBefore[i] != null && !m_Reaching.Contains(m_ReachedBefore[i])) onLightExit?.Invoke(m_ReachedBefore[i]);
            for (int i = 0; i < m_Reaching.Count; i++)
                if (!m_ReachedBefore.Contains(m_Reaching[i])) onLightEnter?.Invoke(m_Reaching[i]);
        }

        /// <summary>The map texel this object stands over, or false if the probe is off the map or there is no lit map to read.</summary>
        bool Texel(out RenderTexture map, out int x, out int y)
        {
            map = Shader.GetGlobalTexture(StudioIds.Map) as RenderTexture;
            x = y = 0;
            if (map == null || !map.IsCreated()) return false;

            var wtm = Shader.GetGlobalVector(StudioIds.WorldToMap);
            var p = transform.position;
            float u = p.x * wtm.x + wtm.z, v = p.y * wtm.y + wtm.w;
            x = Mathf.FloorToInt(u * map.width);
            y = Mathf.FloorToInt(v * map.height);
            return u >= 0f && v >= 0f && x < map.width && y < map.height;
        }

        void OnRead(AsyncGPUReadbackRequest request)
        {
            // Captured before clearing, so an error or a probe disabled since the request still
            // frees it to come due again.
            bool expected = m_Waiting;
            m_Waiting = false;
            if (this == null || !expected || request.hasError) return;

            var read = request.GetData<Color>(0);
            // Only the first texel: a direct request covers one texel.
            if (read.Length > 0) Took(read, 0, 1);
        }

        /// <summary>
        /// The reading the map gave a step: the mean of its texels is the light, and a Bounds area also takes how many
        /// texels were lit. Negative texels are counted as none.
        ///
        /// The row can hold more readings than this step took, so it is read from the position the texels were written at
        /// rather than from its start.
        /// </summary>
        void Took(NativeArray<Color> read, int first, int count)
        {
            var sum = Color.clear;
            int lit = 0;
            for (int i = first; i < first + count; i++)
            {
                var texel = read[i];
                // Negatives clamp to 0 per channel before averaging and counting; alpha is forced
                // to 1.
                texel = new Color(Mathf.Max(texel.r, 0f), Mathf.Max(texel.g, 0f), Mathf.Max(texel.b, 0f), 1f);
                sum += texel;
                var perceived = 0.2126f * texel.r + 0.7152f * texel.g + 0.0722f * texel.b;
                if (perceived >= litAbove) lit++;
            }
            // count is at least 1 from every caller, so the mean never divides by zero.
            Light = new Color(sum.r / count, sum.g / count, sum.b / count, 1f);
            HasReading = true;

            bool was = IsLit;
            if (area == StudioProbeArea.Bounds)
            {
                LitFraction = (float)lit / count;
                // Share hysteresis: with Lit Share 0.5 and 9 texels it turns lit at 5 lit texels
                // (0.56), stays lit at 4 (0.44, above 0.375) and turns dark at 3 (0.33).
                IsLit = was ? LitFraction >= 0.75f * litShare : LitFraction >= litShare;
            }
            else
            {
                IsLit = NowLit(was, Brightness, litAbove, darkBelow);
                LitFraction = IsLit ? 1f : 0f;
            }
            // Events fire after IsLit and Light are set, so listeners see the new state. Updated
            // comes last, after light tracking.
            if (IsLit != was || !m_Judged)
            {
                m_Judged = true;
                (IsLit ? onLit : onDark)?.Invoke();
            }

            if (trackLights) FollowLights();
            else m_Reaching.Clear();

            Updated?.Invoke(this);
        }

        /// <summary>
        /// The hysteresis for whether a probe counts as lit: lit at or above Lit Above, dark only at or below the lower of
        /// Dark Below and Lit Above. Between them it keeps its state, so a reading that hovers at one threshold does not flip
        /// it back and forth.
        /// </summary>
        internal static bool NowLit(bool was, float brightness, float litAbove, float darkBelow)
            => was ? brightness > Mathf.Min(darkBelow, litAbove) : brightness >= litAbove;

        /// <summary>Readbacks requested of the GPU.</summary>
        internal static int Readbacks { get; private set; }
    }
}
