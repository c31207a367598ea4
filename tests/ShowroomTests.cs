// The Showroom demo through the example's showroom scene: the director's jobs (start, link, next and previous,
// leaving, reset, gizmos, demo, compare, copy, drag, click select, cost meter), the HUD's (binding, list, rows of each
// kind, read-back, groups, graph), each stand component; then the rules they rest on (StandParam's owner lookup,
// reading, writing and converting; the demo sweep; the handle clamp; the stand's baseline and compare).
using System;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;
using UnityEngine.UIElements;
using WelraRel.LightsStudio;
using WelraRel.LightsStudio.Demo;
using Xunit;

public sealed class ShowroomTests : IDisposable
{
    /// <summary>
    /// The director under test. Open or a test's own setup fills it before anything reads S, Root
    /// or Point.
    /// </summary>
    ShowroomDirector d;

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test. It clears the
    /// pipeline, the player loop, the link and the clipboard, and installs a fresh keyboard and
    /// mouse before booting the loop, so no state carries over between tests.
    /// </summary>
    public ShowroomTests()
    {
        UniversalRenderPipeline.Clear();
        PlayerLoop.Reset();
        Application.absoluteURL = "";
        GUIUtility.systemCopyBuffer = "";
        new Keyboard().MakeCurrent();
        new Mouse().MakeCurrent();
        PlayerLoop.Boot();
    }

    /// <summary>
    /// Clears the link again after each test, because the link test sets Application.absoluteURL to
    /// pick a stand.
    /// </summary>
    public void Dispose() => Application.absoluteURL = "";

    /// <summary>
    /// Reads d.Stand on every use, so after Go it names the newly shown stand. Keep a local copy to
    /// hold on to an earlier stand.
    /// </summary>
    StandRoot S => d.Stand;
    VisualElement Root => d.hud.GetComponent<UIDocument>().rootVisualElement;

    /// <summary>Builds the showroom as the example does, at 10 frames a second, and waits out the first fade.</summary>
    void Open(string id = null)
    {
        // ShowroomScene.Showroom builds the scene. The stand id is turned into an index with
        // FindIndex, which yields -1 when no stand has that id.
        d = ShowroomScene.Showroom();
        int first = id == null ? 0 : Array.FindIndex(d.stands, s => s.id == id);
        d.first = first;
        // The scene is loaded before the capture rate is set. From then on each frame advances
        // time by 0.1 s, and the timing asserts in these tests count on that: 13 frames are 1.3 s.
        PlayerLoop.SceneLoaded();
        Time.captureFramerate = 10;
        Until(() => d.Current == first && d.Fade == 1f);
    }

    /// <summary>
    /// Go waits until both the index and the fade have finished. Show alone only starts the switch.
    /// </summary>
    void Go(int index) { d.Show(index); Until(() => d.Current == index && d.Fade == 1f); }

    static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.Run(1); }
    /// <summary>
    /// Polls for at most 30 frames, which is 3 s at the capture rate, then asserts. A condition
    /// that never holds fails the test instead of looping forever.
    /// </summary>
    static void Until(Func<bool> done) { for (int i = 0; i < 30 && !done(); i++) Frames(1); Assert.True(done()); }

    /// <summary>
    /// The key is held for one frame and released on the next, so code that looks for a press in a
    /// frame sees exactly one. Each Press costs two frames, or 0.2 s.
    /// </summary>
    static void Press(Key key)
    {
        Keyboard.current.SetKey(key, true);
        Frames(1);
        Keyboard.current.SetKey(key, false);
        Frames(1);
    }

    /// <summary>
    /// Turns an offset in world units from the stand's position into a screen point through the
    /// view camera. Click positions therefore follow the stand wherever it is placed.
    /// </summary>
    void Point(float x, float y) => Mouse.current.SetPosition(d.view.WorldToScreenPoint(S.transform.position + new Vector3(x, y, 0f)));

    /// <summary>
    /// Button 0 is the default. Tests pass 1 to check that another button does not select, and the
    /// yard test passes it to erase.
    /// </summary>
    void Click(float x, float y, int button = 0)
    {
        Point(x, y);
        Mouse.current.SetButton(button, true);
        Frames(1);
        Mouse.current.SetButton(button, false);
        Frames(1);
    }

    /// <summary>
    /// Searches inactive children as well. With no name, the first component of the type wins.
    /// First throws when nothing matches, which fails the test.
    /// </summary>
    T Get<T>(string name = null) where T : Component => S.GetComponentsInChildren<T>(true).First(c => name == null || c.name == name);
    int Lines() => ShowroomScene.Lines(d);
    string Text(string className) => Root.Q<Label>(className: className).text;
    /// <summary>
    /// Matches on the button text, its tooltip, or any Label inside it, so icon buttons with only a
    /// tooltip can still be found.
    /// </summary>
    Button Btn(string text) => Root.Query<Button>().ToList().First(b => b.text == text || b.tooltip == text || b.Query<Label>().ToList().Any(l => l.text == text));
    T Field<T>(string label) where T : VisualElement => Root.Query<T>().ToList().First(f => LabelOf(f) == label);
    /// <summary>
    /// Sends the ClickEvent straight to the element, without pointer events. Only click handlers
    /// react to it.
    /// </summary>
    static void Tap(VisualElement e) => e.SendEvent(new ClickEvent());
    /// <summary>
    /// Compares by distance with a tolerance of 1e-3, so float drift in positions does not fail the
    /// test.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, expected + " != " + actual);

    /// <summary>
    /// BaseField rows give their label for the four value types. Any other element gives the text
    /// of its first child when that child is a Label, and null otherwise. The groups test relies on
    /// that null.
    /// </summary>
    static string LabelOf(VisualElement e) => e switch
    {
        BaseField<float> f => f.label, BaseField<int> f => f.label, BaseField<bool> f => f.label, BaseField<string> f => f.label,
        _ => e.childCount > 0 && e[0] is Label l ? l.text : null,
    };

    // ---- The director

    [Fact]
    public void Start_ShowsTheFirstStandAloneFramedLeftOfTheHud()
    {
        Open();
        // There are seven stands, and only the first is active after the start.
        Assert.Equal(new[] { true, false, false, false, false, false, false }, d.stands.Select(s => s.gameObject.activeSelf));
        Assert.Equal(new Vector3(0f, 0f, -10f), d.view.transform.position);
        Assert.True(d.view.orthographic);
        // HUD 380 × 720 / 1080 = 253.3 px; the view's aspect 1026.7 / 720 leaves the height (8.4 / 2) tighter.
        Assert.Equal(1026.667f / 1280f, d.view.rect.width, 4);
        Assert.Equal(4.2f, d.view.orthographicSize, 4);
        Frames(1);
        // Read one frame later, so the HUD has applied the column width of 380 × 720 / 1080 px to
        // its style.
        Assert.Equal(253.333f, Root.Q(className: "sg-column").style.width.value.value, 2);
        // The fade overlay is fully clear once the first fade has ended.
        Assert.Equal(0f, Root.Q(className: "sg-fade").resolvedStyle.opacity);

        // A tall window: the width decides; a narrow one caps the HUD at half the screen.
        Screen.SetResolution(800, 900);
        Frames(1);
        Assert.Equal(5.25f / ((800f - 316.667f) / 900f), d.view.orthographicSize, 3);
        // At a width of 500 the HUD would need 380 × 1080 / 1080 = 380 px, more than half the
        // screen. It is capped at 250 px, so the view keeps half the width.
        Screen.SetResolution(500, 1080);
        Frames(1);
        Assert.Equal(0.5f, d.view.rect.width, 4);
    }

    /// <summary>
    /// An empty link with first 99 shows stand 6, the last of seven. A stand named in the link wins
    /// over first, whatever other query parts or fragment surround it. An unknown name falls back
    /// to first.
    /// </summary>
    [Theory]
    [InlineData("", 99, 6)]
    [InlineData("https://x.io/show?a=1&stand=yard#top", 0, 4)]
    [InlineData("https://x.io/show?stand=garden", 2, 6)]
    [InlineData("https://x.io/show?stand=nowhere", 2, 2)]
    public void Start_TakesTheLinkedStandOrTheClampedFirst(string url, int first, int shown)
    {
        Application.absoluteURL = url;
        d = ShowroomScene.Showroom();
        d.first = first;
        PlayerLoop.SceneLoaded();
        Frames(2);
        Assert.Equal(shown, d.Current);
    }

    [Fact]
    public void NextAndPrevious_WrapRoundWithAFadeAndInputWaitsForTheSwitch()
    {
        Open();
        // Previous from stand 0 does not change Current at once. It starts a fade, and the switch
        // lands when the fade is done.
        Press(Key.LeftArrow);
        Assert.Equal(0, d.Current);
        Assert.True(d.Fade < 1f);
        // This press comes while the fade is running. The test expects it to be ignored: the
        // switch still ends on 6, the wrap back from 0, and the overlay stays mostly opaque.
        Press(Key.RightArrow);
        Assert.True(Root.Q(className: "sg-fade").resolvedStyle.opacity > 0.5f);
        Until(() => d.Fade == 1f);
        Assert.Equal(6, d.Current);
        // The count is 1-based, so index 6 of seven stands reads "7 / 7".
        Assert.Equal("7 / 7", Text("sg-count"));
        // PageDown acts as next and wraps from the last stand back to 0. The stand left behind is
        // deactivated.
        Press(Key.PageDown);
        Until(() => d.Current == 0 && d.Fade == 1f);
        Assert.False(d.stands[6].gameObject.activeSelf);
    }

    [Fact]
    public void Leaving_ResetsTheStandAndStopsItsDemoAndCompare()
    {
        Open();
        var a = Get<StudioLight>("Lamp A");
        // Parameter 0 writes Lamp A's intensity, which the test expects to be back at 1 once the
        // stand is left.
        S.parameters[0].Set(2f);
        d.ToggleDemo();
        // C is held across the call to Next and released before the switch finishes. Leaving must
        // then end compare and demo, and restore the traced shadows that compare turned off.
        Keyboard.current.SetKey(Key.C, true);
        Frames(1);
        Assert.True(d.CompareOn && d.DemoOn);
        Assert.False(a.tracedShadows);
        d.Next();
        Keyboard.current.SetKey(Key.C, false);
        Until(() => d.Current == 1 && d.Fade == 1f);
        Assert.False(d.CompareOn || d.DemoOn);
        Assert.Equal(1f, a.intensity);
        Assert.True(a.tracedShadows);
        // The lamp is inactive in the hierarchy because its stand is hidden after the switch.
        Assert.False(a.gameObject.activeInHierarchy);
    }

    [Fact]
    public void Reset_PutsBackRowsEverySelectionsValuesAndStandState()
    {
        Open();
        StudioLight a = Get<StudioLight>("Lamp A"), b = Get<StudioLight>("Lamp B");
        S.parameters[0].Set(2.5f);
        // Selecting object 1 sends the next write of parameter 0 to Lamp B, so both lamps hold
        // changed values before the reset.
        S.Select(1);
        S.parameters[0].Set(0.5f);
        S.parameters[6].Set(1.5f);
        a.transform.localPosition = new Vector3(3f, 3f, 0f);
        d.ToggleDemo();
        // R must stop the demo, return both lamps' intensity, the scale component and Lamp A's
        // moved position to their starting values.
        Press(Key.R);
        Assert.False(d.DemoOn);
        Assert.Equal(new[] { 1f, 1f }, new[] { a.intensity, b.intensity });
        Assert.Equal(1f, Get<StandIntensityScale>().scale);
        Near(new Vector3(-2.5f, 1f, 0f), a.transform.localPosition);
    }

    [Fact]
    public void Gizmos_ToggleTheStandsGizmosAndDrawTheirLines()
    {
        Open();
        Frames(1);
        // With gizmos off, only the selection outline is drawn, as 4 lines.
        Assert.Equal(4, Lines()); // the selection outline alone
        Press(Key.G);
        Assert.True(d.GizmosOn && S.gizmos.activeSelf);
        // Frame and safe rects 8, two lamps (64 + 20 segments each), the crate 4, the outline 4.
        Assert.Equal(8 + 168 + 4 + 4, Lines());
        // Disabling Lamp B removes its 64 + 20 segments, leaving 84 for Lamp A.
        Get<StudioLight>("Lamp B").enabled = false;
        Frames(1);
        Assert.Equal(8 + 84 + 4 + 4, Lines());
        // Gizmos stay on when the stand changes, so the new stand shows its gizmos at once.
        Go(4);
        Assert.True(S.gizmos.activeSelf);
        Lines();
        Press(Key.G);
        Assert.False(S.gizmos.activeSelf);
        Assert.Equal(0, Lines());
    }

    [Fact]
    public void Demo_SweepsEachStepOutAndBackSelectingItsObjectThenStops()
    {
        Open();
        StudioLight a = Get<StudioLight>("Lamp A"), b = Get<StudioLight>("Lamp B");
        S.Select(1);
        // Starting the demo selects the object of the first step, even though object 1 was
        // selected.
        Press(Key.Space);
        Assert.Equal(0, S.Selected);
        Frames(3);
        Assert.Equal(2.5f, a.intensity, 3); // half way through the step: at "to"
        Frames(5);
        Assert.Equal(1f, a.intensity, 3);   // back at "from"
        Frames(5);
        // The second step selects object 1 and sweeps Lamp B's shape, which shows Line part way
        // through the sweep.
        Assert.Equal(1, S.Selected);
        Assert.Equal(StudioLightShape.Line, b.shape);
        Frames(8);
        // When the last step ends, the demo turns itself off and the swept shape is back at
        // Circle.
        Assert.False(d.DemoOn);
        Assert.Equal(StudioLightShape.Circle, b.shape);

        // Pressing again stops it where it is.
        Press(Key.Space);
        Press(Key.Space);
        float held = a.intensity;
        Frames(2);
        Assert.False(d.DemoOn);
        Assert.True(held > 1.1f);
        Assert.Equal(held, a.intensity);
    }

    [Fact]
    public void Compare_HoldsTheSwitchesWhileCOrTheHudButtonIsDown()
    {
        Open();
        StudioLight a = Get<StudioLight>("Lamp A"), b = Get<StudioLight>("Lamp B");
        // While C is down, compare is on and both lamps have traced shadows off. Releasing C puts
        // them back.
        Keyboard.current.SetKey(Key.C, true);
        Frames(1);
        Assert.True(d.CompareOn);
        Assert.False(a.tracedShadows || b.tracedShadows);
        Keyboard.current.SetKey(Key.C, false);
        Frames(1);
        Assert.True(a.tracedShadows && b.tracedShadows);

        var button = Btn("Compare");
        // Pressing the HUD button holds compare like the key does, and adds the sg-on class.
        // Pointer leave ends it the same way a release would.
        button.SendEvent(new PointerDownEvent());
        Frames(1);
        Assert.True(d.CompareOn && button.ClassListContains("sg-on"));
        button.SendEvent(new PointerLeaveEvent());
        Frames(1);
        Assert.False(d.CompareOn);
        Assert.True(a.tracedShadows);
    }

    [Fact]
    public void Copy_PutsTheStandsValueRowsOnTheClipboard()
    {
        Open("smithy");
        Tap(Btn("Copy"));
        // One header line, then one line per value row in the form "object > component: label =
        // value", each ending with a newline.
        Assert.Equal("Studio Showroom: Studio Emitter - Smithy\n" +
                     "Emitter Compare > Stand Emitter Compare: Emitters To Points = False\n" +
                     "Window > Stand Glass Compare: Clear Glass = False\n" +
                     "Banner > Stand Sprite Picker: Banner = Red\n", GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void Drag_CarriesAHandleInsideItsAreaUntilReleasedAndSelectsIt()
    {
        Open();
        var a = Get<StandHandle>();
        S.Select(1);
        // Pressing over Lamp A's handle grabs it, and also selects object 0 in place of the
        // selection set before.
        Point(-2.5f, 1f);
        Mouse.current.SetButton(0, true);
        Frames(1);
        Assert.True(a.Held);
        Assert.Equal(0, S.Selected);
        // The pointer is past the stand's edge. The handle ends up at the limit of its area, here
        // (4.2, 2.7), not under the pointer.
        Point(9f, 9f); // over the HUD: the drag goes on
        Frames(1);
        Near(new Vector3(4.2f, 2.7f, 0f), a.transform.position);
        Mouse.current.SetButton(0, false);
        Frames(1);
        // After the release, moving the pointer no longer carries the handle.
        Point(0f, 0f);
        Frames(1);
        Assert.False(a.Held);
        Near(new Vector3(4.2f, 2.7f, 0f), a.transform.position);
    }

    [Fact]
    public void Click_SelectsTheNearestObjectWithinReachWithTheLeftButton()
    {
        Open();
        // (2.3, 1.2) lies nearest Lamp B, so object 1 is selected and the HUD's Selected dropdown
        // follows.
        Click(2.3f, 1.2f);
        Assert.Equal(1, S.Selected);
        Assert.Equal("Lamp B", Field<DropdownField>("Selected").value);
        // Nothing is within reach of (0, 3), so the selection is kept.
        Click(0f, 3f);
        Assert.Equal(1, S.Selected);
        // Clicks with button 1 never select.
        Click(-2.5f, 1f, 1);
        Assert.Equal(1, S.Selected);
        // (-1.8, 1) is 0.7 from Lamp A's centre at (-2.5, 1). That is too far to grab the handle
        // but close enough to select the lamp.
        Click(-1.8f, 1f); // beyond the handle's grab, within the 0.9 reach
        Assert.Equal(0, S.Selected);
        Assert.False(Get<StandHandle>().Held);
    }

    [Fact]
    public void CostMeter_SmoothsTheFrameAndTheStudiosPassTimes()
    {
        Open();
        Frames(2);
        // At the capture rate each frame lasts 0.1 s, so the smoothed frame time is 100 ms.
        Assert.Equal(100f, d.FrameMs, 3);
        Assert.True(d.StudioMs > 0f);
        Assert.StartsWith("2D Lights Studio ", Text("sg-frame"));
        Assert.EndsWith("Frame 100.0 ms", Text("sg-frame"));
        // The director turns the recorder back on by the next frame, so pass times keep coming in
        // even after something else disables it.
        Recorder.Get("Studio Trace").enabled = false;
        Frames(1);
        Assert.True(Recorder.Get("Studio Trace").enabled);
    }

    [Fact]
    public void Disabling_TheDirectorResetsTheStandAndStopsTheLines()
    {
        Open();
        S.parameters[0].Set(2f);
        Lines();
        // Disabling resets the stand in the same call, before any frame runs. The drawn lines stop
        // from the next frame.
        d.enabled = false;
        Assert.Equal(1f, Get<StudioLight>("Lamp A").intensity);
        Frames(1);
        Assert.Equal(0, Lines());
    }

    // ---- The HUD

    [Fact]
    public void Bind_FillsTheColumnAndEnablesWhatTheStandHas()
    {
        Open();
        // Each title, feature, count, list label and hint is read back from the HUD by its class.
        Assert.Equal(new[] { "Lamp Room", "Soft Shadows", "1 / 7", "Soft Shadows — Lamp Room", "Hold Compare: Traced Shadows off" },
            new[] { "sg-title", "sg-feature", "sg-count", "sg-list-label", "sg-hint" }.Select(Text));
        Assert.Equal(DisplayStyle.Flex, Root.Q(className: "sg-optimization").resolvedStyle.display);
        Assert.Equal(DisplayStyle.Flex, Root.Q(className: "sg-graph").resolvedStyle.display);
        Assert.True(Btn("Compare").enabledSelf && Btn("Demo").enabledSelf);
        Go(6);
        // Turned off and on, the HUD rebuilds its tree with the stand it was bound to.
        d.hud.enabled = false;
        d.hud.enabled = true;
        Assert.Equal("Garden", Text("sg-title"));
        Assert.True(string.IsNullOrEmpty(Text("sg-hint")));
        Assert.Equal(DisplayStyle.None, Root.Q(className: "sg-optimization").resolvedStyle.display);
        Assert.Equal(DisplayStyle.None, Root.Q(className: "sg-graph").resolvedStyle.display);
        Assert.False(Btn("Compare").enabledSelf || Btn("Demo").enabledSelf);
    }

    [Fact]
    public void StandList_OpensAndJumpsToTheStandClicked()
    {
        Open();
        // The list popup is hidden until "All stands" is tapped.
        var popup = Root.Q(className: "sg-popup");
        Tap(Btn("All stands"));
        Assert.Equal(DisplayStyle.Flex, popup.resolvedStyle.display);
        // The rows follow the stand order, each labelled "feature — title". The row for the
        // current stand carries the --current class.
        var rows = popup.Query<Button>(className: "sg-popup-row").ToList();
        Assert.Equal("Tilemap Occluders — Builder's Yard", rows[4].Q<Label>().text);
        Assert.True(rows[0].ClassListContains("sg-popup-row--current"));
        // Tapping a row closes the popup and starts the switch. Once the switch has landed, the
        // --current class has moved to row 4.
        Tap(rows[4]);
        Assert.Equal(DisplayStyle.None, popup.resolvedStyle.display);
        Until(() => d.Current == 4 && d.Fade == 1f);
        Assert.True(popup.Query<Button>(className: "sg-popup-row").ToList()[4].ClassListContains("sg-popup-row--current"));
    }

    [Fact]
    public void Rows_WriteTheirMemberByKind()
    {
        Open();
        var a = Get<StudioLight>("Lamp A");
        // Setting a field's value writes straight to the selected lamp in the same call, without
        // waiting for a frame.
        Field<Slider>("Intensity").value = 2f;
        Assert.Equal(2f, a.intensity);
        Field<Toggle>("Traced Shadows").value = false;
        Assert.False(a.tracedShadows);
        var shape = Field<DropdownField>("Shape");
        // The Shape dropdown's choices are the shape names in enum order.
        Assert.Equal(new[] { "Circle", "Ellipse", "Rectangle", "Line", "Polygon" }, shape.choices);
        shape.value = "Line";
        Assert.Equal(StudioLightShape.Line, a.shape);
        var cookie = Field<DropdownField>("Cookie");
        // Cookie choices are "None" followed by the picker's cookies. Picking "Bars" assigns
        // cookies[0] and stores its name.
        Assert.Equal(new[] { "None", "Bars" }, cookie.choices);
        cookie.value = "Bars";
        Assert.Same(Get<StandCookiePicker>().cookies[0], a.cookie);
        Assert.Equal("Bars", Get<StandCookiePicker>().cookie);

        var swatches = Root.Q(className: "sg-swatches");
        Assert.Equal(3, swatches.childCount); // the unparsable colour is dropped
        // Tapping a swatch sets the colour. After a frame, only that swatch carries the --on
        // class.
        Tap(swatches[1]);
        Frames(1);
        Assert.Equal("80BFFF", ColorUtility.ToHtmlStringRGB(a.color));
        Assert.Equal(new[] { false, true, false }, swatches.Children().Select(s => s.ClassListContains("sg-swatch--on")));
    }

    [Fact]
    public void Rows_FollowValuesChangedElsewhereButHoldBackJustAfterAnEdit()
    {
        Open();
        var a = Get<StudioLight>("Lamp A");
        var slider = Field<Slider>("Intensity");
        slider.value = 2f;
        // The slider was just edited, and then the lamp is changed directly. For two frames the
        // row keeps the value that was typed in. By five frames it has read back 0.5.
        a.intensity = 0.5f;
        Frames(2);
        Assert.Equal(2f, slider.value);
        Frames(3);
        Assert.Equal(0.5f, slider.value);
        // A change made directly on a component shows up in its dropdown after one frame.
        Get<StandCookiePicker>().cookie = "Bars";
        Frames(1);
        Assert.Equal("Bars", Field<DropdownField>("Cookie").value);
    }

    [Fact]
    public void SelectedRow_PicksTheObjectTheFollowingRowsWrite()
    {
        Open();
        StudioLight a = Get<StudioLight>("Lamp A"), b = Get<StudioLight>("Lamp B");
        var pick = Field<DropdownField>("Selected");
        Assert.Equal(new[] { "Lamp A", "Lamp B" }, pick.choices);
        // Choosing in the Selected dropdown changes the stand's selection, so the Intensity row
        // that follows writes only Lamp B.
        pick.value = "Lamp B";
        Assert.Equal(1, S.Selected);
        Field<Slider>("Intensity").value = 0.3f;
        Assert.Equal(new[] { 1f, 0.3f }, new[] { a.intensity, b.intensity });
    }

    [Fact]
    public void Groups_GatherTheirRowsUnderAFoldout()
    {
        Open();
        // The Light group is the only foldout. It holds four rows.
        var group = Root.Query<Foldout>().ToList().Single();
        Assert.Equal("Light", group.text);
        Assert.Equal(new[] { "Intensity", "Traced Shadows", "Shape", "Color" }, group.Children().Select(LabelOf));
        // The null entry marks the foldout's position among the top-level rows, since LabelOf
        // finds no label on it.
        Assert.Equal(new[] { "Selected", null, "Cookie", "Plain Circles", "Scale", "Crate Height" },
            Root.Q<ScrollView>(className: "sg-params").Children().Select(LabelOf));
    }

    [Fact]
    public void Graph_PlotsTheLast120StudioTimesUnderItsCeiling()
    {
        Open();
        // Layout gives the graph its size before 20 frames fill its history.
        ShowroomScene.Layout(d);
        Frames(20);
        var shapes = Root.Q(className: "sg-graph").lastPainter.shapes;
        // The last shape is the time line, and every shape before it is a gridline.
        var line = shapes[^1];
        Assert.Equal(120, line.points.Length);
        // The 120 points run from x 0 to 240, 2 px apart. A reading of zero sits at the bottom, y
        // 60.
        Assert.Equal(new[] { 0f, 240f }, new[] { line.points[0].x, line.points[119].x });
        Assert.Equal(60f, line.points[0].y); // frames before the stand opened read 0
        // Gridlines 1 ms apart under a ceiling of max(4, 1.2 × the peak).
        var grid = shapes.Take(shapes.Count - 1).ToList();
        // step is the pixel height of 1 ms, taken from the first gridline. The ceiling in ms is 60
        // / step.
        float step = 60f - grid[0].points[0].y, top = line.points.Min(p => p.y);
        for (int i = 0; i < grid.Count; i++) Assert.Equal(60f - (i + 1) * step, grid[i].points[1].y, 3);
        // When the ceiling is at its floor of 4 ms, the peak only has to lie at least 10 px below
        // the top. Otherwise the ceiling is 1.2 × the peak, so the peak sits at 60 × (1 − 1 / 1.2)
        // = 10 px.
        Assert.True(Math.Abs(60f / step - 4f) < 1e-3f ? top >= 10f : Math.Abs(top - 10f) < 1e-3f);
    }

    // ---- Stand components

    [Fact]
    public void LampStand_ShapeCompareIntensityScaleAndCookieNames()
    {
        Open();
        StudioLight a = Get<StudioLight>("Lamp A"), b = Get<StudioLight>("Lamp B");
        var cookie = Get<StandCookiePicker>();
        Assert.Equal("None", cookie.cookie);
        cookie.cookie = "Bars";
        // Lamp B's spot angle is changed before Plain Circles is switched on, to check that the
        // toggle restores 90 when it is switched off again.
        b.spotAngle = 90f;
        Field<Toggle>("Plain Circles").value = true;
        // Plain Circles forces both lamps to Circle, a 360° spot and no cookie. Switching it off
        // brings back Lamp B's Rectangle, its 90° and the stored cookie name.
        Assert.Equal(new[] { StudioLightShape.Circle, StudioLightShape.Circle }, new[] { a.shape, b.shape });
        Assert.Equal(360f, b.spotAngle);
        Assert.Null(a.cookie);
        Field<Toggle>("Plain Circles").value = false;
        Assert.Equal(StudioLightShape.Rectangle, b.shape);
        Assert.Equal(90f, b.spotAngle);
        Assert.Equal("Bars", cookie.cookie);
        // "Stripes" is not among the picker's cookies, so Lamp A is left with no cookie.
        cookie.cookie = "Stripes";
        Assert.Null(a.cookie);

        // The scale reaches the lamps on the next frame. ResetStand likewise takes a frame to put
        // it back at 1.
        Field<Slider>("Scale").value = 0.5f;
        Frames(1);
        Assert.Equal(new[] { 0.5f, 0.5f }, new[] { a.intensityScale, b.intensityScale });
        Get<StandIntensityScale>().ResetStand();
        Frames(1);
        Assert.Equal(1f, a.intensityScale);
    }

    [Fact]
    public void Festival_MakesLanternsTracesThemAndFreezesTheRiver()
    {
        Open("festival");
        var f = Get<StandFestival>();
        Assert.Equal(12, f.count);
        // The slider rebuilds the lanterns at once, named "Lantern n" and placed inside the
        // river's x range.
        Field<SliderInt>("Lanterns").value = 20;
        var lanterns = f.GetComponentsInChildren<StudioLight>();
        Assert.Equal(20, lanterns.Length);
        Assert.Equal("Lantern 20", lanterns[19].name);
        Assert.All(lanterns, l => Assert.InRange(l.transform.localPosition.x, f.river.xMin, f.river.xMax));
        Field<Toggle>("Trace All").value = true;
        Assert.All(lanterns, l => Assert.True(l.tracedShadows));
        // A count of 500 is clamped to 300.
        f.count = 500;
        Assert.Equal(300, f.count);
        // Lowering the count to 5 leaves five lights after a frame.
        f.count = 5;
        Frames(1);
        Assert.Equal(5, f.GetComponentsInChildren<StudioLight>().Length);
        var x = lanterns[0].transform.localPosition.x;
        // The lanterns drift while time runs. Freeze sets the time scale to 0, which holds them
        // still.
        Frames(1);
        Assert.NotEqual(x, lanterns[0].transform.localPosition.x);
        Field<Toggle>("Freeze").value = true;
        x = lanterns[0].transform.localPosition.x;
        Frames(1);
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(x, lanterns[0].transform.localPosition.x);
        // R puts back the time scale, the count of 12 and traceAll.
        Press(Key.R);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(12, f.count);
        Assert.False(f.traceAll);
    }

    [Fact]
    public void Boat_WalksItsPathAndSwaysByDistanceTheFireflyCirclesAndTheWheelTurns()
    {
        Open("festival");
        var path = Get<StandPath>();
        var hull = Get<StandSwing>().transform;
        var wheel = Get<StandSpin>().transform;
        // ResetStand puts the boat back at the start of its path before the timing is measured.
        path.ResetStand();
        Frames(2);
        Assert.False(path.Moving); // pausing at the first point
        Near(new Vector3(-3f, 2.5f, 0f), path.transform.localPosition);
        Assert.Equal(0f, Mathf.DeltaAngle(0f, hull.localEulerAngles.z), 3);
        float turned = wheel.localEulerAngles.z;
        // This makes 15 frames since the reset, or 1.5 s. The first 0.5 s is a pause, then 1 s at
        // 0.9 per second takes x from -3 to -2.1.
        Frames(13);
        Assert.True(path.Moving);
        Assert.Equal(-2.1f, path.transform.localPosition.x, 2); // 1 s at 0.9 a second after the 0.5 s pause
        Assert.True(path.transform.localScale.x > 0f);
        // The hull sways by 8° × sin(π × Walked), so it is level at the ends of each walk.
        Assert.Equal(8f * Mathf.Sin(Mathf.PI * path.Walked), Mathf.DeltaAngle(0f, hull.localEulerAngles.z), 2);
        // Over 13 frames, 1.3 s, the wheel has turned 45° a second.
        Assert.Equal(45f * 1.3f, Mathf.DeltaAngle(turned, wheel.localEulerAngles.z), 2);
        var fly = Get<StandOrbit>().transform;
        // The firefly turns at 1.5 radians a second, and the test expects it to stay within 1 unit
        // of the boat.
        Assert.Equal(Mathf.DeltaAngle(0f, Time.time * 1.5f * Mathf.Rad2Deg), Mathf.DeltaAngle(0f, fly.eulerAngles.z), 2); // faces along its circle
        Assert.InRange(Vector2.Distance(fly.position, path.transform.position), 0f, 1f);
        path.ResetStand();
        Assert.Equal(0f, path.Walked);
        Assert.Equal(-3f, path.transform.localPosition.x);
    }

    [Fact]
    public void MarketRows_WriteTheStandsLookAndTheFeatureAndCompareTheView()
    {
        Open("market");
        Assert.True(S.Look.TryGet(out StudioLook look));
        // Writing a look row sets the value and switches on its override.
        Field<Slider>("Exposure").value = 1.5f;
        Assert.Equal(1.5f, look.exposure.value);
        Assert.True(look.exposure.overrideState);
        var view = Field<DropdownField>("View");
        Assert.Equal(new[] { "HD", "Pixel Art" }, view.choices);
        view.value = "Pixel Art";
        Assert.Equal(StudioView.PixelArt, look.view.value);
        // The Quality row writes to the studio feature found in the pipeline, not to the stand. R
        // still puts it back to High.
        Field<DropdownField>("Quality").value = "Ultra";
        Assert.Equal(StudioQuality.Ultra, StudioFeature.Find().quality);
        Press(Key.R);
        Assert.Equal(StudioQuality.High, StudioFeature.Find().quality);
        Assert.Equal(StudioView.HD, look.view.value);
        // Compare shows the view switched to Pixel Art while C is held, and HD again after
        // release.
        Keyboard.current.SetKey(Key.C, true);
        Frames(1);
        Assert.Equal(StudioView.PixelArt, look.view.value);
        Keyboard.current.SetKey(Key.C, false);
        Frames(1);
        Assert.Equal(StudioView.HD, look.view.value);
    }

    [Fact]
    public void LookBlend_FadesItsVolumeToTheMoodNamed()
    {
        Open("market");
        var blend = Get<StandLookBlend>();
        var volume = blend.GetComponent<Volume>();
        // Picking a mood swaps the volume's profile at once. Its weight then rises over 0.5 s, so
        // after 0.2 s it reads 0.4.
        Field<DropdownField>("Mood").value = "Dusk";
        Assert.Same(blend.looks[0], volume.sharedProfile);
        Frames(2);
        Assert.Equal(0.4f, volume.weight, 3); // 0.5 s for the whole change
        // "Storm" is not a known mood, so the mood becomes "Own" and the weight falls back, from
        // 0.4 to 0.2 in one frame.
        blend.mood = "Storm";
        Assert.Equal("Own", blend.mood);
        Frames(1);
        Assert.Equal(0.2f, volume.weight, 3);
        blend.mood = "Dusk";
        // ResetStand sets the weight to 0 in the same call, not by fading.
        blend.ResetStand();
        Assert.Equal(0f, volume.weight);
        Assert.Equal("Own", blend.mood);
    }

    [Fact]
    public void Market_RowsAndMoodsReachTheLookTheCameraSees()
    {
        Open("market");
        // The camera's blended stack is read here, not the stand's profile, to see what the rows
        // and moods add up to.
        var seen = VolumeManager.instance.stack.GetComponent<StudioLook>();
        Field<Slider>("Exposure").value = 1.6f;
        Field<DropdownField>("View").value = "Pixel Art";
        Frames(1);
        Assert.Equal(1.6f, seen.exposure.value, 3); // the day's volume drives no exposure
        Field<DropdownField>("Mood").value = "Dusk";
        Frames(5);
        Assert.Equal((0.5f, StudioView.PixelArt), (seen.exposure.value, seen.view.value)); // Dusk overrides only its exposure
    }

    [Fact]
    public void NightLamps_LightWithTheDusk()
    {
        Open("market");
        var lamps = Get<StandNightLamps>();
        // The lamps' intensity scale reads 0.5 and the glow's alpha 0.625 at this time of day.
        Field<Slider>("Time Of Day").value = 0.25f; // half way through dawn
        Frames(1);
        Assert.All(lamps.lamps, l => Assert.Equal(0.5f, l.intensityScale, 3));
        Assert.Equal(0.625f, lamps.glows[0].color.a, 3);
        // At time 0.5 the lamps are fully off.
        Get<StudioDayNight>().time = 0.5f;
        Frames(1);
        Assert.All(lamps.lamps, l => Assert.Equal(0f, l.intensityScale));
    }

    [Fact]
    public void Smithy_BellowsPumpTheHearthAndSettle()
    {
        Open("smithy");
        var emitter = Get<StudioEmitter>();
        var board = Get<StandBellows>().transform;
        Assert.Equal("1.00", Field<VisualElement>("Hearth Scale").Q<Label>(className: "sg-readout").text);
        // The pump sets the heat to 1. After one frame of 0.1 s it has fallen by 0.035 to 0.965,
        // and the hearth's scale is 1 + 1.5 × heat.
        Tap(Btn("Pump"));
        Frames(1);
        Assert.Equal(1f + 1.5f * 0.965f, emitter.intensityScale, 3); // heat 1, less 0.35 a second
        Assert.Equal(1f - 0.35f * 0.86f, board.localScale.y, 3);
        Frames(1);
        // After a second frame the heat is 0.93, giving 1 + 1.5 × 0.93 = 2.395 on the readout.
        Assert.InRange(float.Parse(Field<VisualElement>("Hearth Scale").Q<Label>(className: "sg-readout").text, System.Globalization.CultureInfo.InvariantCulture), 2.3f, 2.5f);
        Press(Key.R);
        Assert.Equal(1f, emitter.intensityScale);
        Assert.Equal(1f, board.localScale.y);
    }

    [Fact]
    public void Smithy_EmitterCompareClipSpawnerGlassFramesAndBanner()
    {
        Open("smithy");
        var emitter = Get<StudioEmitter>();
        var points = Get<StandEmitterCompare>().points;
        Keyboard.current.SetKey(Key.C, true);
        Frames(1);
        Assert.False(emitter.enabled);
        Assert.True(points.activeSelf);
        Keyboard.current.SetKey(Key.C, false);
        Frames(1);
        Assert.True(emitter.enabled);
        Assert.False(points.activeSelf);

        var forge = Get<StudioLight>("Forge Light");
        var animator = forge.GetComponent<Animator>();
        Assert.False(animator.enabled);
        // Play enables the animator and starts state 0 of layer 0 from time 0.
        Tap(Btn("Play"));
        Assert.True(animator.enabled);
        Assert.Equal((0, 0, 0f), animator.plays[^1]);
        // After 11 frames the clip has ended. The animator is off again and the light's intensity
        // is back at 1, despite the direct write of 3.
        forge.intensity = 3f;
        Frames(11);
        Assert.False(animator.enabled);
        Assert.Equal(1f, forge.intensity);

        var spawner = Get<StandSpawner>();
        // Four taps add only three occluders. Each one is placed and turned differently from the
        // one before.
        for (int i = 0; i < 4; i++) Tap(Btn("Add"));
        Assert.Equal(3, spawner.added);
        var made = spawner.GetComponentsInChildren<StudioOccluder>();
        Near(new Vector3(2.5f, -2f, 0f), made[1].transform.localPosition);
        Assert.Equal(46f, made[2].transform.localEulerAngles.z, 3);
        // R removes every spawned occluder and sets the counter to 0.
        Press(Key.R);
        Assert.Equal(0, spawner.added);
        Assert.Empty(spawner.GetComponentsInChildren<StudioOccluder>());

        Field<Toggle>("Clear Glass").value = true;
        Assert.False(Get<StudioGlass>().enabled);

        var frames = Get<StandFrames>();
        // The shown sprite changes ten times a second and alternates between the two frames.
        Assert.Same(frames.frames[(int)(Time.time * 10f) % 2], frames.GetComponent<SpriteRenderer>().sprite);

        var banner = Get<StandSpritePicker>();
        Field<DropdownField>("Banner").value = "Blue";
        Assert.Same(banner.sprites[1], banner.targets[0].sprite);
        // "Green" is not one of the sprite names, so the banner keeps "Blue".
        banner.picture = "Green";
        Assert.Equal("Blue", banner.picture);
    }

    [Fact]
    public void Yard_ClicksPaintAndEraseTilesInsideTheAreaAndResetRefills()
    {
        Open("yard");
        var painter = Get<StandTilePainter>();
        var map = painter.GetComponent<Tilemap>();
        Assert.Equal(3, painter.tiles);
        // A click paints cell (1, 1). The clicks at (0.5, 0.5), a cell kept free, and at (5.5,
        // 0.5), outside the area, paint nothing.
        Click(1.5f, 1.5f);
        Assert.Same(painter.tile, map.GetTile(new Vector3Int(1, 1, 0)));
        Click(0.5f, 0.5f); // kept free
        Click(5.5f, 0.5f); // outside the area
        // The button-1 click erases the tile at (-3, -2). The count goes up 1 and down 1, so it is
        // back at 3.
        Click(-2.5f, -1.5f, 1);
        Assert.Equal(3, painter.tiles);
        Assert.False(map.HasTile(new Vector3Int(-3, -2, 0)));
        Assert.Equal("3", Field<VisualElement>("Tiles").Q<Label>(className: "sg-readout").text);
        // R refills the starting tiles and clears the painted one.
        Press(Key.R);
        Assert.Equal(3, painter.tiles);
        Assert.True(map.HasTile(new Vector3Int(-3, -2, 0)));
        Assert.False(map.HasTile(new Vector3Int(1, 1, 0)));
    }

    [Fact]
    public void Yard_GizmosOutlineTheTilesAndTheColliders()
    {
        Open("yard");
        Press(Key.G);
        var corners = GL.Recorded.SelectMany(b => b.vertices).ToList();
        // Frame and safe rects 8, the tower's box 4, three tiles 4 each.
        Assert.Equal(8 + 4 + 12, Lines());
        Assert.Contains(new Vector3(80f, 0f, 0f), corners);
        Assert.Contains(new Vector3(81f, 1f, 0f), corners);
        Assert.Contains(new Vector3(77f, -2f, 0f), corners);
    }

    [Fact]
    public void Gallery_FiltersMuseumFlattenAndStatueRows()
    {
        Open("gallery");
        var east = Get<StudioLight>("East Lamp");
        var filters = Get<StandFilters>();
        // Lights Only gives the east lamp's light filter a range of orders. Shadows Only From does
        // the same for its shadow filter.
        Field<Toggle>("Lights Only").value = true;
        Assert.True(east.lightFilter.enabled);
        Assert.Equal(StudioOrderChoice.Range, east.lightFilter.orderChoice);
        Assert.Equal(new Vector2Int(50, 59), east.lightFilter.orders);
        Field<Toggle>("Shadows Only From").value = true;
        Assert.Equal(new Vector2Int(30, 39), east.shadowFilter.orders);
        Field<Toggle>("Ignore Shade").value = true;
        Assert.Same(filters.shade, east.ignoreOccluders);

        var museum = Get<StandMuseum>();
        // Plain turns the filters and halls off and enables the frame zone. Turning Plain off
        // brings back the settings that were on before.
        Field<Toggle>("Plain").value = true;
        Assert.False(filters.lightsOnly || filters.shadowsOnlyFrom || filters.ignoreShade || museum.halls);
        Assert.True(museum.frameZone.enabled);
        Field<Toggle>("Plain").value = false;
        Assert.True(filters.lightsOnly && filters.shadowsOnlyFrom && filters.ignoreShade && museum.halls);
        Assert.False(museum.frameZone.enabled);
        Field<Toggle>("Grouped").value = false;
        Assert.False(museum.group[0].enabled);
        Field<Toggle>("Ignore Shade").value = false;
        Assert.Empty(east.ignoreOccluders);

        var bust = Get<StudioOccluder>("Bust");
        // Height and Lift write every shade occluder. Light Depth writes the Vase.
        Field<Slider>("Height").value = 2f;
        Field<Slider>("Lift").value = 0.5f;
        Assert.All(filters.shade, o => Assert.Equal((2f, 0.5f), (o.height, o.lift)));
        Field<Slider>("Light Depth").value = 0.25f;
        Assert.Equal(0.25f, Get<StudioOccluder>("Vase").lightDepth);
        // Compare flattens the bust's height and lift while C is held. After release they are back
        // to their set values.
        Keyboard.current.SetKey(Key.C, true); // Compare flattens
        Frames(1);
        Assert.Equal((0f, 0f), (bust.height, bust.lift));
        Keyboard.current.SetKey(Key.C, false);
        Frames(1);
        Assert.Equal((2f, 0.5f), (bust.height, bust.lift));
    }

    [Fact]
    public void Garden_ProbeLifeLogsAndBloomsByTheProbes()
    {
        Open("garden");
        var life = Get<StandProbeLife>();
        var flower = life.flowers[0];
        Assert.Equal(0.2f, flower.bloom.localScale.x, 3); // the probes read dark here
        Assert.Equal(1f, flower.bud.localScale.x, 3);
        // ResetStand clears the log to "—".
        life.ResetStand();
        Assert.Equal("—", life.log);
        // Six probe events alternate lit, dark, lit and so on. They leave five log lines with the
        // newest first, so the top line is the last dark.
        for (int i = 0; i < 6; i++) (i % 2 == 0 ? flower.probe.onLit : flower.probe.onDark).Invoke();
        var lines = life.log.Split('\n');
        Assert.Equal(5, lines.Length);
        Assert.EndsWith("Flower 1: dark, closes", lines[0]);
        Assert.EndsWith("Flower 1: lit, opens", lines[1]);
        // Lit Above is written to every flower's probe. R returns it to 0.5.
        Field<Slider>("Lit Above").value = 0.8f;
        Assert.All(life.flowers, f => Assert.Equal(0.8f, f.probe.litAbove));
        Press(Key.R);
        Assert.Equal("—", life.log);
        Assert.Equal(0.5f, flower.probe.litAbove);
    }

    [Fact]
    public void Garden_SightCursorMaterialSwitchAndBakeGizmo()
    {
        Open("garden");
        var readout = Field<VisualElement>("Sees Pointer").Q<Label>(className: "sg-readout");
        // The readout shows "Yes" or "No" two frames after the pointer moves, depending on where
        // the pointer is in the stand.
        Point(-3f, 1f);
        Frames(2);
        Assert.Equal("Yes", readout.text);
        Point(3f, -3f);
        Frames(2);
        Assert.Equal("No", readout.text);
        // The pointer is outside the camera's rect, so the readout shows "—" instead of an answer.
        Mouse.current.SetPosition(new Vector2(1200f, 300f)); // over the HUD, outside the camera's rect
        Frames(2);
        Assert.Equal("—", readout.text);

        var reveal = Get<StandMaterialSwitch>();
        var material = reveal.revealed.material;
        Assert.True(reveal.reveal); // Awake applies revealOnStart
        Assert.Equal((0.25f, 0.55f), (material.GetFloat("_RevealHidden"), material.GetFloat("_RevealShown")));
        // Turning Reveal off sets both reveal values to 0. The GI toggle sets _UseGI to 1.
        Field<Toggle>("Reveal").value = false;
        Assert.Equal((0f, 0f), (material.GetFloat("_RevealHidden"), material.GetFloat("_RevealShown")));
        Field<Toggle>("GI").value = true;
        Assert.Equal(1f, material.GetFloat("_UseGI"));
        Press(Key.R); // the row's default was recorded after revealOnStart was applied
        Assert.Equal((0.25f, 0.55f), (material.GetFloat("_RevealHidden"), material.GetFloat("_RevealShown")));

        Press(Key.G);
        // The bake area's gizmo includes the corner (118, -3, 0).
        Assert.Contains(new Vector3(118f, -3f, 0f), GL.Recorded.SelectMany(b => b.vertices));
        // Frame and safe rects 8; the bake area 4 and its chunk lines 3 + 2; the sight's circles 64 + 24.
        Assert.Equal(8 + 9 + 88, Lines());
    }

    // ---- The rules they rest on

    [Fact]
    public void StandParam_FindsItsOwnerByTargetSelectionLookOrFeature()
    {
        Open();
        StudioLight a = Get<StudioLight>("Lamp A"), b = Get<StudioLight>("Lamp B");
        // With no target, the parameter reads the component on the selected object. Lamp A has
        // range 5 and Lamp B 7, and with nothing selected the parameter yields null.
        b.range = 7f;
        var follows = new StandParam { component = "StudioLight", member = "range", stand = S };
        Assert.Equal(5f, follows.Get());
        S.Select(1);
        Assert.Equal(7f, follows.Get());
        S.Select(-1);
        Assert.Null(follows.Get());
        Assert.Equal(5f, new StandParam { target = a, component = "StudioLight", member = "range", stand = S }.Get());

        // A "look:" member reads from the look profile. It yields null with no profile or with an
        // empty name after the prefix. A new StudioLook gives exposure 1.
        var look = new StandParam { member = "look:exposure" };
        Assert.Null(look.Get());
        look.look = ScriptableObject.CreateInstance<VolumeProfile>();
        look.look.Add<StudioLook>();
        Assert.Equal(1f, look.Get());
        Assert.Null(new StandParam { member = "look:", look = look.look }.Get());
        // A "feature:" member reads the studio feature. An unknown member name yields null.
        // Properties, such as Shines, can be read as well as fields.
        Assert.Equal(StudioQuality.High, new StandParam { member = "feature:quality" }.Get());
        Assert.Null(new StandParam { target = a, member = "brightness" }.Get());
        Assert.Equal(a.Shines, new StandParam { target = a, member = "Shines" }.Get());
    }

    [Fact]
    public void StandParam_ConvertsWhatItWritesToTheMembersType()
    {
        Open();
        var a = Get<StudioLight>("Lamp A");
        var shape = new StandParam { target = a, member = "shape" };
        // Strings are parsed to the member's type. A float for an enum is rounded to an index, so
        // 1.6 gives index 2, Rectangle.
        shape.Set("Line");
        Assert.Equal(StudioLightShape.Line, a.shape);
        shape.Set(1.6f);
        Assert.Equal(StudioLightShape.Rectangle, a.shape);
        new StandParam { target = a, member = "color" }.Set("#80BFFF");
        Assert.Equal("80BFFF", ColorUtility.ToHtmlStringRGB(a.color));
        var intensity = new StandParam { target = a, member = "intensity" };
        intensity.Set("0.5");
        Assert.Equal(0.5f, a.intensity);
        new StandParam { target = a, member = "tracedShadows" }.Set("false");
        Assert.False(a.tracedShadows);
        // Text that cannot be parsed as a float throws FormatException.
        Assert.Throws<FormatException>(() => intensity.Set("bright"));
        // Writing a property that has no setter leaves it unchanged and does not throw.
        new StandParam { target = a, member = "Shines" }.Set(false); // read-only: left alone
        // Nice puts a space before each capital that follows a lower-case letter, so runs of
        // capitals like HDR stay together.
        Assert.Equal(new[] { "Trace Shadows", "HDRColor", "Pixel Art" }, new[] { "TraceShadows", "HDRColor", "PixelArt" }.Select(StandParam.Nice));
        Assert.Equal("Lamp A > Studio Light: Glow = 0.5", new StandParam { target = a, label = "Glow", member = "intensity" }.Describe());
    }

    [Fact]
    public void DemoSweep_RoundsIntsAndSplitsBoolsAtHalf()
    {
        Open("gallery");
        var filters = Get<StandFilters>();
        // This one step sweeps Lights Only from 0 to 1 and back over a second. The bool turns true
        // once the sweep passes half and false again on the way back.
        S.demo = new[] { new StandDemoStep { param = 0, from = 0f, to = 1f, seconds = 1f } };
        d.ToggleDemo();
        Frames(2);
        Assert.False(filters.lightsOnly); // 0.35 of the way
        Frames(1);
        Assert.True(filters.lightsOnly);  // 0.65
        Frames(8);
        Assert.False(filters.lightsOnly);

        Go(1);
        var festival = Get<StandFestival>();
        // The festival's own demo sweeps the lantern count, and the result is rounded to the
        // nearest int.
        d.ToggleDemo();
        Frames(4);
        Assert.Equal(22, festival.count); // 12 + 28 × 0.345 = 21.7
    }

    [Fact]
    public void HandleClamp_KeepsInsideItsAreaOrTheSafeRectByItsMargin()
    {
        Open("festival");
        // The handle is added to the boat with no area. It keeps inside the stand's safe rect,
        // less its margin.
        var handle = Get<StandPath>().gameObject.AddComponent<StandHandle>();
        handle.MoveTo(new Vector2(40f, -20f), S);
        // The stand at x 20: safe x 15.15..24.85, y -3.8..3.8, less 0.3.
        Near(new Vector3(24.55f, -3.5f, 0f), handle.transform.position);
        // The area is taken relative to the stand, so x runs from 19 to 21 and y from -1 to 2. The
        // target (0, 9) clamps to (19, 2).
        handle.area = new Rect(-1f, -1f, 2f, 3f);
        handle.keepInside = 0f;
        handle.MoveTo(new Vector2(0f, 9f), S);
        Near(new Vector3(19f, 2f, 0f), handle.transform.position);
    }

    [Fact]
    public void StandRoot_KeepsItsFirstBaselineClampsSelectionAndRestoresComparesInReverse()
    {
        Open();
        var a = Get<StudioLight>("Lamp A");
        var lamps = S;
        Go(4);
        // Stand 0 is hidden when the lamp is changed. Its baseline from the first showing is still
        // used when R is pressed back on stand 0.
        a.intensity = 2f;
        Go(0);
        Press(Key.R);
        Assert.Equal(1f, a.intensity);
        // Select clamps indices above the last to 1, and negative ones to -1, meaning no
        // selection.
        lamps.Select(9);
        Assert.Equal(1, lamps.Selected);
        lamps.Select(-4);
        Assert.Equal(-1, lamps.Selected);

        Go(4);
        var lamp = Get<StudioLight>("Yard Lamp");
        S.compare = new[]
        {
            new StandSwitch { target = lamp, member = "intensity", value = "2" },
            new StandSwitch { target = lamp, member = "intensity", value = "3" },
            new StandSwitch { flip = lamp.gameObject },
        };
        // A second Compare(true) changes nothing. The switches are applied in order, so intensity
        // ends at 3 and the lamp's object is flipped off.
        S.Compare(true);
        S.Compare(true);
        Assert.Equal(3f, lamp.intensity);
        Assert.False(lamp.gameObject.activeSelf);
        // The switches are restored in reverse order, so intensity returns to its value from
        // before compare, 1, not to the 2 of the first switch.
        S.Compare(false);
        Assert.Equal(1f, lamp.intensity);
        Assert.True(lamp.gameObject.activeSelf);
    }
}
