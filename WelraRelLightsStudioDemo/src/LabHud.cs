/*
 * Builds and runs the lab's whole UI Toolkit overlay on one UIDocument: a top bar of shortcut
 * buttons, a start card, a toast stack, one shared panel that shows the map, the settings or the
 * help, and an Inspector column that uses reflection on 2D Lights Studio components and on the
 * room's Studio Look to build live controls. Build runs on every enable and starts from an empty
 * root, and Start subscribes to the game's RoomChanged event. Update polls LabInput, applies the
 * on/off wish to the renderer feature, places the E hint and the world tags, and on every 15th
 * frame refreshes the frame readout and each registered row refresher. Every edit calls
 * StudioFeature.MarkChanged. The feature's first seen state is restored in OnDisable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The whole of the lab's screen, built in UI Toolkit: the bar at the top,
    /// the start card, the map, settings and help panels, and the Inspector,
    /// which is our own and shows the settings of 2D Lights Studio itself.
    ///
    /// The lever switches the whole renderer feature, not one component, and
    /// the renderer is put back the way it was found when the HUD goes away.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    [AddComponentMenu("2D Lights Studio/Demo/Lab HUD")]
    public sealed class LabHud : MonoBehaviour
    {
        /// <summary>
        /// Header looks up these textures by name, as "Icon" plus the component's type name. A null
        /// entry or a missing name leaves that header without a glyph.
        /// </summary>
        [Tooltip("Component icons, by component name (StudioLight, StudioOccluder, ...).")]
        public Texture2D[] icons = new Texture2D[0];

        public VolumeProfile[] looks = new VolumeProfile[0];

        public string[] lookNames = new string[0];

        /// <summary>
        /// Slider ceilings for StudioLook fields that declare only a lower bound, keyed by field
        /// name. AddLookFields still raises a ceiling to the current value when the value is above
        /// it, so an exposure of 6 gets a slider up to 6 rather than 4.
        /// </summary>
        static readonly Dictionary<string, float> LookMost = new Dictionary<string, float>
        {
            ["pixelsPerUnit"] = 64f, ["lightMapDensity"] = 64f, ["exposure"] = 4f,
            ["skyHeight"] = 4f, ["penetration"] = 1f, ["contactReach"] = 2f,
        };

        /// <summary>
        /// Both sheets are added to the root in Build only when they are set, in this order, so
        /// rules in labStyle come after those in style.
        /// </summary>
        public StyleSheet style;
        public StyleSheet labStyle;

        /// <summary>
        /// The Studio toolbar button. Its sg-on class tracks m_LightsStudioWanted through
        /// SetStudio.
        /// </summary>
        Button m_LightsStudioButton;
        Label m_LightsStudioOff;
        /// <summary>
        /// What the visitor asked for with Q, the button or the settings toggle. Update combines it
        /// with the compare hold before it reaches the renderer feature, so holding C never changes
        /// this value.
        /// </summary>
        bool m_LightsStudioWanted = true;
        /// <summary>
        /// The renderer feature's isActive from before this HUD first changed it. It is recorded
        /// once, guarded by m_FeatureTouched, and written back in OnDisable.
        /// </summary>
        bool m_FeatureWasActive = true;
        bool m_FeatureTouched;

        VisualElement m_Root;
        VisualElement m_Fade;
        VisualElement m_Card;
        VisualElement m_Toolbar;
        VisualElement m_Panel;
        VisualElement m_PanelBody;
        VisualElement m_Inspector;
        VisualElement m_InspectorBody;
        VisualElement m_Toasts;
        VisualElement m_Top;
        Label m_RoomTitle;
        Label m_RoomCount;
        Label m_Story;
        Label m_Objective;
        Label m_Hint;
        Label m_Frame;
        Label m_PanelTitle;
        Label m_InspectorTitle;
        Label m_InspectorHint;
        /// <summary>
        /// Holds "map", "settings" or "help", or null while the panel is closed. TogglePanel
        /// compares against it so that a second press of the same key closes the panel.
        /// </summary>
        string m_PanelKind;
        /// <summary>
        /// Exponentially smoothed frame time in milliseconds, shown in the bar.
        /// </summary>
        float m_FrameMs;

        /// <summary>
        /// Null while no LabGame instance exists. Start, Update and most of the room code check
        /// this before use.
        /// </summary>
        LabGame Game => LabGame.Instance;

        /// <summary>
        /// Each enable rebuilds the overlay from nothing. Elements, blocking entries and refreshers
        /// from an earlier enable are dropped in Build.
        /// </summary>
        void OnEnable() { Build(); }

        void Start()
        {
            // Subscribes once and then calls the handler straight away, so the bar shows the room
            // that is already open instead of waiting for the next change.
            if (Game != null)
            {
                Game.RoomChanged += RoomChanged;
                RoomChanged();
            }
        }

        void Build()
        {
            // The root is cleared and the blocking and refresh lists are emptied together, so
            // neither list keeps elements or closures from the tree that was just removed.
            m_Root = GetComponent<UIDocument>().rootVisualElement;
            m_Root.Clear();
            m_Blocking.Clear();
            m_Refresh.Clear();
            if (style != null) m_Root.styleSheets.Add(style);
            if (labStyle != null) m_Root.styleSheets.Add(labStyle);
            m_Root.AddToClassList("sg-root");
            // The root itself ignores the pointer, so clicks on empty screen reach the game. Only
            // children that keep the default picking mode take the pointer.
            m_Root.pickingMode = PickingMode.Ignore;
            // The buttons are keyboard and gamepad shortcuts; UI Toolkit
            // navigates with the same keys and would use them as well. The room
            // answers to what the player did, never to a focused button.
            m_Root.RegisterCallback<NavigationMoveEvent>(StopNavigation, TrickleDown.TrickleDown);
            m_Root.RegisterCallback<NavigationSubmitEvent>(StopNavigation, TrickleDown.TrickleDown);

            // A full-screen sheet whose opacity FadeTo animates. Because it ignores picking, it
            // never swallows clicks, even when fully opaque.
            m_Fade = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Fade.AddToClassList("lab-fade");
            m_Root.Add(m_Fade);

            m_Top = new VisualElement();
            m_Top.AddToClassList("lab-bar");
            m_RoomTitle = new Label();
            m_RoomTitle.AddToClassList("lab-bar-title");
            m_RoomCount = new Label();
            m_RoomCount.AddToClassList("lab-room-count");
            m_Objective = new Label();
            m_Objective.AddToClassList("lab-objective");
            m_Frame = new Label { pickingMode = PickingMode.Ignore };
            m_Frame.AddToClassList("lab-frame");

            m_Toolbar = new VisualElement();
            m_Toolbar.AddToClassList("lab-toolbar");
            // Toggles the wish rather than the feature. The button starts with sg-on because the
            // wish starts true.
            m_LightsStudioButton = Action("Studio", "Q", () => SetStudio(!m_LightsStudioWanted));
            m_LightsStudioButton.AddToClassList("sg-on");
            m_LightsStudioButton.tooltip = "2D Lights Studio on and off (Q); hold C to compare";
            m_Toolbar.Add(m_LightsStudioButton);
            // Lighting is the Inspector's other page: the room's sun and every
            // setting of its Look.
            m_Toolbar.Add(Action("Lighting", "L", ShowLighting));
            // Whether this opens or closes depends on the Inspector's inline display style, the
            // same test Update uses for the Tab key.
            m_Toolbar.Add(Action("Inspector", "Tab", () => ShowInspector(m_Inspector.style.display == DisplayStyle.None)));
            m_Toolbar.Add(Action("Map", "M", () => TogglePanel("map")));
            m_Toolbar.Add(Action("Settings", "Esc", () => TogglePanel("settings")));
            m_Toolbar.Add(Action("Help", "H", () => TogglePanel("help")));

            m_Top.Add(m_RoomTitle);
            m_Top.Add(m_RoomCount);
            m_Top.Add(m_Objective);
            m_Top.Add(m_Frame);
            m_Top.Add(m_Toolbar);
            m_Root.Add(m_Top);
            // Covers tests only the elements in m_Blocking: the bar, the Inspector, the panel and
            // the card. The pointer over a toast, a tag or the hint still counts as over the game.
            m_Blocking.Add(m_Top);

            m_Story = new Label();

            m_Hint = new Label { pickingMode = PickingMode.Ignore };
            m_Hint.AddToClassList("lab-hint");
            m_Root.Add(m_Hint);

            // The old tag labels lived under the cleared root, so the dictionary is emptied as
            // well, and Tag creates fresh labels on demand.
            m_Tags.Clear();

            m_LightsStudioOff = new Label("2D Lights Studio off: plain sprites, no light, no shadows. Q or the Studio button turns it back on.")
            { pickingMode = PickingMode.Ignore };
            m_LightsStudioOff.AddToClassList("lab-studio-off");
            // Hidden until ApplyStudio finds the feature off.
            m_LightsStudioOff.style.display = DisplayStyle.None;
            m_Root.Add(m_LightsStudioOff);

            m_Toasts = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Toasts.AddToClassList("lab-toasts");
            m_Root.Add(m_Toasts);

            m_Inspector = new VisualElement();
            m_Inspector.AddToClassList("sg-column");
            m_Inspector.AddToClassList("lab-inspector");
            var header = new VisualElement();
            header.AddToClassList("sg-row");
            header.AddToClassList("sg-header");
            m_InspectorTitle = new Label("Inspector");
            m_InspectorTitle.AddToClassList("sg-title");
            m_InspectorTitle.style.flexGrow = 1f;
            header.Add(m_InspectorTitle);
            header.Add(SmallButton("×", () => ShowInspector(false)));
            m_Inspector.Add(header);
            // The Inspector body is the scroll view's content container, so everything
            // FillInspector adds scrolls inside the column.
            var body = new ScrollView(ScrollViewMode.Vertical);
            body.AddToClassList("sg-params");
            m_InspectorBody = body.contentContainer;
            m_Inspector.Add(body);
            // A shared hint line below the body. The pointer callbacks set up in Describe rewrite
            // it, and it falls back to HintIdle.
            m_InspectorHint = new Label(HintIdle) { pickingMode = PickingMode.Ignore };
            m_InspectorHint.AddToClassList("lab-field-hint");
            m_Inspector.Add(m_InspectorHint);
            // Starts hidden. Tab, L, the toolbar, or Select on an object with a Studio component
            // opens it.
            m_Inspector.style.display = DisplayStyle.None;
            m_Root.Add(m_Inspector);
            m_Blocking.Add(m_Inspector);

            m_Panel = new VisualElement();
            m_Panel.AddToClassList("lab-panel");
            var panelHeader = new VisualElement();
            panelHeader.AddToClassList("sg-row");
            panelHeader.AddToClassList("sg-header");
            m_PanelTitle = new Label();
            m_PanelTitle.AddToClassList("sg-title");
            m_PanelTitle.style.flexGrow = 1f;
            panelHeader.Add(m_PanelTitle);
            panelHeader.Add(SmallButton("×", () => TogglePanel(null)));
            m_Panel.Add(panelHeader);
            var panelBody = new ScrollView(ScrollViewMode.Vertical);
            panelBody.AddToClassList("lab-panel-scroll");
            m_PanelBody = panelBody.contentContainer;
            m_Panel.Add(panelBody);
            m_Panel.style.display = DisplayStyle.None;
            m_Root.Add(m_Panel);
            m_Blocking.Add(m_Panel);

            // The card is built last, so it is the root's last child and UI Toolkit draws it above
            // everything built before it.
            BuildCard();
        }

        /// <summary>
        /// The Inspector hint shown while the pointer is over no row, and over a row that has no
        /// tooltip.
        /// </summary>
        const string HintIdle = "Point at a field to read what it does. A greyed field changes nothing as things stand: point at it to read why.";

        void BuildCard()
        {
            m_Card = new VisualElement();
            m_Card.AddToClassList("lab-card");
            var box = new VisualElement();
            box.AddToClassList("lab-card-box");
            var title = new Label("2D Lights Studio · The Light Lab");
            title.AddToClassList("lab-card-title");
            box.Add(title);
            var story = new Label("A small lab seen from above. Every light, shadow, glass colour and glow you see is 2D Lights Studio's 2D global illumination. Bring the three light cores to the reactor, or just play.");
            story.AddToClassList("lab-card-text");
            box.Add(story);
            box.Add(Controls());
            // Only browser builds show the note about WebGL speed and first-use shader pauses.
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                var note = new Label("You are playing in a browser. WebGL runs this light several times slower than a build for Windows or Android, and compiles each shader the first time it is needed: the lab starts at Low quality here and may pause when a room first opens. The Windows build on this page runs the same lab at full quality.");
                note.AddToClassList("lab-card-note");
                box.Add(note);
            }
            var buttons = new VisualElement();
            buttons.AddToClassList("sg-row");
            buttons.AddToClassList("lab-card-buttons");
            // Play and Free mode differ only in the flag passed through StartGame to Game.Begin.
            var play = new Button(() => StartGame(false)) { text = "Play" };
            play.AddToClassList("sg-action");
            play.AddToClassList("sg-on");
            play.AddToClassList("lab-big");
            var free = new Button(() => StartGame(true)) { text = "Free mode" };
            free.AddToClassList("sg-action");
            free.AddToClassList("lab-big");
            buttons.Add(play);
            buttons.Add(free);
            box.Add(buttons);
            m_Card.Add(box);
            m_Root.Add(m_Card);
            m_Blocking.Add(m_Card);
        }

        /// <summary>
        /// Returns a new column on each call. The start card and the help panel each get their own
        /// copy of the same key list.
        /// </summary>
        VisualElement Controls()
        {
            var column = new VisualElement();
            column.AddToClassList("lab-controls");
            // A local helper that appends a key/description row to the column captured from the
            // enclosing method.
            void Key(string key, string text)
            {
                var row = new VisualElement();
                row.AddToClassList("sg-row");
                var k = new Label(key);
                k.AddToClassList("lab-key");
                var t = new Label(text);
                t.AddToClassList("lab-key-text");
                row.Add(k);
                row.Add(t);
                column.Add(row);
            }
            Key("WASD / arrows", "roll the probe");
            Key("F", "the probe's own light");
            Key("E", "use, pick up, put down");
            Key("Mouse", "drag loose things; click to inspect");
            Key("Tab", "Inspector: the 2D Lights Studio settings of what you clicked");
            Key("Q", "2D Lights Studio on and off; hold C to compare");
            Key("L", "the room's lighting: the sun and every Look setting");
            Key("M", "map of the rooms, and the Codex");
            Key("Esc", "settings: look, quality, the room's mood");
            return column;
        }

        /// <summary>
        /// Hides the card and starts the game. Update only calls this while the card is still
        /// shown, so a second Start press does nothing.
        /// </summary>
        internal void StartGame(bool free)
        {
            m_Card.style.display = DisplayStyle.None;
            Game.Begin(free);
        }

        /// <summary>
        /// Every toolbar button plays a tick before running its action. The tooltip joins the label
        /// and the key, for example "Map (M)".
        /// </summary>
        Button Action(string label, string key, Action click)
        {
            var b = new Button(() => { LabFeedback.Play(LabFeedback.Sound.Tick, 1f); click(); })
            { tooltip = label + " (" + key + ")" };
            b.AddToClassList("sg-action");
            var l = new Label(label);
            l.AddToClassList("sg-action-label");
            b.Add(l);
            var k = new Label(key);
            k.AddToClassList("lab-key-small");
            b.Add(k);
            return b;
        }

        /// <summary>
        /// Used for the close buttons in the Inspector and panel headers, with a slightly lower
        /// tick volume than the toolbar buttons.
        /// </summary>
        static Button SmallButton(string text, Action click)
        {
            var b = new Button(() => { LabFeedback.Play(LabFeedback.Sound.Tick, 0.8f); click(); }) { text = text };
            b.AddToClassList("sg-icon-button");
            return b;
        }

        /// <summary>
        /// The part of the window the game world is drawn into, normalised to
        /// the whole window: the bar and the Inspector, when it is shown,
        /// cover the rest.
        /// </summary>
        public Rect GameArea
        {
            get
            {
                // Before Build, or before the first layout when the root height is still 0, the
                // whole window is returned.
                if (m_Root == null || m_Root.layout.height <= 0f) return new Rect(0, 0, 1, 1);
                // Worked example: a 1080-pixel root with a 54-pixel bar gives top = 0.05. A
                // 352-pixel Inspector in a 1920-pixel root gives right = (352 + 8) / 1920 =
                // 0.1875. The result is Rect(0, 0, 0.8125, 0.95).
                var top = m_Top.layout.height / m_Root.layout.height;
                var right = m_Inspector.resolvedStyle.display == DisplayStyle.None
                    ? 0f : (m_Inspector.layout.width + 8f) / m_Root.layout.width;
                return new Rect(0, 0, 1f - right, 1f - top);
            }
        }

        /// <summary>True while a screen position (in pixels, Unity's screen coordinates) is over a panel.</summary>
        public bool Covers(Vector2 screen)
        {
            // A root that is not yet attached to a panel covers nothing.
            if (m_Root?.panel == null) return false;
            // Unity's screen y grows upward while panel y grows downward, so y is flipped before
            // the point is converted into panel space.
            var point = RuntimePanelUtils.ScreenToPanel(m_Root.panel, new Vector2(screen.x, Screen.height - screen.y));
            // Only blocking elements that are displayed count. worldBound is in panel space, the
            // same space as the converted point.
            foreach (var element in m_Blocking)
                if (element.resolvedStyle.display != DisplayStyle.None && element.worldBound.Contains(point))
                    return true;
            return false;
        }

        void Update()
        {
            var game = Game;
            if (game == null) return;

            // Start only begins the game while the card is still on screen.
            if (LabInput.Pressed(LabInput.Key.Start) && m_Card.style.display != DisplayStyle.None)
                StartGame(false);
            if (LabInput.Pressed(LabInput.Key.Inspector))
                ShowInspector(m_Inspector.style.display == DisplayStyle.None);
            if (LabInput.Pressed(LabInput.Key.Map))
                TogglePanel("map");
            // Esc closes whatever panel is open, including map or help. Only with no panel open
            // does it open settings, whereas M and H switch straight to their own page.
            if (LabInput.Pressed(LabInput.Key.Settings))
                TogglePanel(m_PanelKind != null ? null : "settings");
            if (LabInput.Pressed(LabInput.Key.Help))
                TogglePanel("help");
            if (LabInput.Pressed(LabInput.Key.Lighting))
                ShowLighting();
            if (LabInput.Pressed(LabInput.Key.Studio))
                SetStudio(!m_LightsStudioWanted);
            // Runs every frame with the wish and the compare hold combined, so holding C shows the
            // lab without the Studio and letting go restores the wish.
            ApplyStudio(m_LightsStudioWanted && !LabInput.CompareHeld);

            m_Objective.text = game.Objective;

            // What E would do now, placed above the thing it would do it to.
            var target = game.Playing ? game.player.Near : null;
            // With something carried, the hint is "insert" when facing a socket and "put down"
            // anywhere else. target is null whenever the game is not playing.
            if (game.player.Carried != null)
                m_Hint.text = target is LabSocket ? "E  insert the core" : "E  put it down";
            else
                m_Hint.text = target != null ? "E  " + target.verb.ToLowerInvariant() : "";
            // An empty hint is hidden rather than drawn as an empty box.
            m_Hint.style.display = string.IsNullOrEmpty(m_Hint.text) ? DisplayStyle.None : DisplayStyle.Flex;
            // With nothing near, the player's own sprite is the anchor.
            var anchor = target != null ? target.transform : game.player.transform;
            // The hint sits 0.25 world units above the anchor sprite's top edge. It is centred
            // horizontally and raised by its own height, both from the size resolved in the last
            // layout.
            if (m_Hint.panel != null && !string.IsNullOrEmpty(m_Hint.text))
            {
                var sr = anchor.GetComponentInChildren<SpriteRenderer>();
                var world = sr != null
                    ? new Vector3(sr.bounds.center.x, sr.bounds.max.y + 0.25f, 0f)
                    : anchor.position;
                // The world point goes through game.view to screen pixels, then through the same y
                // flip as Covers into panel space.
                var screen = game.view.WorldToScreenPoint(world);
                var at = RuntimePanelUtils.ScreenToPanel(m_Hint.panel, new Vector2(screen.x, Screen.height - screen.y));
                m_Hint.style.left = at.x - m_Hint.resolvedStyle.width / 2f;
                m_Hint.style.top = at.y - m_Hint.resolvedStyle.height;
            }

            PlaceTags(game);

            // Smoothing factor 0.05. For example, a 16.0 ms average followed by a 20 ms frame
            // becomes 16.0 + 0.05 × 4 = 16.2 ms.
            m_FrameMs = Mathf.Lerp(m_FrameMs, Time.unscaledDeltaTime * 1000f, 0.05f);
            // The text and the refreshers run only on every 15th frame. StudioLightCount searches
            // the room's hierarchy on each call, and each refresher may query the lab's rules.
            if (Time.frameCount % 15 == 0)
            {
                m_Frame.text = string.Format("{0:0.0} ms · {1} lights", m_FrameMs, StudioLightCount());
                foreach (var refresh in m_Refresh) refresh();
            }
        }

        /// <summary>
        /// A short label under a thing in the world, shown for as long as the
        /// thing is tagged again every frame.
        /// </summary>
        public void Tag(Transform over, string text, bool good = false)
        {
            // Ignored before Build has made a root, and for a null transform.
            if (m_Root == null || over == null) return;
            // One label per transform, created on first use and reused on each later call.
            if (!m_Tags.TryGetValue(over, out var tag))
            {
                tag = new WorldTag
                {
                    label = new Label { pickingMode = PickingMode.Ignore },
                };
                tag.label.AddToClassList("lab-tag");
                m_Root.Add(tag.label);
                m_Tags[over] = tag;
            }
            // The frame stamp is what keeps the tag visible. PlaceTags shows it only when it was
            // stamped this frame or the one before.
            tag.frame = Time.frameCount;
            tag.label.text = text;
            // good switches the lab-tag-good class on or off on every call, so a tag can change
            // between the two looks.
            tag.label.EnableInClassList("lab-tag-good", good);
        }

        void PlaceTags(LabGame game)
        {
            foreach (var pair in m_Tags)
            {
                var label = pair.Value.label;
                // A destroyed transform compares equal to null in Unity, so its label is hidden.
                // The one-frame allowance lets a tag set by a script that runs after this Update
                // still show on the next frame. While the start card is up, every tag is hidden.
                var shown = pair.Key != null && pair.Value.frame >= Time.frameCount - 1
                    && m_Card.style.display == DisplayStyle.None;
                label.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                if (!shown || label.panel == null) continue;
                // The tag's top edge goes 0.15 world units below the sprite's bottom, centred on
                // the sprite, using the same screen-to-panel conversion as the E hint.
                var sr = pair.Key.GetComponentInChildren<SpriteRenderer>();
                var world = sr != null
                    ? new Vector3(sr.bounds.center.x, sr.bounds.min.y - 0.15f, 0f)
                    : pair.Key.position;
                var screen = game.view.WorldToScreenPoint(world);
                var at = RuntimePanelUtils.ScreenToPanel(label.panel, new Vector2(screen.x, Screen.height - screen.y));
                label.style.left = at.x - label.resolvedStyle.width / 2f;
                label.style.top = at.y;
            }
        }

        /// <summary>
        /// Closures that Describe and Slider register, run every 15th frame. They are cleared in
        /// Build and in FillInspector, so closures for removed rows stop running.
        /// </summary>
        readonly List<Action> m_Refresh = new List<Action>();
        readonly List<VisualElement> m_Blocking = new List<VisualElement>();
        /// <summary>
        /// Keyed by the tagged transform. Entries stay in the dictionary and are only hidden when
        /// their thing stops being tagged.
        /// </summary>
        readonly Dictionary<Transform, WorldTag> m_Tags = new Dictionary<Transform, WorldTag>();
        sealed class WorldTag { public Label label; public int frame; }

        /// <summary>
        /// Turns 2D Lights Studio on or off as the visitor asked, and says so.
        /// </summary>
        public void SetStudio(bool on)
        {
            // Only the wish is changed here. The renderer feature follows on the next ApplyStudio
            // call from Update.
            m_LightsStudioWanted = on;
            LabFeedback.Play(on ? LabFeedback.Sound.Switch : LabFeedback.Sound.Low, 1f);
            if (on) m_LightsStudioButton.AddToClassList("sg-on");
            else m_LightsStudioButton.RemoveFromClassList("sg-on");
            Toast(on
                ? "2D Lights Studio on: every light, shadow, glass colour and glow is back."
                : "2D Lights Studio off: the same lab, plain sprites. Q turns it on; hold C to compare.",
                ToastKind.Info, 3f);
        }

        /// <summary>
        /// Registered on the root in the trickle-down phase, so the navigation event is stopped
        /// before any focused button sees it.
        /// </summary>
        static void StopNavigation(EventBase evt) => evt.StopImmediatePropagation();

        void ApplyStudio(bool on)
        {
            var feature = StudioFeature.Find();
            // With no feature in the project, or a feature already in the wanted state, only the
            // off notice is updated.
            if (feature == null || feature.isActive == on)
            {
                m_LightsStudioOff.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
                return;
            }
            // The state before the first change is saved only once, so toggling many times still
            // restores the original.
            if (!m_FeatureTouched)
            {
                m_FeatureTouched = true;
                m_FeatureWasActive = feature.isActive;
            }
            // MarkChanged follows every write to the feature here, as it follows every edit
            // elsewhere in this class.
            feature.SetActive(on);
            StudioFeature.MarkChanged();
            m_LightsStudioOff.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
        }

        void OnDisable()
        {
            // Put the renderer feature back the way the lab found it.
            var feature = StudioFeature.Find();
            // The feature is restored only if this HUD changed it. Clearing the flag lets a later
            // enable record the state afresh.
            if (m_FeatureTouched && feature != null)
            {
                feature.SetActive(m_FeatureWasActive);
                StudioFeature.MarkChanged();
            }
            m_FeatureTouched = false;
        }

        /// <summary>
        /// Counts StudioLight components under the current room on active objects, plus one for the
        /// probe's light when it is on.
        /// </summary>
        static int StudioLightCount()
        {
            var g = LabGame.Instance;
            if (g == null || g.Room == null) return 0;
            return g.Room.GetComponentsInChildren<StudioLight>().Length + (g.player.LightOn ? 1 : 0);
        }

        //
        // The room
        //

        void RoomChanged()
        {
            // A room change with no room leaves the bar as it was.
            var room = Game.Room;
            if (room == null) return;
            m_RoomTitle.text = room.title;
            // Shown as, for example, "3 / 8": the room's number over the number of rooms in the
            // game.
            m_RoomCount.text = string.Format("{0} / {1}", room.number, Game.rooms.Length);
            m_Story.text = room.story;
            // The room's story is toasted only once the card is gone, so it does not pile up
            // behind the start card.
            if (m_Card.style.display == DisplayStyle.None) Toast(room.story, ToastKind.Info, 6f);
            // An open map is rebuilt so the sg-on highlight moves to the new room.
            if (m_PanelKind == "map") FillMap();
            // Clears the selection. An Inspector that is open switches to the new room's lighting.
            Select(null);
        }

        public enum ToastKind { Info, Good, Alarm }

        /// <summary>
        /// Toasts stack in m_Toasts. Each one removes itself after its seconds of real time.
        /// </summary>
        public void Toast(string text, ToastKind kind = ToastKind.Info, float seconds = 3f)
        {
            var t = new Label(text) { pickingMode = PickingMode.Ignore };
            t.AddToClassList("lab-toast");
            if (kind == ToastKind.Good) t.AddToClassList("lab-toast--good");
            if (kind == ToastKind.Alarm) t.AddToClassList("lab-toast--alarm");
            while (m_Toasts.childCount > 2) m_Toasts.RemoveAt(0);
            m_Toasts.Add(t);
            // WaitForSecondsRealtime keeps counting while the game is paused, so toasts still
            // expire with a panel open.
            StartCoroutine(RemoveLater(t, seconds));
        }

        IEnumerator RemoveLater(VisualElement e, float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            e.RemoveFromHierarchy();
        }

        /// <summary>Fades the sheet over the game to the given opacity.</summary>
        public IEnumerator FadeTo(float target, float seconds)
        {
            // Starts from the current resolved opacity, so a fade can begin mid-way through
            // another. Unscaled time keeps it running while paused, and the final line lands
            // exactly on target, even when seconds is 0 and the loop never runs. For example,
            // fading 0 to 1 over 0.5 s gives 0.5 at t = 0.25.
            var from = m_Fade.resolvedStyle.opacity;
            for (float t = 0; t < seconds; t += Time.unscaledDeltaTime)
            {
                m_Fade.style.opacity = Mathf.Lerp(from, target, t / seconds);
                yield return null;
            }
            m_Fade.style.opacity = target;
        }

        //
        // The panels
        //

        void TogglePanel(string kind)
        {
            // A null kind, or the kind already open, closes the panel. The game is unpaused only
            // once the card is gone, so closing a panel before Play does not start anything.
            if (kind == null || kind == m_PanelKind)
            {
                m_PanelKind = null;
                m_Panel.style.display = DisplayStyle.None;
                if (Game != null && m_Card.style.display == DisplayStyle.None) Game.Pause(false);
                return;
            }
            // Opening a kind, or switching from another, pauses the game and rebuilds the body
            // from empty.
            m_PanelKind = kind;
            LabFeedback.Play(LabFeedback.Sound.Tick, 1.1f);
            m_Panel.style.display = DisplayStyle.Flex;
            Game?.Pause(true);
            m_PanelBody.Clear();
            switch (kind)
            {
                case "map": FillMap(); break;
                case "settings": FillSettings(); break;
                // Any kind other than map or settings falls through to help.
                default: FillHelp(); break;
            }
        }

        void FillMap()
        {
            m_PanelTitle.text = "Map and Codex";
            m_PanelBody.Clear();
            var map = new VisualElement();
            map.AddToClassList("lab-map");
            // Rooms sit on a grid: x is the room's position, y is the level.
            int rows = 0;
            // Each room's level is its y position over 12, and rows is the highest level. Worked
            // example: rooms at y 0 and y 24 give rows = 2. The y 24 room sits at top 8 + (2 − 2)
            // × 52 = 8 and the y 0 room at 8 + 2 × 52 = 112, so higher levels appear higher on the
            // map.
            foreach (var r in Game.rooms) rows = Mathf.Max(rows, Mathf.RoundToInt(r.transform.position.y / 12f));
            foreach (var r in Game.rooms)
            {
                // Columns come from x over 20, each 132 pixels wide, so a room at x 40 sits at
                // left 8 + 2 × 132 = 272.
                int col = Mathf.RoundToInt(r.transform.position.x / 20f);
                int row = Mathf.RoundToInt(r.transform.position.y / 12f);
                // The click first closes the panel, which unpauses the game, and then asks the
                // game to open that room.
                var b = new Button(() => { TogglePanel(null); Game.Open(r); })
                {
                    text = string.Format("{0}  {1}", r.number, r.title),
                };
                b.AddToClassList("sg-action");
                b.AddToClassList("lab-map-room");
                if (r == Game.Room) b.AddToClassList("sg-on");
                b.style.left = 8 + col * 132;
                b.style.top = 8 + (rows - row) * 52;
                // Rooms are reachable only once visited, or for every room once the game is won.
                b.SetEnabled(Game.Won || r.visited);
                b.tooltip = Game.Won || r.visited ? "Go there" : "Not found yet; Free mode opens every room";
                map.Add(b);
            }
            m_PanelBody.Add(map);

            var codex = new Label("Codex: what each room shows");
            codex.AddToClassList("sg-section");
            m_PanelBody.Add(codex);
            // The Codex lists every room, reached or not. Unvisited ones are marked in the title,
            // and their feature lines are dimmed to 0.45 opacity.
            foreach (var r in Game.rooms)
            {
                var name = new Label(string.Format("{0}  {1}{2}", r.number, r.title, r.visited ? "" : "  (not visited)"));
                name.AddToClassList("lab-codex-room");
                m_PanelBody.Add(name);
                var features = new Label(string.Join(" · ", r.features));
                features.AddToClassList("lab-codex-features");
                features.style.opacity = r.visited ? 1f : 0.45f;
                m_PanelBody.Add(features);
            }
        }

        void FillSettings()
        {
            m_PanelTitle.text = "Settings";
            m_PanelBody.Clear();
            var feature = StudioFeature.Find();

            m_PanelBody.Add(Section("2D Lights Studio renderer feature"));
            // The feature controls appear only when the URP renderer has the feature. Otherwise a
            // single explanatory line takes their place.
            if (feature != null)
            {
                var studio = new Toggle("2D Lights Studio on (Q)")
                {
                    value = m_LightsStudioWanted,
                    tooltip = "Turn 2D Lights Studio off to see the lab with plain sprites; hold C to compare.",
                };
                studio.AddToClassList("sg-field");
                // The toggle goes through SetStudio, the same path as Q and the toolbar button.
                studio.RegisterValueChangedCallback(e => SetStudio(e.newValue));
                m_PanelBody.Add(studio);
                // EnumField passes the chosen name's index, and the lambda casts it back to the
                // feature's enum.
                m_PanelBody.Add(EnumField("Quality", feature.quality, v => feature.quality = (StudioQuality)v));
                m_PanelBody.Add(Note(Application.platform == RuntimePlatform.WebGLPlayer
                    ? "How fine the light map is and how many rays the light takes. In a browser the lab starts at Low: WebGL runs the same light several times slower than a native build, so higher levels may stutter here. The Windows build runs them freely."
                    : "How fine the light map is and how many rays the light takes. Low is the fastest; watch the frame time in the bar."));
                m_PanelBody.Add(EnumField("Compose", feature.compose, v => feature.compose = (StudioCompose)v));
                m_PanelBody.Add(Note(Tip(typeof(StudioFeature), nameof(StudioFeature.compose))));
                // Besides EnumField's own MarkChanged, a lighting change also calls Changed.
                m_PanelBody.Add(EnumField("Lighting", feature.lighting, v => { feature.lighting = (StudioLighting)v; Changed(); }));
                m_PanelBody.Add(Note("Every room has a Bake Area. Realtime solves all the light each frame, and every setting of a room's Look is live. Hybrid and Baked read the sky and the bounced light from the bake: faster, and those settings of the Look are then held by the bake (greyed in the room's lighting, L)."));
            }
            else m_PanelBody.Add(new Label("The 2D Lights Studio feature is not on this project's URP renderer."));
            var sun = new Label("The sun and every setting of the room's Studio Look: Lighting (L) in the bar.");
            sun.AddToClassList("sg-description");
            m_PanelBody.Add(sun);

            m_PanelBody.Add(Section("Probe"));
            // The probe toggle starts from the player's LightOn and writes straight to the lamp
            // component's enabled flag.
            var probe = new Toggle("Probe light (F)") { value = Game.player.LightOn };
            probe.AddToClassList("sg-field");
            probe.RegisterValueChangedCallback(e => Game.player.lamp.enabled = e.newValue);
            m_PanelBody.Add(probe);
        }

        void FillHelp()
        {
            m_PanelTitle.text = "Help";
            m_PanelBody.Clear();
            m_PanelBody.Add(Controls());
            var note = new Label("Orange marks what you can use. Cameras and lasers only see the probe while its light is on. The Inspector shows the real fields of the 2D Lights Studio components on what you click; change them and the light answers at once.");
            note.AddToClassList("sg-description");
            m_PanelBody.Add(note);
        }

        static Label Section(string text)
        {
            var l = new Label(text);
            l.AddToClassList("sg-section");
            return l;
        }

        /// <summary>
        /// Offers the enum's names in Enum.GetNames order, preselecting the current value's name.
        /// set receives the index of the chosen name, and every choice is followed by MarkChanged.
        /// </summary>
        VisualElement EnumField(string label, Enum value, Action<int> set)
        {
            var names = new List<string>(Enum.GetNames(value.GetType()));
            var field = new PopupField<string>(label, names, names.IndexOf(value.ToString()));
            field.AddToClassList("sg-field");
            field.RegisterValueChangedCallback(e =>
            {
                set(names.IndexOf(e.newValue));
                StudioFeature.MarkChanged();
            });
            return field;
        }

        void ShowInspector(bool show)
        {
            // Contents are rebuilt only when showing. Hiding leaves the old rows in place until
            // the next show refills them.
            m_Inspector.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show) FillInspector();
        }

        LabObject m_Selected;

        /// <summary>A click inspects the thing it landed on; an empty one shows the room's lighting.</summary>
        public void Select(LabObject o)
        {
            // The selection is kept even when the Inspector stays closed, so the next Tab shows
            // this object.
            m_Selected = o;
            // A thing with a 2D Lights Studio component opens the Inspector;
            // otherwise an Inspector already open is filled anew.
            if (o != null && m_Inspector.style.display == DisplayStyle.None && HasStudio(o))
            {
                ShowInspector(true);
                return;
            }
            if (m_Inspector.style.display != DisplayStyle.None) FillInspector();
        }

        /// <summary>
        /// Counts as Studio any MonoBehaviour on the object or its children, inactive ones
        /// included, whose type shares StudioLight's namespace. FillInspector uses the same test.
        /// </summary>
        static bool HasStudio(LabObject o)
        {
            foreach (var b in o.GetComponentsInChildren<MonoBehaviour>(true))
                if (b != null && b.GetType().Namespace == typeof(StudioLight).Namespace) return true;
            return false;
        }

        void FillInspector()
        {
            // The body and the refresh list are cleared together, so refreshers never outlive the
            // rows they update.
            m_InspectorBody.Clear();
            m_Refresh.Clear();
            // With nothing selected, the Inspector becomes the room's lighting page.
            if (m_Selected == null)
            {
                m_InspectorTitle.text = "Room Lighting";
                var intro = new Label("The room's sun and every setting of its Studio Look. Click anything in the room to see its own 2D Lights Studio components instead.");
                intro.AddToClassList("sg-description");
                m_InspectorBody.Add(intro);
                AddRoomLighting();
                return;
            }
            m_InspectorTitle.text = m_Selected.displayName;
            if (!string.IsNullOrEmpty(m_Selected.about))
            {
                var about = new Label(m_Selected.about);
                about.AddToClassList("sg-description");
                m_InspectorBody.Add(about);
            }
            var any = false;
            // Each matching component gets its own header, Enabled toggle and field rows, in
            // hierarchy order.
            foreach (var b in m_Selected.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b == null || b.GetType().Namespace != typeof(StudioLight).Namespace) continue;
                any = true;
                AddComponent(b);
            }
            if (!any)
            {
                var none = new Label("No 2D Lights Studio component on this one: it is lit, shadowed and bounced by the lights around it.");
                none.AddToClassList("sg-description");
                m_InspectorBody.Add(none);
            }
        }

        /// <summary>Opens the Inspector on the room's own lighting (the L key).</summary>
        public void ShowLighting()
        {
            // Clearing the selection before showing makes FillInspector build the room page, even
            // when the Inspector is already open.
            m_Selected = null;
            ShowInspector(true);
        }

        static void Changed() => StudioFeature.MarkChanged();

        /// <summary>
        /// The first shared profile seen for each Volume, so the reset button can return to it.
        /// </summary>
        readonly Dictionary<Volume, VolumeProfile> m_OwnLooks = new Dictionary<Volume, VolumeProfile>();
        /// <summary>
        /// The sun's rotation, elevation, intensity, colour and softness as first seen, which
        /// ResetRoomLighting writes back.
        /// </summary>
        readonly Dictionary<StudioLight, (Quaternion rotation, float elevation, float intensity, Color color, float softness)> m_OwnSuns
            = new Dictionary<StudioLight, (Quaternion, float, float, Color, float)>();

        /// <summary>
        /// Every setting of the room's Studio Look, and of its sun, with a
        /// control where the value can be changed. Edits go to the volume's
        /// own copy of the profile; the shared one is kept so the reset button
        /// can put it back.
        /// </summary>
        void AddRoomLighting()
        {
            var room = Game != null ? Game.Room : null;
            if (room == null) return;
            // The first directional StudioLight anywhere under the room, inactive objects
            // included, is taken as the sun.
            var sun = Array.Find(room.GetComponentsInChildren<StudioLight>(true), l => l.type == StudioLightType.Directional);
            var day = room.GetComponentInChildren<StudioDayNight>(true);
            if (sun != null)
            {
                // Recorded only on the first visit, so a reset returns to the state before any
                // edit rather than to the last page shown.
                if (!m_OwnSuns.ContainsKey(sun))
                    m_OwnSuns[sun] = (sun.transform.rotation, sun.elevation, sun.intensity, sun.color, sun.shadowSoftness);
                m_InspectorBody.Add(Header("Sun · Studio Light", nameof(StudioLight)));
                // With a Studio Day Night in the room, the page offers time and day length,
                // because that component drives the sun's turn, colour and strength. Without one,
                // the page offers direction, intensity and colour directly. Elevation and softness
                // are offered in both cases.
                if (day != null)
                {
                    var note = new Label("Studio Day Night drives this sun: its colour, strength and turn follow the time of day.");
                    note.AddToClassList("sg-description");
                    m_InspectorBody.Add(note);
                    // Time Of Day also calls day.Apply so the sun follows at once instead of
                    // waiting for the component's own update.
                    m_InspectorBody.Add(Describe(Slider("Time Of Day", 0, 1, () => day.time,
                        v => { day.time = v; day.Apply(); Changed(); }),
                        Tip(typeof(StudioDayNight), "time")));
                    m_InspectorBody.Add(Describe(Slider("Day Length", 0, 120, () => day.dayLength,
                        v => { day.dayLength = v; Changed(); }),
                        Tip(typeof(StudioDayNight), "dayLength")));
                }
                else
                {
                    // Repeat maps the z angle into 0 to 360 for the slider. Writing the rotation
                    // back sets x and y to 0.
                    m_InspectorBody.Add(Describe(Slider("Direction", 0, 360, () => Mathf.Repeat(sun.transform.eulerAngles.z, 360f),
                        v => { sun.transform.rotation = Quaternion.Euler(0, 0, v); Changed(); }),
                        "Which way the sun's light travels across the room, in degrees: the object's own rotation. Every shadow turns with it."));
                    m_InspectorBody.Add(Describe(Slider("Intensity", 0f, 6f, () => sun.intensity,
                        v => { sun.intensity = v; Changed(); }),
                        Tip(typeof(StudioLight), "intensity")));
                    m_InspectorBody.Add(Describe(ColourRow("Color", () => sun.color,
                        v => { sun.color = v; Changed(); }),
                        Tip(typeof(StudioLight), "color")));
                }
                m_InspectorBody.Add(Describe(Slider("Elevation", 0, 85, () => sun.elevation,
                    v => { sun.elevation = v; Changed(); }),
                    Tip(typeof(StudioLight), "elevation")));
                m_InspectorBody.Add(Describe(Slider("Shadow Softness", 0f, 1f, () => sun.shadowSoftness,
                    v => { sun.shadowSoftness = v; Changed(); }),
                    Tip(typeof(StudioLight), "shadowSoftness")));
            }
            if (room.look != null)
            {
                // Volume.profile hands out the volume's own instance of the shared profile, so the
                // shared one is captured here before the next line touches profile.
                if (!m_OwnLooks.ContainsKey(room.look)) m_OwnLooks[room.look] = room.look.sharedProfile;
                if (room.look.profile.TryGet(out StudioLook look))
                {
                    m_InspectorBody.Add(Header("Studio Look", nameof(StudioLook)));
                    AddLookFields(look);
                }
            }
            // After the reset the Inspector is rebuilt, so every slider shows the restored values.
            var reset = new Button(() => { LabFeedback.Play(LabFeedback.Sound.Tick, 1f); ResetRoomLighting(room, sun); FillInspector(); })
            { text = "Reset the room's lighting" };
            reset.AddToClassList("sg-param-button");
            m_InspectorBody.Add(reset);
        }

        void AddLookFields(StudioLook look)
        {
            // Each look parameter is matched to the public field that holds it by comparing
            // references. That gives each row its field name, tooltip and rule key, and a
            // parameter with no such field is skipped.
            var fields = typeof(StudioLook).GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (var parameter in look.parameters)
            {
                var field = Array.Find(fields, f => f.GetValue(look) == parameter);
                if (field == null) continue;
                var name = Nice(field.Name);
                var tip = field.GetCustomAttribute<TooltipAttribute>()?.tooltip;

                VisualElement element = null;
                // Override sets the value and marks the parameter as overridden in the volume's
                // profile copy.
                if (parameter is ClampedFloatParameter clamped)
                    element = Slider(name, clamped.min, clamped.max, () => clamped.value, v => { clamped.Override(v); Changed(); });
                else if (parameter is MinFloatParameter m)
                {
                    // No upper bound declared: a known ceiling, or one that
                    // grows with the value.
                    // A field with no entry gets whichever is larger of min + 2 and three times
                    // the value. With min 0 and value 1.5 the ceiling is 4.5; with value 0 it is
                    // 2.
                    var max = LookMost.TryGetValue(field.Name, out var most) ? Mathf.Max(most, m.value)
                        : Mathf.Max(m.min + 2f, m.value * 3f, m.min + 1f);
                    element = Slider(name, m.min, max, () => m.value, v => { m.Override(v); Changed(); });
                }
                else if (parameter is ClampedIntParameter i)
                {
                    // An int parameter gets an integer slider over its declared range.
                    element = new SliderInt(name, i.min, i.max) { value = i.value, showInputField = true };
                    element.AddToClassList("sg-field");
                    ((SliderInt)element).RegisterValueChangedCallback(e => { i.Override(e.newValue); Changed(); });
                }
                else if (parameter is ColorParameter c)
                    element = ColourRow(name, () => c.value, v => { c.Override(v); Changed(); });
                else if (parameter is BoolParameter b)
                {
                    element = new Toggle(name) { value = b.value };
                    element.AddToClassList("sg-field");
                    ((Toggle)element).RegisterValueChangedCallback(e => { b.Override(e.newValue); Changed(); });
                }
                else if (parameter is StudioViewParameter view)
                {
                    // The view popup lists StudioView's names and parses the chosen name back into
                    // the enum.
                    var names = new List<string>(Enum.GetNames(typeof(StudioView)));
                    var popup = new PopupField<string>(name, names, names.IndexOf(view.value.ToString()));
                    popup.AddToClassList("sg-field");
                    popup.RegisterValueChangedCallback(e => { view.Override((StudioView)Enum.Parse(typeof(StudioView), e.newValue)); Changed(); });
                    element = popup;
                }
                // Parameter types not handled above get no row.
                if (element == null) continue;
                var key = field.Name;
                // The rule gets the look, the field name and the current room. A non-null answer
                // greys the row and becomes its hint.
                m_InspectorBody.Add(Describe(element, tip, () => LabFieldRules.Why(look, key, Game != null ? Game.Room : null)));
            }
        }

        // What a field's declared [Tooltip] says, so the Inspector's own
        // text and the component's attribute never drift apart.
        static string Tip(Type type, string field)
            => type.GetField(field)?.GetCustomAttribute<TooltipAttribute>()?.tooltip;

        /// <summary>
        /// Same description style as the Inspector's intro texts, used for the settings panel's
        /// notes.
        /// </summary>
        static Label Note(string text)
        {
            var l = new Label(text);
            l.AddToClassList("sg-description");
            return l;
        }

        /// <summary>
        /// One row of the Inspector: the control, the field's declared tooltip
        /// and, for a field that does nothing right now, what it is waiting
        /// for. Dimmed rows explain themselves.
        /// </summary>
        VisualElement Describe(VisualElement row, string tip, Func<string> why = null)
        {
            // locked is shared by the refresher and the pointer callback, so the hint always reads
            // the latest reason.
            string locked = null;
            void Refresh()
            {
                locked = why?.Invoke();
                row.SetEnabled(locked == null);
            }
            // Runs once now, so the row is greyed or active from the start, not only after the
            // next refresh.
            Refresh();
            // Only rows with a rule are re-checked on every 15th frame.
            if (why != null) m_Refresh.Add(Refresh);
            // The pointer callbacks sit on an enabled wrapper rather than on the row, which
            // SetEnabled may disable.
            var wrap = new VisualElement();
            wrap.Add(row);
            // Reading a row says what it is. A greyed field says why it is
            // grey, where the visitor is already looking.
            wrap.RegisterCallback<PointerEnterEvent>(_ =>
                m_InspectorHint.text = locked != null ? "<b>No effect now.</b> " + locked + "\n\n" + tip
                    : string.IsNullOrEmpty(tip) ? HintIdle : tip, TrickleDown.NoTrickleDown);
            // Leaving any row puts back the idle hint.
            wrap.RegisterCallback<PointerLeaveEvent>(_ =>
                m_InspectorHint.text = HintIdle, TrickleDown.NoTrickleDown);
            return wrap;
        }

        /// <summary>
        /// Puts back what the Inspector edits: the look's shared profile and
        /// the sun.
        /// </summary>
        void ResetRoomLighting(LabRoom room, StudioLight sun)
        {
            // Clearing profile drops the volume's own copy. Restoring the captured shared profile
            // then discards every Look edit made through the Inspector.
            if (room.look != null && m_OwnLooks.TryGetValue(room.look, out var profile))
            {
                room.look.profile = null;
                room.look.sharedProfile = profile;
            }
            // The sun is restored field by field from the tuple captured on the first visit.
            if (sun != null && m_OwnSuns.TryGetValue(sun, out var was))
            {
                sun.transform.rotation = was.rotation;
                sun.elevation = was.elevation;
                sun.intensity = was.intensity;
                sun.color = was.color;
                sun.shadowSoftness = was.softness;
            }
            Changed();
        }

        VisualElement Header(string title, string icon)
        {
            var row = new VisualElement();
            row.AddToClassList("sg-row");
            row.AddToClassList("sg-section");
            // For example, a StudioLight header looks for a texture named "IconStudioLight".
            var glyph = Array.Find(icons, t => t != null && t.name == "Icon" + icon);
            if (glyph != null)
            {
                var image = new Image { image = glyph, scaleMode = ScaleMode.ScaleToFit };
                image.AddToClassList("sg-glyph");
                image.style.marginRight = 6;
                row.Add(image);
            }
            row.Add(new Label(title));
            return row;
        }

        /// <summary>One 2D Lights Studio component: its Enabled toggle, then every field that is editable.</summary>
        void AddComponent(MonoBehaviour b)
        {
            // The section title is the type name made readable by Nice, and the same type name
            // picks the icon.
            var type = b.GetType();
            m_InspectorBody.Add(Header(Nice(type.Name), type.Name));
            // Enabled writes the component's enabled flag and marks the feature changed.
            var enabled = new Toggle("Enabled") { value = b.enabled };
            enabled.AddToClassList("sg-field");
            enabled.RegisterValueChangedCallback(e => { b.enabled = e.newValue; StudioFeature.MarkChanged(); });
            m_InspectorBody.Add(enabled);
            // Reflects over public instance fields only, skipping those marked HideInInspector or
            // NonSerialized.
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.IsDefined(typeof(HideInInspector), true) || field.IsDefined(typeof(NonSerializedAttribute), true))
                    continue;
                var name = Nice(field.Name);
                var tip = field.GetCustomAttribute<TooltipAttribute>()?.tooltip;

                VisualElement element = null;
                if (field.FieldType == typeof(float))
                {
                    // A float without a Range runs from 0 to the largest of 1, three times the
                    // value, and the value plus 2. A value of 0.5 gives a ceiling of 2.5, and a
                    // value of 4 gives 12.
                    var range = field.GetCustomAttribute<RangeAttribute>();
                    var value = (float)field.GetValue(b);
                    var min = range != null ? range.min : 0f;
                    var max = range != null ? range.max : Mathf.Max(1f, value * 3f, value + 2f);
                    element = Slider(name, min, max, () => (float)field.GetValue(b),
                        v => { field.SetValue(b, v); StudioFeature.MarkChanged(); });
                }
                else if (field.FieldType == typeof(int))
                {
                    // An int without a Range runs from 0 to the larger of 8 and three times the
                    // value, so 5 gives 15. Unlike float sliders, the int, bool, enum and Vector2
                    // controls register no refresher and keep their first value.
                    var range = field.GetCustomAttribute<RangeAttribute>();
                    var value = (int)field.GetValue(b);
                    var slider = new SliderInt(name, range != null ? (int)range.min : 0, range != null ? (int)range.max : Mathf.Max(8, value * 3))
                    { value = value, showInputField = true };
                    slider.RegisterValueChangedCallback(e => { field.SetValue(b, e.newValue); StudioFeature.MarkChanged(); });
                    element = slider;
                }
                else if (field.FieldType == typeof(bool))
                {
                    var t = new Toggle(name) { value = (bool)field.GetValue(b) };
                    t.RegisterValueChangedCallback(e => { field.SetValue(b, e.newValue); StudioFeature.MarkChanged(); });
                    element = t;
                }
                else if (field.FieldType.IsEnum)
                {
                    // Enum fields are shown by name and parsed back with Enum.Parse on change.
                    var names = new List<string>(Enum.GetNames(field.FieldType));
                    var popup = new PopupField<string>(name, names, names.IndexOf(field.GetValue(b).ToString()));
                    popup.RegisterValueChangedCallback(e =>
                    {
                        field.SetValue(b, Enum.Parse(field.FieldType, e.newValue));
                        StudioFeature.MarkChanged();
                    });
                    element = popup;
                }
                else if (field.FieldType == typeof(Color))
                {
                    // A Color field gets swatches only, and picking one writes it at once.
                    element = ColourRow(name, () => (Color)field.GetValue(b),
                        v => { field.SetValue(b, v); StudioFeature.MarkChanged(); });
                }
                else if (field.FieldType == typeof(Vector2))
                {
                    var vector = new Vector2Field(name) { value = (Vector2)field.GetValue(b) };
                    vector.RegisterValueChangedCallback(e => { field.SetValue(b, e.newValue); StudioFeature.MarkChanged(); });
                    element = vector;
                }
                // Field types other than float, int, bool, enum, Color and Vector2 get no row.
                if (element != null)
                {
                    element.AddToClassList("sg-field");
                    var key = field.Name;
                    // The lab's rules say when a field of the component does
                    // nothing as things stand.
                    m_InspectorBody.Add(Describe(element, tip, () => LabFieldRules.Why(b, key, RoomLook())));
                }
            }
        }

        /// <summary>
        /// Null when there is no game or room, when the room has no volume, or when its profile has
        /// no StudioLook. The component rules receive this value.
        /// </summary>
        StudioLook RoomLook()
        {
            var room = Game != null ? Game.Room : null;
            return room != null && room.look != null && room.look.profile.TryGet(out StudioLook look) ? look : null;
        }

        VisualElement Slider(string label, float min, float max, Func<float> get, Action<float> set)
        {
            // The slider starts from the getter and writes through the setter, which in this class
            // also marks the feature changed.
            var s = new Slider(label, min, max) { value = get(), showInputField = true };
            s.AddToClassList("sg-field");
            s.RegisterValueChangedCallback(e => set(e.newValue));
            // The numbers follow the lab while nothing has focus: the sun
            // turns, the day passes. While an element has focus the slider
            // keeps its value.
            m_Refresh.Add(() =>
            {
                if (s.focusController?.focusedElement != null) return;
                // SetValueWithoutNotify keeps a refresh from calling set and marking the feature
                // changed. The approximate comparison skips writes when nothing moved.
                if (!Mathf.Approximately(s.value, get())) s.SetValueWithoutNotify(get());
            });
            return s;
        }

        /// <summary>A colour row: the label and a set of swatches to pick from.</summary>
        VisualElement ColourRow(string label, Func<Color> get, Action<Color> set)
        {
            // The row offers fixed swatches and writes the picked colour through set.
            var row = new VisualElement();
            row.AddToClassList("sg-row");
            row.AddToClassList("sg-field");
            var l = new Label(label);
            l.AddToClassList("unity-base-field__label");
            row.Add(l);
            var swatches = new VisualElement();
            swatches.AddToClassList("sg-row");
            swatches.AddToClassList("sg-swatches");
            foreach (var colour in Swatches)
            {
                // Each button captures its own colour from the loop.
                var swatch = new Button(() => set(colour));
                swatch.AddToClassList("sg-swatch");
                swatch.style.backgroundColor = colour;
                swatches.Add(swatch);
            }
            row.Add(swatches);
            return row;
        }

        /// <summary>
        /// Ten fixed colours, from white to near black, offered by every colour row.
        /// </summary>
        static readonly Color[] Swatches =
        {
            Color.white, new Color(1f, 0.86f, 0.62f), new Color(1f, 0.55f, 0.2f), new Color(1f, 0.3f, 0.22f),
            new Color(1f, 0.4f, 0.85f), new Color(0.55f, 0.45f, 1f), new Color(0.45f, 0.75f, 1f),
            new Color(0.5f, 1f, 0.85f), new Color(0.45f, 1f, 0.45f), new Color(0.1f, 0.1f, 0.12f),
        };

        /// <summary>Field and type names as the Inspector shows them: capitalised, words spaced.</summary>
        static string Nice(string name)
        {
            // "StudioLight" becomes "Studio Light". A name that is just "Studio" is left as it is.
            if (name.StartsWith("Studio", StringComparison.Ordinal) && name.Length > 6) name = "Studio " + name.Substring(6);
            var b = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // The first letter is capitalised. A space goes before a capital only when the
                // previous character is neither a space nor a capital, so "shadowSoftness" becomes
                // "Shadow Softness" and a run like "HDRMode" stays together.
                if (i == 0) b.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) && name[i - 1] != ' ' && !char.IsUpper(name[i - 1])) b.Append(' ').Append(c);
                else b.Append(c);
            }
            return b.ToString();
        }
    }
}
