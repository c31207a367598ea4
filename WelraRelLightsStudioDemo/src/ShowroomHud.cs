using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The showroom's interface. It is built in C# instead of UI Builder so the source can live in this
    /// plain project folder: no generated files, no designer wiring that is lost when the file is copied.
    ///
    /// <para>
    /// Everything on screen comes from C#. The directors only change properties; this class reads those
    /// properties back every frame and puts them in their rows, and writes every edit through to the
    /// component it names. A value the user never touches is read so it stays current; one the user has
    /// just turned is not rewritten for a moment after the edit.
    /// </para>
    ///
    /// <para>
    /// The whole column is sized in *physical screen pixels*. UI Toolkit units are not pixels once the
    /// document is rendered through a panel whose reference dimensions differ from the game's, so the
    /// width is converted each frame as <c>HudPixels × panelHeight / Screen.height</c>.
    /// </para>
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Showroom HUD")]
    [RequireComponent(typeof(UIDocument))]
    public sealed class ShowroomHud : MonoBehaviour
    {
        /// <summary>
        /// Invariant-culture formatter, because the developer's regional settings (decimal comma)
        /// would make the number readouts unreadable for everyone else.
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public StyleSheet style;
        public ShowroomGlyphs glyphs = new ShowroomGlyphs();

        ShowroomDirector m_Director;
        StandRoot m_Stand;

        VisualElement m_Root, m_Fade, m_Column, m_Popup, m_Params, m_Graph;
        Label m_Title, m_Feature, m_Count, m_Description, m_Optimization, m_Frame, m_CompareHint, m_ListLabel;
        Image m_Icon;
        VisualElement m_OptimizationRow;
        Button m_Demo, m_Gizmo, m_Compare;

        /// <summary>
        /// One read-back per visible control. A refresh only *writes* a control when the value
        /// differs — assigning unconditionally can undo a drag or a keystroke — and it is cleared on
        /// every stand, because its controls are rebuilt when the stand changes.
        /// </summary>
        readonly List<System.Action> m_Refresh = new List<System.Action>();

        /// <summary>
        /// The graph's history, one sample per frame.
        /// </summary>
        readonly float[] m_History = new float[120];

        int m_HistoryAt;

        void OnEnable()
        {
            Build();
            // The rebuilt tree is empty, so a stand bound before (or before this OnEnable) is bound again.
            if (m_Director != null && m_Stand != null) Bind(m_Director, m_Stand);
        }

        /// <summary>
        /// The whole tree, built once; <see cref="Bind"/> fills it for each stand.
        /// </summary>
        void Build()
        {
            var document = GetComponent<UIDocument>();
            m_Root = document.rootVisualElement;
            // Clearing first keeps a second OnEnable from stacking another copy of the tree.
            m_Root.Clear();
            if (style != null) m_Root.styleSheets.Add(style);
            m_Root.AddToClassList("sg-root");

            // The root is the whole screen at reference resolution; it owns nothing but the fade and
            // must not eat clicks meant for the stand.
            m_Root.pickingMode = PickingMode.Ignore;

            m_Fade = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Fade.AddToClassList("sg-fade");
            m_Root.Add(m_Fade);

            m_Column = new VisualElement();
            m_Column.AddToClassList("sg-column");
            m_Root.Add(m_Column);

            // === Header: icon, feature, count, previous/next ===
            var header = Row("sg-header");
            m_Icon = new Image { scaleMode = ScaleMode.ScaleToFit };
            m_Icon.AddToClassList("sg-header-icon");
            header.Add(m_Icon);

            var names = new VisualElement();
            names.AddToClassList("sg-header-names");
            m_Title = new Label();
            m_Title.AddToClassList("sg-title");
            m_Feature = new Label();
            m_Feature.AddToClassList("sg-feature");
            names.Add(m_Title);
            names.Add(m_Feature);
            header.Add(names);

            header.Add(IconButton(glyphs.previous, "Previous stand (Left arrow)", () => m_Director.Previous()));
            m_Count = new Label();
            m_Count.AddToClassList("sg-count");
            header.Add(m_Count);
            header.Add(IconButton(glyphs.next, "Next stand (Right arrow)", () => m_Director.Next()));
            m_Column.Add(header);

            // === The button that opens the stand list ===
            var list = new Button(TogglePopup);
            list.AddToClassList("sg-list-button");
            list.tooltip = "All stands";
            list.Add(Glyph(glyphs.list));
            m_ListLabel = new Label();
            m_ListLabel.AddToClassList("sg-list-label");
            list.Add(m_ListLabel);
            var caret = new VisualElement { pickingMode = PickingMode.Ignore };
            caret.AddToClassList("sg-caret");
            caret.generateVisualContent += DrawCaret;
            list.Add(caret);
            m_Column.Add(list);

            // === Description ===
            m_Description = new Label();
            m_Description.AddToClassList("sg-description");
            m_Column.Add(m_Description);

            // === Optimization note, rendered distinctly and only when the stand has one ===
            m_OptimizationRow = Row("sg-optimization");
            m_OptimizationRow.Add(Glyph(glyphs.optimization));
            m_Optimization = new Label();
            m_Optimization.AddToClassList("sg-optimization-text");
            m_OptimizationRow.Add(m_Optimization);
            m_Column.Add(m_OptimizationRow);

            m_Column.Add(Section("Parameters"));
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("sg-params");
            m_Params = scroll.contentContainer;
            m_Column.Add(scroll);

            m_Column.Add(Section("Actions"));
            var actions = Row("sg-actions");

            // Compare is a *hold* button: releasing it is what puts the feature back. Timing the press
            // in the director instead would restore the feature after a fixed time even while the
            // button is still down.
            m_Compare = ActionButton(glyphs.compare, "Compare", "Hold to see the stand without the feature (C)", null);
            // Registered in the trickle-down phase, so these run before the button's own pointer
            // handling at the target. The button has no click action; Compare works only through
            // these callbacks.
            m_Compare.RegisterCallback<PointerDownEvent>(_ => m_Director.HoldCompare(true), TrickleDown.TrickleDown);
            m_Compare.RegisterCallback<PointerUpEvent>(_ => m_Director.HoldCompare(false), TrickleDown.TrickleDown);
            // Leaving the button also releases Compare, so dragging off it while held does not
            // leave the feature off.
            m_Compare.RegisterCallback<PointerLeaveEvent>(_ => m_Director.HoldCompare(false), TrickleDown.NoTrickleDown);
            actions.Add(m_Compare);

            actions.Add(ActionButton(glyphs.reset, "Reset", "Put every value back (R)", () => m_Director.ResetStand()));
            m_Demo = ActionButton(glyphs.demo, "Demo", "Let the stand move its parameters by itself (Space)", () => m_Director.ToggleDemo());
            actions.Add(m_Demo);
            m_Gizmo = ActionButton(glyphs.gizmo, "Gizmo", "Show the frame and what the stand explains (G)", () => m_Director.ToggleGizmos());
            actions.Add(m_Gizmo);
            actions.Add(ActionButton(glyphs.copy, "Copy", "Copy the settings as text: object, component, field, value", () => m_Director.CopySettings()));
            m_Column.Add(actions);

            m_CompareHint = new Label();
            m_CompareHint.AddToClassList("sg-hint");
            m_Column.Add(m_CompareHint);

            // === Frame-time readout and the optional graph, at the bottom ===
            var footer = new VisualElement();
            footer.AddToClassList("sg-footer");
            m_Graph = new VisualElement();
            m_Graph.AddToClassList("sg-graph");
            m_Graph.generateVisualContent += DrawGraph;
            footer.Add(m_Graph);

            var frameRow = Row("sg-frame-row");
            frameRow.Add(Glyph(glyphs.graph));
            m_Frame = new Label();
            m_Frame.AddToClassList("sg-frame");
            frameRow.Add(m_Frame);
            footer.Add(frameRow);
            m_Column.Add(footer);

            // === The stand list, opened by the list button ===
            m_Popup = new VisualElement();
            m_Popup.AddToClassList("sg-popup");
            m_Popup.style.display = DisplayStyle.None;
            m_Column.Add(m_Popup);
        }

        /// <summary>
        /// Points the HUD at a stand. The controls are built here, once per stand, and read back on
        /// every frame rather than rebuilt.
        /// </summary>
        public void Bind(ShowroomDirector director, StandRoot stand)
        {
            m_Director = director;
            m_Stand = stand;
            // Bind can arrive before OnEnable has built the tree.
            if (m_Root == null) Build();

            m_Icon.image = stand.icon;
            m_Title.text = stand.title;
            m_Feature.text = stand.feature;
            // Current is zero-based; the third of eight stands reads "3 / 8".
            m_Count.text = string.Format("{0} / {1}", director.Current + 1, director.stands.Length);
            m_ListLabel.text = stand.feature + " — " + stand.title;
            m_Description.text = stand.description;
            m_Optimization.text = stand.optimization;
            // An empty or null note hides the whole row, glyph included.
            m_OptimizationRow.style.display = string.IsNullOrEmpty(stand.optimization) ? DisplayStyle.None : DisplayStyle.Flex;

            m_CompareHint.text = stand.compare.Length == 0 ? stand.compareLabel : "Hold Compare: " + stand.compareLabel;
            // With no compare entries the button is disabled and the hint shows the label without
            // the hold prompt.
            m_Compare.SetEnabled(stand.compare.Length != 0);
            m_Demo.SetEnabled(stand.demo.Length != 0);

            // The graph shows only on stands that ask for it.
            m_Graph.style.display = stand.frameGraph ? DisplayStyle.Flex : DisplayStyle.None;

            BuildPopup();
            BuildParams();
            // The list closes on every stand change, including one chosen from the list itself.
            m_Popup.style.display = DisplayStyle.None;
        }

        void BuildPopup()
        {
            m_Popup.Clear();
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("sg-popup-scroll");
            for (int i = 0; i < m_Director.stands.Length; i++)
            {
                var stand = m_Director.stands[i];
                // Copied per iteration so each row's callback keeps its own index; capturing i
                // would leave every row with the loop's final value, the stand count.
                int index = i;
                var row = new Button(() =>
                {
                    m_Popup.style.display = DisplayStyle.None;
                    m_Director.Show(index, false);
                });
                row.AddToClassList("sg-popup-row");
                // The list is rebuilt on every Bind, so this highlight follows the current stand.
                if (i == m_Director.Current) row.AddToClassList("sg-popup-row--current");
                row.Add(Glyph(stand.icon));
                var text = new Label(stand.feature + " — " + stand.title);
                text.AddToClassList("sg-popup-text");
                row.Add(text);
                scroll.Add(row);
            }
            m_Popup.Add(scroll);
        }

        void TogglePopup()
        {
            m_Popup.style.display = m_Popup.style.display == DisplayStyle.None ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void BuildParams()
        {
            m_Params.Clear();
            // Cleared together with the controls; otherwise the previous stand's refreshes would
            // keep reading its parameters into detached controls.
            m_Refresh.Clear();

            // The selected object first: the rows below follow the selection.
            if (m_Stand.selectable.Length > 0)
            {
                var names = new List<string>();
                foreach (var go in m_Stand.selectable) names.Add(go.name);
                // A negative Selected opens the dropdown on the first name.
                var pick = new DropdownField("Selected", names, Mathf.Max(0, m_Stand.Selected));
                pick.tooltip = "Click an object in the stand, or pick it here; the rows below follow it.";
                pick.AddToClassList("sg-field");
                pick.RegisterValueChangedCallback(e =>
                {
                    m_Director.StopDemo();
                    // With duplicate object names IndexOf returns the first match, so the later
                    // objects of that name are not reached from here.
                    m_Stand.Select(names.IndexOf(e.newValue));
                });
                m_Refresh.Add(() =>
                {
                    // A negative Selected leaves the dropdown on whatever it last showed. This
                    // refresh is not held back after an edit.
                    if (m_Stand.Selected >= 0 && pick.index != m_Stand.Selected)
                        pick.SetValueWithoutNotify(names[m_Stand.Selected]);
                });
                m_Params.Add(pick);
            }

            Foldout folder = null;
            string open = null;
            foreach (var p in m_Stand.parameters)
            {
                var parent = m_Params;
                if (!string.IsNullOrEmpty(p.group))
                {
                    // A new foldout opens only when the group differs from the last grouped
                    // parameter. Ungrouped rows in between do not reset it: groups A, none, A put
                    // both A rows in the first foldout, above the ungrouped row. A group that
                    // returns after a different group gets a second foldout.
                    if (p.group != open)
                    {
                        folder = new Foldout { text = p.group, value = true };
                        folder.AddToClassList("sg-group");
                        m_Params.Add(folder);
                        open = p.group;
                    }
                    parent = folder;
                }
                var field = Field(p);
                if (field != null)
                {
                    field.tooltip = p.tooltip;
                    parent.Add(field);
                }
            }
        }

        /// <summary>
        /// One row for one parameter. Every edit does three things: stops the demo (a number the
        /// demo would immediately rewrite is not editable), writes through <see cref="StandParam.Set"/>,
        /// and is echoed back by <see cref="Update"/> so a value changed elsewhere — the demo, code,
        /// Reset — shows here.
        /// </summary>
        VisualElement Field(StandParam p)
        {
            // Time of this row's last edit, shared by the row's callbacks and its refresh through
            // the closure. There is one per row, so editing one row never holds back another.
            float edited = -1;
            // True once more than 0.4 s have passed since this row's last edit; every refresh that
            // checks it returns early while it is false. Because edited starts at -1 it is true
            // from the first frame, since unscaledTime is never negative.
            bool Settled()
            {
                // Under half a second: long enough to outlast a drag's refreshes, short enough that a
                // demo or code change is not blocked for noticeable time.
                return Time.unscaledTime - edited > 0.4f;
            }
            void Edit()
            {
                edited = Time.unscaledTime;
                m_Director.StopDemo();
            }

            switch (p.kind)
            {
                case StandParamKind.Float:
                {
                    var slider = new Slider(p.label, p.min, p.max) { showInputField = true };
                    slider.AddToClassList("sg-field");
                    slider.RegisterValueChangedCallback(e => { Edit(); p.Set(e.newValue); });
                    m_Refresh.Add(() =>
                    {
                        if (!Settled()) return;
                        // Approximately ignores tiny float differences, so a value that reads back
                        // with rounding noise does not move the slider.
                        if (p.Get() is float value && !Mathf.Approximately(value, slider.value)) slider.SetValueWithoutNotify(value);
                    });
                    return slider;
                }
                case StandParamKind.Int:
                {
                    // The casts truncate toward zero: min 0.5 and max 9.9 give a range of 0 to 9.
                    var slider = new SliderInt(p.label, (int)p.min, (int)p.max) { showInputField = true };
                    slider.AddToClassList("sg-field");
                    slider.RegisterValueChangedCallback(e => { Edit(); p.Set(e.newValue); });
                    m_Refresh.Add(() =>
                    {
                        if (!Settled()) return;
                        if (p.Get() is int value && value != slider.value) slider.SetValueWithoutNotify(value);
                    });
                    return slider;
                }
                case StandParamKind.Bool:
                {
                    var toggle = new Toggle(p.label);
                    toggle.AddToClassList("sg-field");
                    toggle.RegisterValueChangedCallback(e => { Edit(); p.Set(e.newValue); });
                    m_Refresh.Add(() =>
                    {
                        if (!Settled()) return;
                        if (p.Get() is bool value && value != toggle.value) toggle.SetValueWithoutNotify(value);
                    });
                    return toggle;
                }
                case StandParamKind.Enum:
                {
                    var choices = new List<string>(p.options);
                    if (choices.Count == 0 && p.EnumType != null)
                        foreach (var name in System.Enum.GetNames(p.EnumType)) choices.Add(Nice(name));

                    var dropdown = new DropdownField(p.label, choices, 0);
                    dropdown.AddToClassList("sg-field");
                    dropdown.RegisterValueChangedCallback(e =>
                    {
                        Edit();
                        // Choices are shown spaced; the value is written back without the spaces.
                        p.Set(e.newValue.Replace(" ", ""));
                    });
                    m_Refresh.Add(() =>
                    {
                        var current = p.Get();
                        var value = current != null ? Nice(current.ToString()) : null;
                        // A null value, or one not among the choices, leaves the dropdown as it
                        // is.
                        if (Settled() && value != null && value != dropdown.value && choices.Contains(value))
                            dropdown.SetValueWithoutNotify(value);
                    });
                    return dropdown;
                }
                case StandParamKind.Color:
                {
                    var row = Row("sg-field");
                    row.AddToClassList("unity-base-field");
                    var label = new Label(p.label);
                    label.AddToClassList("unity-base-field__label");
                    row.Add(label);
                    var swatches = Row("sg-swatches");
                    var buttons = new List<(Button button, Color color)>();
                    foreach (var html in p.colors)
                    {
                        // Strings that do not parse are dropped, so there can be fewer swatches
                        // than entries in colors.
                        if (!ColorUtility.TryParseHtmlString(html, out var color)) continue;
                        var swatch = new Button(() => { Edit(); p.Set(color); });
                        swatch.AddToClassList("sg-swatch");
                        swatch.style.backgroundColor = color;
                        buttons.Add((swatch, color));
                        swatches.Add(swatch);
                    }
                    row.Add(swatches);
                    m_Refresh.Add(() =>
                    {
                        // Swatch highlights are not held back after a click. A value that is not a
                        // Color is treated as clear, which lights any swatch within tolerance of
                        // black.
                        var value = p.Get() is Color c ? c : Color.clear;
                        foreach (var (button, color) in buttons)
                            button.EnableInClassList("sg-swatch--on", Close(value, color));
                    });
                    return row;
                }
                case StandParamKind.Button:
                {
                    // No refresh entry: a button has no value to read back.
                    var button = new Button(() => { Edit(); p.Invoke(); });
                    button.text = p.label;
                    button.AddToClassList("sg-param-button");
                    return button;
                }
                default:
                {
                    // Read-only readout: a float at two decimals, anything else as its own text.
                    var row = Row("sg-field");
                    row.AddToClassList("unity-base-field");
                    var label = new Label(p.label);
                    label.AddToClassList("unity-base-field__label");
                    var value = new Label();
                    value.AddToClassList("sg-readout");
                    row.Add(label);
                    row.Add(value);
                    m_Refresh.Add(() =>
                    {
                        var v = p.Get();
                        // Runs every frame without the edit hold, since nothing here can be
                        // edited. A null value shows as a dash.
                        value.text = v is float f ? f.ToString("0.00", Invariant) : (v?.ToString() ?? "—");
                    });
                    return row;
                }
            }
        }

        /// <summary>
        /// The arrow on the list button, drawn as a filled triangle at the element's own size.
        /// </summary>
        static void DrawCaret(MeshGenerationContext context)
        {
            var rect = context.visualElement.contentRect;
            var arrow = context.painter2D;
            arrow.fillColor = new Color(0.77f, 0.77f, 0.77f);
            arrow.BeginPath();
            // A triangle 8 units wide and 5 tall, pointing down, centred on the content rect.
            arrow.MoveTo(new Vector2(rect.center.x - 4, rect.center.y - 2));
            arrow.LineTo(new Vector2(rect.center.x + 4, rect.center.y - 2));
            arrow.LineTo(new Vector2(rect.center.x, rect.center.y + 3));
            arrow.ClosePath();
            arrow.Fill();
        }

        /// <summary>
        /// Whether a swatch is the value the component holds, within a small tolerance on the RGB
        /// channels; alpha is not compared.
        /// </summary>
        static bool Close(Color a, Color b)
        {
            // Sum of the three channel differences: (1, 0, 0) against (0.99, 0.01, 0) gives 0.02
            // and matches; one channel off by 0.03 alone does not.
            return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.03f;
        }

        /// <summary>
        /// The display form of an identifier, as <see cref="StandParam.Nice"/> gives it.
        /// </summary>
        static string Nice(string name) => StandParam.Nice(name);

        /// <summary>
        /// The per-frame work: fade, reading the bindings back into the controls, the button states,
        /// the frame time and the graph.
        /// </summary>
        void Update()
        {
            // Nothing updates until Bind has set both.
            if (m_Director == null || m_Stand == null) return;

            // The column width, converted into the document's UI units, using the root's layout
            // height rather than the screen's.
            float height = m_Root.layout.height > 0 ? m_Root.layout.height : 1080;
            // Example: HudPixels 360, root height 1080 and Screen.height 1440 give 360 × 1080 /
            // 1440 = 270 units. Max(1, …) keeps a zero screen height from dividing by zero.
            float width = m_Director.HudPixels * height / Mathf.Max(1, Screen.height);
            m_Column.style.width = width;
            // The veil stays as wide as the column; the Director's Fade drives its opacity.
            m_Fade.style.right = width;
            // Opacity is the inverse of Fade: Fade 1 leaves the veil invisible, Fade 0 leaves it
            // fully opaque.
            m_Fade.style.opacity = 1 - m_Director.Fade;

            foreach (var refresh in m_Refresh) refresh();
            m_Demo.EnableInClassList("sg-on", m_Director.DemoOn);
            m_Gizmo.EnableInClassList("sg-on", m_Director.GizmosOn);
            m_Compare.EnableInClassList("sg-on", m_Director.CompareOn);

            // Samples are recorded on every stand, even while the graph is hidden, so a stand that
            // shows the graph opens with frames recorded on earlier stands.
            m_History[m_HistoryAt] = m_Director.StudioMs;
            // After this step m_HistoryAt points at the oldest sample, which is where DrawGraph
            // starts reading. With 120 slots the graph covers the last 120 frames.
            m_HistoryAt = (m_HistoryAt + 1) % m_History.Length;
            // The Lights Studio's own cost first, when there is one to show; otherwise only the
            // frame time.
            m_Frame.text = m_Director.StudioMs > 0.001f
                ? string.Format(Invariant, "2D Lights Studio {0:0.00} ms   ·   Frame {1:0.0} ms", m_Director.StudioMs, m_Director.FrameMs)
                : string.Format(Invariant, "Frame {0:0.0} ms", m_Director.FrameMs);

            // Repaint is requested only on stands that show the graph.
            if (m_Stand.frameGraph) m_Graph.MarkDirtyRepaint();
        }

        /// <summary>
        /// The sample history as a line from the left edge to the right, over gridlines one unit
        /// apart up its height.
        /// </summary>
        void DrawGraph(MeshGenerationContext context)
        {
            var rect = m_Graph.contentRect;
            // Below 2 units in either direction, including before the first layout, nothing is
            // drawn.
            if (rect.width < 2 || rect.height < 2) return;

            // Range the plot off this run's own ceiling so it always fills its height.
            float ceiling = 4;
            // Example: a 10 ms peak gives a ceiling of 12, gridlines at 1 to 11 and the peak at
            // five sixths of the height. Peaks below about 3.33 ms leave the ceiling at 4.
            foreach (var sample in m_History) ceiling = Mathf.Max(ceiling, sample * 1.2f);

            var painter = context.painter2D;
            painter.lineWidth = 1;
            painter.strokeColor = new Color(1, 1, 1, 0.12f);
            for (int line = 1; line < ceiling; line++)
            {
                float y = rect.height - (line / ceiling) * rect.height;
                painter.BeginPath();
                painter.MoveTo(new Vector2(0, y));
                painter.LineTo(new Vector2(rect.width, y));
                painter.Stroke();
            }

            painter.strokeColor = new Color(0.3f, 0.6f, 1);
            painter.lineWidth = 1.5f;
            painter.BeginPath();
            for (int i = 0; i < m_History.Length; i++)
            {
                // Oldest sample at the left edge, newest at the right, one vertex per sample.
                float sample = m_History[(m_HistoryAt + i) % m_History.Length];
                // Dividing by 119 puts the first sample at x = 0 and the last at x = rect.width. A
                // zero sample lies on the bottom edge.
                var point = new Vector2(i * rect.width / (m_History.Length - 1), rect.height - (sample / ceiling) * rect.height);
                if (i == 0) painter.MoveTo(point);
                else painter.LineTo(point);
            }
            painter.Stroke();
        }

        // === Small builders ==============================================

        static VisualElement Row(string cls)
        {
            var row = new VisualElement();
            row.AddToClassList("sg-row");
            row.AddToClassList(cls);
            return row;
        }

        static Label Section(string text)
        {
            var label = new Label(text);
            label.AddToClassList("sg-section");
            return label;
        }

        static Image Glyph(Texture2D texture)
        {
            var image = new Image { image = texture, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            image.AddToClassList("sg-glyph");
            return image;
        }

        static Button IconButton(Texture2D glyph, string tooltip, System.Action click)
        {
            var button = new Button(click) { tooltip = tooltip };
            button.AddToClassList("sg-icon-button");
            button.Add(Glyph(glyph));
            return button;
        }

        static Button ActionButton(Texture2D glyph, string text, string tooltip, System.Action click)
        {
            var button = click != null ? new Button(click) : new Button();
            button.tooltip = tooltip;
            button.AddToClassList("sg-action");
            button.Add(Glyph(glyph));
            var label = new Label(text);
            label.AddToClassList("sg-action-label");
            button.Add(label);
            return button;
        }
    }
}
