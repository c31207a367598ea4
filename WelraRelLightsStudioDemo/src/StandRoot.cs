using System.Collections.Generic;
using System.Text;
using WelraRel.LightsStudio;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// A demo's own parts: demonstration geometry, adjustment bindings, a compare toggle and the camera.
    /// Several stands live in the General scene and only the selected one is live, so a stand stays
    /// self-contained: everything it shows is in its subtree, which is what makes the runner's
    /// search-by-id work and what keeps a stand from disturbing another one's look.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("2D Lights Studio/Demo/Stand Root")]
    public sealed class StandRoot : MonoBehaviour
    {
        [Tooltip("Short id used in links: ?stand=<id>.")]
        public string id;
        [Tooltip("The world frame the camera fits on screen, centred on this object. Everything the stand shows stays inside it, 0.4 units in from each edge.")]
        public Vector2 frameSize = new Vector2(10.5f, 8.4f);
        /// <summary>The stand's display name, as a place: Watchman's Colonnade.</summary>
        [Tooltip("The stand's own name, as a place: Watchman's Colonnade.")]
        public string title;
        /// <summary>The feature it shows, as in the stand list: Soft Shadows.</summary>
        [Tooltip("The feature it shows, as in the stand list: Soft Shadows.")]
        public string feature;
        /// <summary>The icon of the component the stand is about.</summary>
        [Tooltip("The icon of the component the stand is about.")]
        public Texture2D icon;
        public StandView view;
        [TextArea(2, 5)] public string description;
        [TextArea(1, 3)] public string optimization;
        /// <summary>What the Compare button shows, in a few words: Traced Shadows off.</summary>
        [Tooltip("What the Compare button shows, in a few words: Traced Shadows off.")]
        public string compareLabel;
        /// <summary>Turned on with the Gizmo button.</summary>
        [Tooltip("Turned on with the Gizmo button.")]
        public GameObject gizmos;
        /// <summary>Shows the frame time graph in the HUD footer.</summary>
        [Tooltip("Shows the frame time graph in the HUD footer.")]
        public bool frameGraph;
        public StandParam[] parameters = new StandParam[0];
        public StandSwitch[] compare = new StandSwitch[0];
        public StandDemoStep[] demo = new StandDemoStep[0];
        /// <summary>Objects that a click selects; parameters with an empty target follow the selection.</summary>
        [Tooltip("Objects that a click selects; parameters with an empty target follow the selection.")]
        public GameObject[] selectable = new GameObject[0];

        /// <summary>The index the last click selected; parameters with an empty target follow it.</summary>
        public int Selected { get; private set; } = -1;

        /// <summary>Inset from the frame's edges kept clear of tool chrome.</summary>
        public const float SafeInset = 0.4f;

        /// <summary>
        /// These are recorded only on the first Prepare, so later calls keep the first baseline.
        /// </summary>
        object[] m_Defaults;
        /// <summary>
        /// Non-null exactly while Compare is on.
        /// </summary>
        object[] m_Held;
        bool[] m_HeldFlip;
        /// <summary>
        /// Keyed by (selectable index, parameter index).
        /// </summary>
        Dictionary<(int, int), object> m_SelectionDefaults;

        /// <summary>The embedded runner knows nothing of scene bounds or a parent camera, so a stand publishes
        /// its own frame; the runner fits it and centres it in whatever space it has.</summary>
        public Rect Frame => new Rect(transform.position - (Vector3)frameSize / 2, frameSize);
        /// <summary>
        /// The default 10.5 x 8.4 frame gives a 9.7 x 7.6 safe area.
        /// </summary>
        public Rect Safe => Rect.MinMaxRect(Frame.xMin + SafeInset, Frame.yMin + SafeInset,
                                            Frame.xMax - SafeInset, Frame.yMax - SafeInset);

        public VolumeProfile Look { get; private set; }

        /// <summary>Called for the selected stand: resolves the Look, binds the parameters and records their defaults.</summary>
        public void Prepare()
        {
            if (Look == null)
            {
                // The first Volume in the subtree, inactive ones included, is taken once and kept.
                Volume v = GetComponentInChildren<Volume>(true);
                if (v != null)
                    Look = v.profile;
            }
            // The first selectable object is selected until a click picks another.
            if (selectable.Length > 0 && Selected < 0)
                Selected = 0;
            foreach (StandParam p in parameters)
            {
                // Parameters are bound before defaults are read, so Look and selection rows can
                // resolve an owner.
                p.look = Look;
                p.stand = this;
            }
            if (m_Defaults == null)
            {
                m_Defaults = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                    if (!parameters[i].FollowsSelection)
                        m_Defaults[i] = parameters[i].Get();
                m_SelectionDefaults = new Dictionary<(int, int), object>();
                for (int s = 0; s < selectable.Length; s++)
                    for (int i = 0; i < parameters.Length; i++)
                        if (parameters[i].FollowsSelection)
                            m_SelectionDefaults[(s, i)] = parameters[i].GetOn(selectable[s]);
            }
        }

        /// <summary>The object a selection-following parameter acts on.</summary>
        public GameObject SelectedObject => Selected >= 0 && Selected < selectable.Length ? selectable[Selected] : null;

        /// <summary>
        /// -1 clears the selection and an index past the end picks the last object. With no
        /// selectables every index gives -1.
        /// </summary>
        public void Select(int index) => Selected = Mathf.Clamp(index, -1, selectable.Length - 1);

        /// <summary>Back to the demonstration's values, so a selection never returns changed.</summary>
        public void ResetStand()
        {
            // Before the first Prepare there is no baseline, so nothing is restored.
            if (m_Defaults == null)
                return;
            for (int i = 0; i < parameters.Length; i++)
                if (!parameters[i].FollowsSelection && parameters[i].IsValue)
                    parameters[i].Set(m_Defaults[i]);
            // Every object a click selected gets its own baseline back, so leaving a stand never changes it.
            if (m_SelectionDefaults != null)
                foreach (KeyValuePair<(int, int), object> kv in m_SelectionDefaults)
                    if (parameters[kv.Key.Item2].IsValue)
                        parameters[kv.Key.Item2].SetOn(selectable[kv.Key.Item1], kv.Value);
            // Per-instance state the stand component keeps, so leaving and returning starts again.
            foreach (IStandReset r in GetComponentsInChildren<IStandReset>(true))
                r.ResetStand();
            // Repaint, so what is drawn agrees with the profile that backs the camera picture: without it the
            // scene is redrawn by whichever earlier event the editor happened to have pending.
            StudioFeature.MarkChanged();
        }

        /// <summary>Turns the compare switches on or off, restoring on the second press.</summary>
        public void Compare(bool on)
        {
            // A repeated call with the same state does nothing, so the held values are never
            // overwritten by compare values.
            if (on == (m_Held != null))
                return;
            if (on)
            {
                m_Held = new object[compare.Length];
                m_HeldFlip = new bool[compare.Length];
                for (int i = 0; i < compare.Length; i++)
                {
                    StandSwitch s = compare[i];
                    if (s.flip != null)
                    {
                        // The previous active state is recorded, then inverted.
                        m_HeldFlip[i] = s.flip.activeSelf;
                        s.flip.SetActive(!s.flip.activeSelf);
                        continue;
                    }
                    // Switch leaves the component name empty, so a switch never follows the
                    // selection.
                    StandParam p = Switch(s);
                    // The current value is read before the switch value overwrites it.
                    m_Held[i] = p.Get();
                    // The string value is converted to the member's own type: a number, a bool, an
                    // enum name or #RRGGBB.
                    p.Set(s.value);
                }
            }
            else
            {
                // Restoring in reverse means two switches on the same member end at the value from
                // before the first.
                for (int i = compare.Length - 1; i >= 0; i--)
                {
                    StandSwitch s = compare[i];
                    if (s.flip != null)
                        s.flip.SetActive(m_HeldFlip[i]);
                    else
                        Switch(s).Set(m_Held[i]);
                }
                m_Held = null;
            }
            StudioFeature.MarkChanged();
        }

        StandParam Switch(StandSwitch s) => new StandParam { target = s.target, member = s.member, look = Look, stand = this };

        /// <summary>What the stand shows as values, for the HUD foot.</summary>
        public string Describe()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Studio Showroom: " + feature + " - " + title);
            foreach (StandParam p in parameters)
                if (p.IsValue)
                    sb.AppendLine(p.Describe());
            return sb.ToString();
        }

        void OnDrawGizmos()
        {
            // The outer box is the frame and the inner one is the safe area, to keep content
            // inside while editing.
            Rect f = Frame, s = Safe;
            Gizmos.color = new Color(1, 1, 1, 0.35f);
            Gizmos.DrawWireCube(f.center, f.size);
            Gizmos.color = new Color(1, 0.8f, 0.2f, 0.25f);
            Gizmos.DrawWireCube(s.center, s.size);
        }
    }
}
