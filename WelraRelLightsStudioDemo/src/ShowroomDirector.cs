using System.Collections;
using WelraRel.LightsStudio;
using UnityEngine;
using UnityEngine.Profiling;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The Showroom's director. It shows one stand at a time by moving the single shared camera and
    /// switching the shown stand — neither the camera nor anything else is duplicated. It runs the
    /// viewer's input, keeps the camera framing its stand as the window is resized, fades between
    /// stands, and hands the shown stand to the HUD and the Gizmos.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("2D Lights Studio/Demo/Showroom Director")]
    public sealed class ShowroomDirector : MonoBehaviour
    {
        [Tooltip("The one camera; it moves to each stand and never moves while one is shown.")]
        public Camera view;
        public ShowroomHud hud;
        [Tooltip("The shader of the selection ring and the Gizmo lines.")]
        public Shader lineShader;
        [Tooltip("Width of the HUD column at a screen height of 1080 pixels.")]
        public float hudWidth = 380f;
        [Tooltip("The stands, in the order of the list.")]
        public StandRoot[] stands = new StandRoot[0];
        [Tooltip("The stand shown first when the link names none.")]
        public int first;

        /// <summary>
        /// -1 means no stand is shown yet; it stays -1 until the first switch sets it.
        /// </summary>
        public int Current { get; private set; } = -1;
        public StandRoot Stand => Current < 0 ? null : stands[Current];
        public bool GizmosOn { get; private set; }
        public bool DemoOn => m_DemoStep >= 0;
        public bool CompareOn { get; private set; }
        /// <summary>1 = a stand is shown, 0 = the screen is blank during a switch.</summary>
        public float Fade { get; private set; } = 1f;
        /// <summary>GPU time of the studio's markers (CPU time where there is none), smoothed, in milliseconds.</summary>
        public float StudioMs { get; private set; }
        /// <summary>The frame time, smoothed, in milliseconds.</summary>
        public float FrameMs { get; private set; }

        public const float FadeSeconds = 0.25f;

        int m_DemoStep = -1;
        StandHandle m_Held;
        bool m_CompareButton;
        float m_DemoTime;
        Coroutine m_Switch;
        Recorder m_Trace;
        Recorder m_Compose;

        void OnEnable()
        {
            // Falls back to the main camera when none is assigned.
            if (view == null) view = Camera.main;
            // Registers the end-of-camera line drawing for this camera before any stand is shown.
            ShowroomGizmos.Attach(view, lineShader);
            m_Trace = Recorder.Get("Studio Trace");
            m_Compose = Recorder.Get("Studio Compose");
            m_Trace.enabled = m_Compose.enabled = true;
        }

        void OnDisable()
        {
            ShowroomGizmos.Detach();
            SetCompare(false);
            Stand?.ResetStand();
            // A switch cut short (deactivation stops it) is dropped, so input and the full view come back.
            if (m_Switch != null) { StopCoroutine(m_Switch); m_Switch = null; Fade = 1f; }
        }

        void Start()
        {
            // All stands start inactive, so only the one passed to Show ends up active.
            foreach (var stand in stands) stand.gameObject.SetActive(false);
            var index = Mathf.Clamp(first, 0, stands.Length - 1);
            var linked = LinkedStand();
            for (var i = 0; i < stands.Length; i++)
                if (!string.IsNullOrEmpty(linked) && stands[i].id == linked) index = i;
            Show(index, instant: true);
        }

        /// The stand named by the page address ("stand=") or, failing that, by the command line ("-stand").
        static string LinkedStand()
        {
            var url = Application.absoluteURL;
            var at = string.IsNullOrEmpty(url) ? -1 : url.IndexOf("stand=", System.StringComparison.Ordinal);
            if (at >= 0)
            {
                // 6 is the length of "stand=". The value runs to the next '&' or '#', or to the
                // end of the address.
                var rest = url.Substring(at + 6);
                var stop = rest.IndexOfAny(new[] { '&', '#' });
                return stop < 0 ? rest : rest.Substring(0, stop);
            }
            var args = System.Environment.GetCommandLineArgs();
            // i + 1 < args.Length ensures a value follows "-stand".
            for (var i = 0; i + 1 < args.Length; i++) if (args[i] == "-stand") return args[i + 1];
            return null;
        }

        public void Next() => Show((Current + 1) % stands.Length);
        public void Previous() => Show((Current - 1 + stands.Length) % stands.Length);

        public void Show(int index, bool instant = false)
        {
            // Reselecting the shown stand or passing an index out of range does nothing.
            if (index == Current || index < 0 || index >= stands.Length) return;
            // A new request replaces an unfinished switch.
            if (m_Switch != null) StopCoroutine(m_Switch);
            m_Switch = StartCoroutine(Switch(index, instant));
        }

        IEnumerator Switch(int index, bool instant)
        {
            // The first stand, or an instant switch, skips the fade-out.
            if (!instant && Stand != null)
            {
                for (var t = 0f; t < FadeSeconds; t += Time.unscaledDeltaTime)
                {
                    Fade = 1f - t / FadeSeconds;
                    yield return null;
                }
            }
            // The loop stops just short of FadeSeconds, so the blank state is set exactly.
            Fade = 0f;

            // Leave reads Stand, so it has to run before Current changes.
            Leave();
            Current = index;
            var stand = Stand;
            stand.gameObject.SetActive(true);
            stand.Prepare();
            Fit();
            // The Gizmos toggle outlives stands, so each newly shown stand takes the current
            // setting.
            if (stand.gizmos != null) stand.gizmos.SetActive(GizmosOn);
            if (hud != null) hud.Bind(this, stand);
            StudioFeature.MarkChanged();

            for (var t = 0f; t < FadeSeconds; t += Time.unscaledDeltaTime)
            {
                Fade = t / FadeSeconds;
                yield return null;
            }
            Fade = 1f;
            // Clearing this re-enables input in Update.
            m_Switch = null;
        }

        /// The shown stand is left reset and inactive, with its demo and comparison stopped.
        void Leave()
        {
            var stand = Stand;
            if (stand == null) return;
            StopDemo();
            SetCompare(false);
            // A held Compare button does not carry over to the next stand.
            m_CompareButton = false;
            m_Held = null;
            stand.ResetStand();
            stand.gameObject.SetActive(false);
        }

        // ------------------------------------------------------------------ actions

        public void ResetStand() { StopDemo(); Stand?.ResetStand(); }

        public void ToggleGizmos()
        {
            GizmosOn = !GizmosOn;
            if (Stand != null && Stand.gizmos != null) Stand.gizmos.SetActive(GizmosOn);
        }

        /// <summary>Runs the stand's timed demonstration; pressing again stops it and leaves the
        /// levels where they are, rather than rewinding them.</summary>
        public void ToggleDemo()
        {
            if (DemoOn) StopDemo();
            else if (Stand != null && Stand.demo.Length > 0) { m_DemoStep = 0; m_DemoTime = 0f; }
        }

        public void StopDemo() => m_DemoStep = -1;

        /// <summary>Whether Compare's button is held.</summary>
        public void HoldCompare(bool held) => m_CompareButton = held;

        /// <summary>The current stand's description, on the system clipboard for a report.</summary>
        public void CopySettings()
        {
            if (Stand != null) GUIUtility.systemCopyBuffer = Stand.Describe();
        }

        void SetCompare(bool on)
        {
            // Update calls this every frame; Stand.Compare runs only when the state actually
            // changes.
            if (CompareOn == on || Stand == null) return;
            CompareOn = on;
            Stand.Compare(on);
        }

        // ------------------------------------------------------------------ per-frame

        void Update()
        {
            MeasureFrame();
            var stand = Stand;
            // Input is ignored while a switch is running.
            if (stand == null || m_Switch != null) return;

            // Returning keeps the rest of this frame's input from acting on the stand being left.
            if (ShowroomInput.Pressed(ShowroomInput.Key.Next)) { Next(); return; }
            if (ShowroomInput.Pressed(ShowroomInput.Key.Previous)) { Previous(); return; }
            if (ShowroomInput.Pressed(ShowroomInput.Key.Reset)) ResetStand();
            if (ShowroomInput.Pressed(ShowroomInput.Key.Gizmos)) ToggleGizmos();
            if (ShowroomInput.Pressed(ShowroomInput.Key.Demo)) ToggleDemo();
            // Comparison needs the HUD button or the key held, and a stand that has something to
            // compare.
            SetCompare((m_CompareButton || ShowroomInput.CompareHeld) && stand.compare.Length > 0);

            Pointer(stand);
            RunDemo(stand);
        }

        void LateUpdate()
        {
            // Runs every frame so the framing follows window resizes.
            Fit();
            // Lines live for one frame; everything drawn below is submitted again each frame.
            ShowroomGizmos.Clear();
            var stand = Stand;
            if (stand == null) return;

            // Outline of the selected object when the stand has more than one to choose from
            var selected = stand.SelectedObject;
            if (selected != null && stand.selectable.Length > 1)
            {
                // A default Bounds contains the origin, so the first renderer seeds the bounds
                // rather than being encapsulated into it.
                var seeded = false;
                var bounds = new Bounds();
                foreach (var r in selected.GetComponentsInChildren<Renderer>())
                {
                    if (!seeded) { bounds = r.bounds; seeded = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                if (seeded)
                {
                    // Bounds.Expand grows the size, so this adds a 0.06 margin on each side.
                    bounds.Expand(0.12f);
                    ShowroomGizmos.DrawRect(new Rect(bounds.min, bounds.size),
                                            ShowroomGizmos.Blue);
                }
            }

            if (!GizmosOn) return;
            ShowroomGizmos.DrawRect(stand.Frame, ShowroomGizmos.White);
            ShowroomGizmos.DrawRect(stand.Safe, new Color(1f, 1f, 1f, 0.25f));
            foreach (var gizmo in stand.GetComponentsInChildren<IStandGizmo>()) gizmo.DrawGizmo();
        }

        // ------------------------------------------------------------------ layout

        /// <summary>Frames the stand's rect on the area left of the HUD, at the resolution shown.</summary>
        void Fit()
        {
            var stand = Stand;
            if (view == null || stand == null) return;
            var width = Mathf.Max(1f, Screen.width - HudPixels);
            view.rect = new Rect(0f, 0f, width / Screen.width, 1f);
            var aspect = width / Screen.height;
            var size = stand.frameSize;
            view.orthographic = true;
            // Whichever of height or width is tighter decides the size. For example, a 16×9 frame
            // at aspect 1.43 gives max(4.5, 8 / 1.43 ≈ 5.6) = 5.6.
            view.orthographicSize = Mathf.Max(size.y * 0.5f, size.x * 0.5f / aspect);
            var center = stand.transform.position;
            // The camera sits 10 units in front of the stand; Pointer uses the same depth of 10 to
            // map the cursor onto the stand's plane.
            view.transform.SetPositionAndRotation(new Vector3(center.x, center.y, center.z - 10f), Quaternion.identity);
        }

        /// <summary>
        /// HUD width scales with screen height and is capped at half the screen. For example, 380
        /// at 720 px tall gives 253 px.
        /// </summary>
        public float HudPixels => Mathf.Min(hudWidth * Screen.height / 1080f, Screen.width * 0.5f);

        // ------------------------------------------------------------------ pointer

        /// <summary>
        /// Left button: grab the nearest handle and drag it with the cursor, make a <see cref="IStandClick"/>
        /// do its thing, or select the <see cref="StandRoot.selectable"/> light under the pointer — in
        /// that order.
        /// </summary>
        void Pointer(StandRoot stand)
        {
            var pos = ShowroomInput.Pointer;
            var onView = pos.x < Screen.width - HudPixels;
            var world = (Vector2)view.ScreenToWorldPoint(new Vector3(pos.x, pos.y, 10f));

            // A drag keeps going even over the HUD until the button is released; only new presses
            // must land on the view.
            if (m_Held != null)
            {
                if (ShowroomInput.PointerHeld) { m_Held.MoveTo(world, stand); return; }
                m_Held.Held = false;
                m_Held = null;
            }
            if (!onView) return;

            var down = ShowroomInput.PointerDown;
            var secondaryDown = ShowroomInput.SecondaryDown;
            if (!down && !secondaryDown) return;

            if (down)
            {
                StandHandle nearest = null;
                var best = float.MaxValue;
                foreach (var handle in stand.GetComponentsInChildren<StandHandle>())
                {
                    var distance = Vector2.Distance(handle.transform.position, world);
                    // A handle is a candidate only within its own grabRadius; among the
                    // candidates, the closest wins.
                    if (distance < handle.grabRadius && distance < best) { nearest = handle; best = distance; }
                }
                if (nearest != null)
                {
                    m_Held = nearest;
                    nearest.Held = true;
                    // grabbing selects before the drag, so a change made while dragging reads against
                    // the handled light rather than the previously selected one.
                    SelectNear(stand, nearest.transform.position, 0.01f);
                    return;
                }
            }
            foreach (var click in stand.GetComponentsInChildren<IStandClick>())
                if (click.OnStandClick(world, down ? 0 : 1)) return;
            if (down) SelectNear(stand, world, 0.9f);
        }

        /// The choice nearest the point, counting a margin around the bounds of its renderers.
        static void SelectNear(StandRoot stand, Vector2 world, float reach)
        {
            var index = -1;
            var best = float.MaxValue;
            for (var i = 0; i < stand.selectable.Length; i++)
            {
                var d = Vector2.Distance(stand.selectable[i].transform.position, world);
                foreach (var r in stand.selectable[i].GetComponentsInChildren<Renderer>())
                {
                    var b = r.bounds;
                    // The 100 on z makes depth irrelevant; x and y get a 0.2 margin.
                    b.Expand(new Vector3(0.2f, 0.2f, 100f));
                    if (b.Contains(new Vector3(world.x, world.y, b.center.z)))
                        d = Mathf.Min(d, Vector2.Distance(b.center, world) * 0.25f);
                }
                // The reach never drops below 0.9, so the 0.01 passed on a grab is raised to 0.9.
                if (d < Mathf.Max(reach, 0.9f) && d < best) { index = i; best = d; }
            }
            if (index >= 0) stand.Select(index);
        }

        // ------------------------------------------------------------------ demo

        void RunDemo(StandRoot stand)
        {
            if (m_DemoStep < 0) return;
            if (m_DemoStep >= stand.demo.Length) { m_DemoStep = -1; return; }
            var step = stand.demo[m_DemoStep];
            // The step's selection happens only on its first frame, while the time is still 0.
            if (m_DemoTime == 0f && step.select >= 0) stand.Select(step.select);
            // m_DemoTime is the fraction of the current step elapsed.
            m_DemoTime += Time.unscaledDeltaTime / step.seconds;
            // One cosine period goes from → to → from: 0 at t=0, 1 at t=0.5, 0 at t=1. Each step
            // therefore ends on its start value.
            var curved = 0.5f - 0.5f * Mathf.Cos(Mathf.Min(m_DemoTime, 1f) * Mathf.PI * 2f);
            var value = Mathf.Lerp(step.from, step.to, curved);
            var p = stand.parameters[step.param];
            switch (p.kind)
            {
                case StandParamKind.Int:
                case StandParamKind.Enum:
                    p.Set(Mathf.RoundToInt(value));
                    break;
                case StandParamKind.Bool:
                    p.Set(value > 0.5f);
                    break;
                default:
                    p.Set(value);
                    break;
            }
            if (m_DemoTime >= 1f) { m_DemoStep++; m_DemoTime = 0f; }
        }

        /// <summary>
        /// The asset's cost, read from its profiler markers, and the frame time, both smoothed.
        /// </summary>
        void MeasureFrame()
        {
            if (!m_Trace.enabled || !m_Compose.enabled)
            {
                m_Trace = Recorder.Get("Studio Trace");
                m_Compose = Recorder.Get("Studio Compose");
                m_Trace.enabled = m_Compose.enabled = true;
            }
            var frame = Time.unscaledDeltaTime * 1000f;
            // The first sample seeds the average; after that each frame moves it 10% toward the
            // new value.
            FrameMs = FrameMs <= 0f ? frame : Mathf.Lerp(FrameMs, frame, 0.1f);
            var gpu = m_Trace.gpuElapsedNanoseconds + m_Compose.gpuElapsedNanoseconds;
            var cpu = m_Trace.elapsedNanoseconds + m_Compose.elapsedNanoseconds;
            // Nanoseconds to milliseconds. The GPU reading is 0 where it is unavailable, so CPU
            // time is used instead.
            var cost = (gpu > 0 ? gpu : cpu) / 1e6f;
            StudioMs = Mathf.Lerp(StudioMs, cost, 0.1f);
        }
    }
}
