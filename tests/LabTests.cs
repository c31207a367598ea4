// The Lab demo through the example's lab scene: the start card, rooms and exits, the probe's jobs, props, alarms,
// the reactor, the HUD and its Inspector; then the rules they rest on (field rules, exits, alarms, sound synthesis).
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using WelraRel.LightsStudio;
using WelraRel.LightsStudio.Demo;
using Xunit;

/// <summary>
/// xUnit builds a new instance for every fact, so this constructor runs before each test and
/// Dispose after it; together they keep one test's static state out of the next.
/// </summary>
public sealed class LabTests : IDisposable
{
    /// <summary>
    /// The order matters: pipeline, player loop and the record of plays are all emptied and fresh
    /// devices made current before Boot, so the booted loop starts with nothing left over from an
    /// earlier test.
    /// </summary>
    public LabTests()
    {
        UniversalRenderPipeline.Clear();
        PlayerLoop.Reset();
        AudioSource.Plays.Clear();
        // A launch URL can carry a room (the room=5 test sets one); emptying it here and in
        // Dispose makes every other test start at the card.
        Application.absoluteURL = "";
        // New devices are made current so that no key or button left held by a failed test is
        // still down in this one.
        new Keyboard().MakeCurrent();
        new Mouse().MakeCurrent();
        PlayerLoop.Boot();
    }

    public void Dispose() => Application.absoluteURL = "";

    /// <summary>
    /// These read through LabGame.Instance each time, so they always follow the latest Build rather
    /// than holding an earlier game or HUD.
    /// </summary>
    static LabGame Game => LabGame.Instance;
    static LabHud Hud => Game.hud;
    static VisualElement Root => Hud.GetComponent<UIDocument>().rootVisualElement;

    /// <summary>Builds the lab as the example does, at 10 frames a second, and clicks a start card button (or none).</summary>
    static void Lab(string start = "Play")
    {
        // Build gets no arguments and SceneLoaded is called by hand, so the test drives the same
        // setup the example runs at start.
        LabScene.Build(new string[0]);
        PlayerLoop.SceneLoaded();
        // With a capture framerate of 10 each frame advances game time by exactly 0.1 s, so frame
        // counts below are times: 6 frames is 0.6 s, 20 frames is 2 s.
        Time.captureFramerate = 10;
        // One frame first so the HUD has built the start card before a button on it is looked for.
        Frames(1);
        // Passing null leaves the card up; a label that matches no button gives Find null and
        // Click then fails on it.
        if (start != null) Click(Find<Button>(b => b.text == start));
        // A further frame lets the game act on the click before the test reads any state.
        Frames(1);
    }

    /// <summary>
    /// Frames are run one at a time so each pass of the loop sees the input and time of a single
    /// frame.
    /// </summary>
    static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.Run(1); }

    /// <summary>
    /// The key is held for the given frames and then released with one extra frame, so the release
    /// is seen too; a default Press takes 2 frames, 0.2 s.
    /// </summary>
    static void Press(Key key, int frames = 1)
    {
        Keyboard.current.SetKey(key, true);
        Frames(frames);
        Keyboard.current.SetKey(key, false);
        Frames(1);
    }

    /// <summary>
    /// Returns the first element in query order that matches, or null when none does.
    /// </summary>
    static T Find<T>(Func<T, bool> match) where T : VisualElement => Root.Query<T>().ToList().FirstOrDefault(match);
    /// <summary>
    /// Reads the first Label with the class; the overload with an index picks a later one.
    /// </summary>
    static string Text(string className) => Root.Q<Label>(className: className).text;
    static void Click(VisualElement e) => e.SendEvent(new ClickEvent());
    /// <summary>
    /// Counts an element as shown unless its display style is None.
    /// </summary>
    static bool Shown(string className) => Root.Q(className: className).style.display != DisplayStyle.None;
    /// <summary>
    /// Every child of the toast list is cast to Label, so a child of another type would throw here.
    /// </summary>
    static List<string> Toasts() => Root.Q(className: "lab-toasts").Children().Select(t => ((Label)t).text).ToList();
    static bool Toasted(string part) => Toasts().Exists(t => t.Contains(part));
    /// <summary>
    /// Only one-shot plays count, by clip name and in order, since AudioSource.Plays was last
    /// cleared.
    /// </summary>
    static List<string> Heard() => AudioSource.Plays.Where(p => p.oneShot).Select(p => p.clip.name).ToList();
    /// <summary>
    /// Returns null for a room number that the game does not have.
    /// </summary>
    static LabRoom Room(int n) => Array.Find(Game.rooms, r => r.number == n);
    /// <summary>
    /// Inactive children are included; First throws if the room has no matching component.
    /// </summary>
    static T In<T>(int room, Func<T, bool> match = null) where T : Component =>
        Room(room).GetComponentsInChildren<T>(true).First(c => match == null || match(c));
    /// <summary>
    /// Positions are given in the room's own coordinates and turned into world space by the room;
    /// one frame then lets the game react to the new place.
    /// </summary>
    static void Stand(int room, Vector2 local) { Game.player.Place(Room(room).World(local)); Frames(1); }
    static Vector2 Local(int room, Component c) => Room(room).Local(c.transform.position);
    /// <summary>
    /// Opening a room is given 6 frames, 0.6 s, before the test checks that the game is now in it.
    /// </summary>
    static void Go(int room) { Game.Open(Room(room)); Frames(6); Assert.Equal(room, Game.Room.number); }

    /// <summary>
    /// The world point goes to screen space through the game's view; the button is then pressed and
    /// released over two frames, as a real click would be.
    /// </summary>
    static void ClickAt(Vector2 world, int button = 0)
    {
        Vector3 s = Game.view.WorldToScreenPoint(world);
        Mouse.current.SetPosition(new Vector2(s.x, s.y));
        Mouse.current.SetButton(button, true);
        Frames(1);
        Mouse.current.SetButton(button, false);
        Frames(1);
    }

    // ---- Start card, launch, rooms and exits

    [Fact]
    public void StartCard_TheStartKeyPlaysTheStory()
    {
        // With no button clicked the card stays up: the game is not playing and the HUD reports
        // the screen point as covered.
        Lab(null);
        Assert.False(Game.Playing);
        Assert.True(Hud.Covers(new Vector2(640, 360)));
        // Built again while the card is up: once the new card is down, the dropped one covers nothing.
        Hud.enabled = false;
        Hud.enabled = true;
        var at = Game.player.Position;
        // Holding D for 5 frames while the card is up must leave the probe where it was.
        Press(Key.D, 5);
        Assert.Equal(at, Game.player.Position);

        // Enter on the card starts the story: play begins, the first door stays shut and the
        // objective names the orange plate.
        Press(Key.Enter);
        Assert.False(Shown("lab-card"));
        Assert.True(Game.Playing);
        Assert.False(Game.Won);
        Assert.False(Game.DoorOpen("1-2"));
        Assert.True(Toasted("Find the three light cores"));
        Assert.Equal("Door locked: put something heavy on the orange plate.", Text("lab-objective"));
        Assert.False(Hud.Covers(new Vector2(640, 360)));
    }

    [Fact]
    public void StartCard_FreeModeOpensEveryDoor()
    {
        // Free mode both starts play and counts as won, with every door open from the start.
        Lab("Free mode");
        Assert.True(Game.Playing && Game.Won);
        Assert.True(Game.DoorOpen("1-2") && Game.DoorOpen("3-7"));
        Assert.True(Toasted("Free mode: every door is open."));
        Assert.StartsWith("The lab is lit.", Text("lab-objective"));
    }

    [Fact]
    public void LaunchIntoARoom_StartsFreeModeThereWithTheCardDown()
    {
        // The launch URL names room 5; after 6 more frames the game is there in free mode with the
        // card already down.
        Application.absoluteURL = "https://lab.example/play?room=5&x=1";
        Lab(null);
        Frames(6);
        Assert.Equal(5, Game.Room.number);
        Assert.True(Game.Playing && Game.Won);
        Assert.False(Shown("lab-card"));
        Assert.False(Hud.Covers(new Vector2(640, 360)));
        Assert.Equal("Security", Text("lab-bar-title"));
    }

    [Fact]
    public void Walking_ThroughAnExitEntersTheNextRoom()
    {
        Lab("Free mode");
        // The probe starts at local x 6.5 and D is held until it passes x 8.1 or 30 frames (3 s)
        // go by.
        Stand(1, new Vector2(6.5f, 0.5f));
        Keyboard.current.SetKey(Key.D, true);
        for (int i = 0; i < 30 && Room(1).Local(Game.player.Position).x < 8.1f; i++) Frames(1);
        Keyboard.current.SetKey(Key.D, false);
        Assert.True(Game.player.Position.x > 7.5f);
        Frames(6);
        Assert.Equal(2, Game.Room.number);
        Assert.False(Room(1).gameObject.activeSelf);
        // After the 6 frames of the crossing, room 1 is inactive and the view sits at (20, 0,
        // -10), the place it also takes for room 2 in the shake test.
        Assert.Equal(new Vector3(20f, 0f, -10f), Game.view.transform.position);
        var arrived = Room(2).Local(Game.player.Position);
        // Leaving east at y 0.5, the probe arrives at local x -7.3 in room 2 with its y kept at
        // 0.5.
        Assert.Equal(-7.3f, arrived.x, 2);
        Assert.Equal(0.5f, arrived.y, 1);
        Assert.Equal("Workshop", Text("lab-bar-title"));
        Assert.Contains("Room", Heard());
    }

    [Fact]
    public void Exits_CrossOnlyPastTheWallAndWithinTheDoorway()
    {
        Lab("Free mode");
        // At local (8.05, 0) the probe is not yet far enough past the wall, so no crossing
        // happens.
        Stand(1, new Vector2(8.05f, 0f));
        Frames(4);
        Assert.Equal(1, Game.Room.number);
        // At (8.9, 1.3) it is past the wall but outside the doorway along it, so still no
        // crossing.
        Stand(1, new Vector2(8.9f, 1.3f));
        Frames(4);
        Assert.Equal(1, Game.Room.number);
        // At (8.3, -0.8) it is both past the wall and inside the doorway, so it crosses and keeps
        // y -0.8; the doorway reaches at least 0.8 from its middle but not 1.3.
        Stand(1, new Vector2(8.3f, -0.8f));
        Frames(6);
        Assert.Equal(2, Game.Room.number);
        Assert.Equal(-0.8f, Room(2).Local(Game.player.Position).y, 2);

        // North: the coordinate along the wall is x, and the probe lands above the far room's south wall.
        Stand(2, new Vector2(0.5f, 4.65f));
        Frames(6);
        // From room 2's north exit at x 0.5, the probe arrives in room 4 at x 0.5 and y -3.8.
        Assert.Equal(4, Game.Room.number);
        var arrived = Room(4).Local(Game.player.Position);
        Assert.Equal(0.5f, arrived.x, 2);
        Assert.Equal(-3.8f, arrived.y, 2);
    }

    // ---- The probe: lamp, use, carry

    [Fact]
    public void Lamp_FTurnsTheProbeLightOffAndOn()
    {
        // The probe starts with its light on and is revealed; F turns both off, toasts and plays
        // Switch, and a second F turns the lamp on again.
        Lab();
        Assert.True(Game.player.LightOn && Game.player.Revealed);
        Press(Key.F);
        Assert.False(Game.player.LightOn);
        Assert.False(Game.player.Revealed);
        Assert.True(Toasted("Probe light off"));
        Assert.Contains("Switch", Heard());
        Press(Key.F);
        Assert.True(Game.player.lamp.enabled);
    }

    [Fact]
    public void Use_WithNothingInReachOnlyAnswersLow()
    {
        // E with nothing in reach plays Low alone and leaves the probe carrying nothing.
        Lab();
        Press(Key.E);
        Assert.Equal(new[] { "Low" }, Heard());
        Assert.Null(Game.player.Carried);
    }

    [Fact]
    public void Carry_PicksUpTheCrateAndPutsItDownBelowTheProbe()
    {
        Lab();
        var crate = In<LabCarry>(1);
        // A custom sorting layer is set first so that the put-down check can show the layer is
        // kept while the order returns.
        crate.sprite.sortingLayerID = 7;
        // Standing 0.8 below the crate puts it in reach, and the hint offers to pick it up.
        Stand(1, Local(1, crate) + new Vector2(0f, -0.8f));
        Assert.Equal("E  pick up", Text("lab-hint"));
        Press(Key.E);
        Assert.Same(crate, Game.player.Carried);
        Assert.Same(Game.player.transform, crate.transform.parent);
        // While carried the crate is a child of the probe, its body is not simulated and it draws
        // at CarriedOrder.
        Assert.False(crate.GetComponent<Rigidbody2D>().simulated);
        Assert.Equal(LabCarry.CarriedOrder, crate.sprite.sortingOrder);
        Assert.Equal("E  put it down", Text("lab-hint"));
        Assert.Contains("Chime", Heard());

        // Put down with the probe at local (0, 1), the crate lands near (0, 0.3), back under the
        // room, simulated again, with order 20 and layer 7 kept.
        Stand(1, new Vector2(0f, 1f));
        Press(Key.E);
        Assert.Null(Game.player.Carried);
        Assert.Same(Room(1).transform, crate.transform.parent);
        Assert.True(crate.GetComponent<Rigidbody2D>().simulated);
        Assert.Equal((20, 7), (crate.sprite.sortingOrder, crate.sprite.sortingLayerID));
        Assert.Equal(0f, Local(1, crate).x, 1);
        Assert.Equal(0.3f, Local(1, crate).y, 1);
    }

    [Fact]
    public void Bump_AHardKnockThudsAndASoftOneDoesNot()
    {
        Lab();
        var crate = In<LabCarry>(1);
        var body = crate.GetComponent<Rigidbody2D>();
        // The probe stands 0.9 to the right while the crate is pushed at 0.6 toward it: this knock
        // is soft and plays no Thud.
        Stand(1, Local(1, crate) + new Vector2(0.9f, 0f));
        body.linearVelocity = new Vector2(0.6f, 0f);
        Frames(4);
        Assert.DoesNotContain("Thud", Heard());
        Stand(1, Local(1, crate) + new Vector2(1.5f, 0f));
        // A push at 8 makes a hard knock; Single asserts exactly one Thud was played, at pitch
        // 1.1.
        body.linearVelocity = new Vector2(8f, 0f);
        Frames(3);
        var thud = AudioSource.Plays.Single(p => p.clip.name == "Thud");
        Assert.Equal(1.1f, thud.pitch, 3);
    }

    // ---- Plate and door, sensor

    [Fact]
    public void Plate_HeldByAHeavyBodyOpensItsDoor()
    {
        Lab();
        var crate = In<LabCarry>(1);
        var plate = In<LabPlate>(1);
        var door = In<LabDoor>(1);
        var closed = door.transform.localPosition;
        var body = crate.GetComponent<Rigidbody2D>();

        // At mass 0.3 the crate sits on the plate but is too light, so the door stays shut.
        body.mass = 0.3f;
        crate.transform.position = plate.transform.position;
        Frames(2);
        Assert.False(Game.DoorOpen("1-2"));

        // At mass 2 the same crate holds the plate: the door opens, the plate shows its on sprite
        // and Thud and Whoosh play.
        body.mass = 2f;
        Frames(2);
        Assert.True(Game.DoorOpen("1-2"));
        Assert.Same(plate.states.on, plate.states.target.sprite);
        Assert.Contains("Thud", Heard());
        Assert.Contains("Whoosh", Heard());
        Frames(6);
        Assert.False(door.blocker.enabled);
        Assert.False(door.occluder.enabled);
        // After 6 more frames the door has slid by its slide vector, its blocker and occluder are
        // off and its signal is green.
        Assert.True(Vector3.Distance(closed + (Vector3)door.slide, door.transform.localPosition) < 1e-4f);
        Assert.Equal(new Color(0.35f, 1f, 0.45f), door.signal.color);
        Assert.StartsWith("Light cores in the reactor: 0 of 3.", Text("lab-objective"));

        AudioSource.Plays.Clear();
        // Moving the crate 3 units off the plate shuts the door again with a Click, the blocker
        // back on and the door at its closed place.
        crate.transform.position += new Vector3(3f, 0f, 0f);
        Frames(6);
        Assert.False(Game.DoorOpen("1-2"));
        Assert.Contains("Click", Heard());
        Assert.True(door.blocker.enabled);
        Assert.Equal(closed, door.transform.localPosition);
    }

    [Fact]
    public void Door_ShutStopsTheProbeAsWallsStopTheCrate_TheCrateOnThePlateLetsItPass()
    {
        Lab();
        var crate = In<LabCarry>(1);
        // The crate is placed at local y 3.5 and thrown up at 8 units a second; the wall holds it
        // between 3.9 and about 4.0.
        crate.transform.position = Room(1).World(new Vector2(0f, 3.5f));
        crate.GetComponent<Rigidbody2D>().linearVelocity = new Vector2(0f, 8f);
        Frames(3);
        Assert.InRange(Local(1, crate).y, 3.9f, 4.001f);

        // Walking east into the shut door, the probe stops at local x 7.7 with no x velocity and
        // stays in room 1.
        Stand(1, new Vector2(6f, 0f));
        Keyboard.current.SetKey(Key.D, true);
        Frames(20);
        Assert.Equal(1, Game.Room.number);
        Assert.Equal(7.7f, Local(1, Game.player).x, 2);
        Assert.Equal(0f, Game.player.GetComponent<Rigidbody2D>().linearVelocity.x, 3);

        // With the crate put on the plate, D is still held and the loop waits up to 30 frames for
        // the probe to reach room 2.
        crate.transform.position = In<LabPlate>(1).transform.position;
        for (int i = 0; i < 30 && Game.Room.number == 1; i++) Frames(1);
        Keyboard.current.SetKey(Key.D, false);
        Assert.Equal(2, Game.Room.number);
    }

    [Fact]
    public void Sensor_OnLitOpensTheReactorDoorOnce()
    {
        Lab();
        Go(3);
        var sensor = In<LabSensor>(3);
        // One frame after arriving, the glow's intensity is read as the base it must settle back
        // to later.
        Frames(1);
        float glowBase = sensor.glow.intensity;
        Assert.Contains("LIGHT SENSOR · light 0% · shine your lamp on it (F)", Root.Query<Label>(className: "lab-tag").ToList().Select(l => l.text));
        Assert.StartsWith("Light the sensor", Text("lab-objective"));

        // onLit is invoked directly, so the test does not depend on aiming the lamp.
        sensor.probe.onLit.Invoke();
        Assert.True(Game.DoorOpen("3-7"));
        Assert.Contains("Chime", Heard());
        // The sensor's flash is a Flash light of range 16; the first reactor core uses range 12.
        Assert.Contains(16f, Game.GetComponentsInChildren<StudioLight>(true).Where(l => l.name == "Flash").Select(l => l.range));
        // A second onLit must change nothing: Single shows the sensor toast was given only once.
        sensor.probe.onLit.Invoke();
        Frames(2);
        Assert.Single(Toasts(), t => t.StartsWith("The sensor is lit"));
        Assert.Contains("LIGHT SENSOR · lit, door open", Root.Query<Label>(className: "lab-tag").ToList().Select(l => l.text));
        Assert.Same(sensor.states.on, sensor.states.target.sprite);
        Assert.Equal(0.45f, sensor.glow.color.r, 3);
        // Left mid-burst and entered again, the glow settles back to its own base.
        Go(1);
        Go(3);
        Frames(100);
        Assert.Equal(glowBase, sensor.glow.intensity, 3);
    }

    // ---- Security: camera, laser, hiding, the alarm

    [Fact]
    public void SecurityCamera_SeesTheLampButNotInTheOrbsDark()
    {
        Lab();
        Go(5);
        // A sweep of 0 holds the camera still, and 25 frames (2.5 s) let it settle before the
        // probe steps in.
        In<LabSecurityCamera>(5).sweep = 0f;
        Frames(25);
        // At (-2.5, -1.5) the probe is inside the orb's dark, so the camera does not see its light
        // and the tag says it is hidden.
        Stand(5, new Vector2(-2.5f, -1.5f));
        Frames(3);
        Assert.DoesNotContain("Alarm", Heard());
        Assert.Contains("HIDDEN · the orb's dark covers your light", Root.Query<Label>(className: "lab-tag").ToList().Select(l => l.text));

        // At (-2, 0) the probe is out of the dark: the alarm plays and 8 frames later the probe is
        // back at the room's spawn.
        Stand(5, new Vector2(-2f, 0f));
        Assert.Contains("Alarm", Heard());
        Assert.True(Toasted("A camera saw your light!"));
        Frames(8);
        Assert.Equal(Room(5).World(Room(5).spawn), Game.player.Position);

        // With the lamp off the probe stands in the same place for 30 frames; by then more than 2
        // s have passed since the first alarm, so the single Alarm shows the dark probe was not
        // seen rather than that a repeat was dropped.
        Press(Key.F);
        Stand(5, new Vector2(-2f, 0f));
        Frames(30);
        Assert.Single(Heard(), s => s == "Alarm");
    }

    [Fact]
    public void SecurityRoom_TheConeLightsWhatTheCameraSeesAndTheOrbsLightIsNegative()
    {
        Lab();
        Go(5);
        var eye = In<LabSecurityCamera>(5);
        Frames(5);
        // The cone light's up points along the camera's down within 0.1 degree, so the lit cone
        // matches where the camera looks.
        Assert.True(Vector2.Angle(In<StudioLight>(5, l => l.name == "Camera Cone").transform.up, eye.transform.rotation * Vector2.down) < 0.1f);

        // Clicking the orb opens the Inspector on it, showing a negative light of intensity 2.
        ClickAt(In<LabDarkness>(5).transform.position);
        Assert.Equal("Shadow Orb", Text("sg-title", 0));
        Assert.True(Find<Toggle>(t => t.label == "Negative").value);
        Assert.Equal(2f, Find<Slider>(s => s.label == "Intensity").value);
    }

    [Fact]
    public void Laser_CatchesOnlyARevealedProbe()
    {
        Lab();
        Go(5);
        // The camera is disabled so that only the laser can raise an alarm here.
        In<LabSecurityCamera>(5).enabled = false;
        Press(Key.F);
        // With the lamp off the probe stands in the laser at (3.1, -1) for 2 frames without an
        // alarm; turning the lamp on is enough to be caught.
        Stand(5, new Vector2(3.1f, -1f));
        Frames(2);
        Assert.DoesNotContain("Alarm", Heard());

        Press(Key.F);
        Assert.Contains("Alarm", Heard());
        Assert.True(Toasted("The laser caught your light!"));
    }

    [Fact]
    public void Alarm_WithinTwoSecondsOfTheLastIsDropped()
    {
        Lab();
        // The second alarm comes at once and is dropped; after 19 frames (1.9 s) the third is
        // still within 2 s and dropped too; 2 more frames make 2.1 s, so the fourth is shown.
        Game.Alarm("first");
        Game.Alarm("second");
        Frames(19);
        Game.Alarm("third");
        Assert.True(Toasted("first"));
        Assert.False(Toasted("second") || Toasted("third"));
        Frames(2);
        Game.Alarm("fourth");
        Assert.True(Toasted("fourth"));
    }

    [Fact]
    public void Shake_ARoomEnteredMidShakeKeepsTheCameraOnIt()
    {
        Lab();
        LabFeedback.Shake(0.2f, 1f);
        Frames(2);
        Go(2);
        // 15 frames after entering room 2 mid-shake, the view rests at room 2's place (20, 0, -10)
        // and not where the shake began.
        Frames(15);
        Assert.True(Vector3.Distance(new Vector3(20f, 0f, -10f), Game.view.transform.position) < 1e-4f);
    }

    // ---- The reactor

    [Fact]
    public void Reactor_ThreeCoresInTheSocketsStartIt()
    {
        Lab();
        var sockets = Room(7).GetComponentsInChildren<LabSocket>(true);
        var lights = Game.reactorLights;
        int i = 0;
        // Rooms 2, 4 and 6 each hold one core; each is carried to the next socket in room 7, in
        // the order GetComponentsInChildren returns them.
        foreach (int room in new[] { 2, 4, 6 })
        {
            Go(room);
            var core = In<LabCarry>(room, c => c.isCore);
            Stand(room, Local(room, core) + new Vector2(0f, -1f));
            Press(Key.E);
            Assert.Same(core, Game.player.Carried);
            // Carrying a core makes the probe glow.
            Assert.True(Game.player.Glows);
            Go(7);
            Stand(7, Local(7, sockets[i]) + new Vector2(0f, -1f));
            Assert.Equal("E  insert the core", Text("lab-hint"));
            Press(Key.E);
            Assert.True(sockets[i].Filled);
            Assert.Same(sockets[i].transform, core.transform.parent);
            // An inserted core becomes a child of its socket and its carry component is disabled,
            // so it cannot be picked up again.
            Assert.False(core.enabled);
            Assert.Null(Game.player.Carried);
            i++;
            if (i == 1)
            {
                Assert.True(Toasted("Core in place: 1 of 3."));
                Assert.Contains(12f, Game.GetComponentsInChildren<StudioLight>(true).Where(l => l.name == "Flash").Select(l => l.range));
            }
        }
        // After the third core the reactor is won: Big plays, every reactor light is on at 3.2,
        // the glow turns white and the spinner has turned.
        Assert.True(Game.Won);
        Assert.True(Toasted("The reactor is running"));
        Assert.Contains("Big", Heard());
        Assert.All(lights, l => Assert.True(l.enabled && Mathf.Approximately(l.intensity, 3.2f)));
        Assert.Equal(Color.white, Game.reactorGlow.color);
        Assert.NotEqual(0f, In<LabSpin>(7).transform.eulerAngles.z);
    }

    // ---- Props

    [Fact]
    public void Workshop_LeverStripAndMoodsAnswerE()
    {
        Lab();
        Go(2);
        var lever = In<LabLever>(2);
        // The lever hint shows from 1 below; each E toggles the lever's first flicker, off and
        // then on again.
        Stand(2, Local(2, lever) + new Vector2(0f, -1f));
        Assert.Equal("E  pull the lever", Text("lab-hint"));
        Press(Key.E);
        Assert.False(lever.flickers[0].enabled);
        Assert.True(Toasted("Lever pulled"));
        Assert.Contains("Click", Heard());
        Press(Key.E);
        Assert.True(lever.flickers[0].enabled);

        var strip = In<LabSwitches>(2);
        Stand(2, Local(2, strip) + new Vector2(0f, -1f));
        // The strip turns every one of its lights off on a single E.
        Press(Key.E);
        Assert.All(strip.lights, l => Assert.False(l.enabled));
        Assert.True(Toasted("Lamps off"));

        var moods = In<LabMoods>(2);
        // The moods panel is reached from 1 above, not below; one E moves the room to the second
        // look, Dusk.
        Stand(2, Local(2, moods) + new Vector2(0f, 1f));
        Press(Key.E);
        Assert.Same(moods.looks[1], Room(2).look.sharedProfile);
        Assert.True(Toasted("Look: Dusk."));
    }

    [Fact]
    public void Courtyard_SundialTurnsTheDayAndThePostShadowFollows()
    {
        Lab();
        Go(4);
        var dial = In<LabSundial>(4);
        float sun = dial.day.sun.intensity;
        Stand(4, Local(4, dial) + new Vector2(0f, -1f));
        // One E on the sundial sets the day's time to 0.425, toasts 10:00 and changes the sun's
        // intensity.
        Press(Key.E);
        Assert.Equal(0.425f, dial.day.time, 3);
        Assert.True(Toasted("10:00 in the courtyard."));
        Assert.NotEqual(sun, dial.day.sun.intensity);

        var post = In<LabPostShadow>(4);
        Vector2 cast = post.head.Cast;
        // The inset is the distance from a square's centre to its edge along the cast: with
        // headHalf 0.5, a cast of (3, 0) gives 0.5·3/3 = 0.5, and (1, 1) gives 0.5·1.414/1 ≈ 0.71;
        // a cast under 0.0001 long gives 0.
        float inset = cast.magnitude > 0.0001f ? post.headHalf * cast.magnitude / Mathf.Max(Mathf.Abs(cast.x), Mathf.Abs(cast.y)) : 0f;
        Assert.Equal(post.head.height, post.pole.height);
        // The pole shadow shares the head's height and reaches the cast length less that inset,
        // never below 0.
        Assert.Equal(Mathf.Max(cast.magnitude - inset, 0f), post.pole.maxLength, 4);
    }

    [Fact]
    public void SparkRoom_SparksUpToTheCapThenClearAndTheGridCarves()
    {
        Lab();
        Go(6);
        var spawner = In<LabSpawner>(6);
        Stand(6, Local(6, spawner) + new Vector2(0f, -1f));
        // Each E adds 10 sparks, each a child of the room, up to 30; the fourth E clears them all.
        Press(Key.E);
        Assert.Equal(10, spawner.Count);
        Assert.Equal(10, Room(6).GetComponentsInChildren<LabSpark>().Length);
        Assert.True(Toasted("10 sparks, each a 2D Lights Studio light."));
        Press(Key.E);
        Press(Key.E);
        Assert.Equal(30, spawner.Count);
        Press(Key.E);
        Assert.Equal(0, spawner.Count);
        Assert.True(Toasted("Sparks cleared."));

        var grid = In<LabPaintGrid>(6);
        var cell = grid.cells[4];
        // A click on cell 4 removes its block with a Click; a second click 0.3 off its centre,
        // still on the cell, puts the block back.
        ClickAt((Vector2)grid.transform.position + cell.at);
        Assert.False(cell.block.activeSelf);
        Assert.Contains("Click", Heard());
        ClickAt((Vector2)grid.transform.position + cell.at + new Vector2(0.3f, 0.3f));
        Assert.True(cell.block.activeSelf);
    }

    // ---- HUD: panels, Studio on/off, Inspector

    [Fact]
    public void Panels_MapHelpAndSettingsPauseAndTheMapTravels()
    {
        Lab();
        // Visiting room 2 unlocks its map entry; room 3 has not been visited, so its button is
        // disabled and a click on it leaves the probe in room 1.
        Go(2);
        Go(1);
        Press(Key.M);
        Assert.True(Shown("lab-panel"));
        Assert.False(Game.Playing);
        Assert.Equal("Map and Codex", Text("sg-title", 1));
        var locked = Find<Button>(b => b.text == "3  Sensor Hall");
        Assert.False(locked.enabledSelf);
        Click(locked);
        Frames(6);
        Assert.Equal(1, Game.Room.number);
        // Travelling from the map closes the panel and resumes play.
        Click(Find<Button>(b => b.text == "2  Workshop"));
        Frames(6);
        Assert.Equal(2, Game.Room.number);
        Assert.False(Shown("lab-panel"));
        Assert.True(Game.Playing);

        Press(Key.H);
        Assert.Equal("Help", Text("sg-title", 1));
        // The first Escape closes Help; with no panel open, the second opens Settings.
        Press(Key.Escape);
        Assert.False(Shown("lab-panel"));
        Press(Key.Escape);
        Assert.Equal("Settings", Text("sg-title", 1));
        Assert.Equal("Screen", Find<PopupField<string>>(p => p.label == "Compose").value);
        Assert.Equal("Realtime", Find<PopupField<string>>(p => p.label == "Lighting").value);
        // Choosing Baked in the Lighting popup writes straight to the feature.
        Find<PopupField<string>>(p => p.label == "Lighting").value = "Baked";
        Assert.Equal(StudioLighting.Baked, StudioFeature.Find().lighting);
        Press(Key.Escape);
        Assert.True(Game.Playing);
    }

    /// <summary>Gives the example a line of standard input for a command of Program.Commands; returns what it printed.</summary>
    static string Say(string line)
    {
        // Console output is redirected to a string for the command and restored in finally, even
        // when the command throws.
        var was = Console.Out;
        var said = new System.IO.StringWriter();
        Console.SetOut(said);
        // Words are split on spaces with empty ones dropped, so "4 Courtyard" and "4  Courtyard"
        // give the same words; the first word picks the command and the whole array, command
        // included, is passed to it; an empty line has no first word and throws.
        try { var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); Program.Commands[w[0]](w); }
        finally { Console.SetOut(was); }
        return said.ToString();
    }

    [Fact]
    public void Commands_ClickAndSetReachTheCardMapSettingsAndInspector_AndAnswerWhatTheyCannotTake()
    {
        Lab(null);
        // A label of several words, such as Free mode, is clicked the same way the button would
        // be.
        Say("click Free mode");
        Assert.True(Game.Playing && Game.Won);
        Press(Key.M);
        Say("click 4 Courtyard");
        Frames(6);
        Assert.Equal(4, Game.Room.number);

        Press(Key.Escape);
        Say("set Lighting = Baked");
        Assert.Equal(StudioLighting.Baked, StudioFeature.Find().lighting);
        // A Settings toggle is set by its full label with false, switching the feature off.
        Say("set 2D Lights Studio on (Q) = false");
        Assert.False(StudioFeature.Find().isActive);
        // A value the field cannot take is answered with output starting "? ", and the setting
        // keeps its value: Quality stays High.
        Assert.StartsWith("? ", Say("set Probe light (F) = yes"));
        Assert.StartsWith("? ", Say("set Quality = Cinema"));
        Assert.Equal(StudioQuality.High, StudioFeature.Find().quality);
        // The × button closes the Settings panel.
        Say("click ×");
        Assert.False(Shown("lab-panel"));

        // L opens the room's lighting in the Inspector, still in room 4, where the time is then
        // set to 0.75; a word such as dusk is answered with "? ".
        Press(Key.L);
        Say("set Time Of Day = 0.75");
        Assert.Equal(0.75f, In<StudioDayNight>(4).time);
        Assert.StartsWith("? ", Say("set Time Of Day = dusk"));
        Assert.StartsWith("? ", Say("promo"));
    }

    /// <summary>
    /// Index 0 is the Inspector's title and index 1 the panel's in the tests here; an index past
    /// the list throws.
    /// </summary>
    static string Text(string className, int nth) => Root.Query<Label>(className: className).ToList()[nth].text;

    [Fact]
    public void Studio_QSwitchesTheFeatureAndCHoldsItOff()
    {
        Lab();
        var feature = StudioFeature.Find();
        Assert.Equal(StudioCompose.Screen, feature.compose);
        Assert.Equal(StudioLighting.Realtime, feature.lighting);
        // Q switches the feature off, shows the studio-off badge, toasts and plays Low; a second Q
        // turns it on with Switch.
        Press(Key.Q);
        Assert.False(feature.isActive);
        Assert.True(Shown("lab-studio-off"));
        Assert.True(Toasted("2D Lights Studio off"));
        Assert.Contains("Low", Heard());
        Press(Key.Q);
        Assert.True(feature.isActive);
        Assert.Contains("Switch", Heard());

        // Holding C keeps the feature off only while C is down; one frame after release it is on
        // again.
        Keyboard.current.SetKey(Key.C, true);
        Frames(2);
        Assert.False(feature.isActive);
        Keyboard.current.SetKey(Key.C, false);
        Frames(1);
        Assert.True(feature.isActive);

        // Going away, the HUD and the game put the feature back as they found it.
        Press(Key.Q);
        feature.lighting = StudioLighting.Hybrid;
        Hud.enabled = false;
        Game.enabled = false;
        Assert.True(feature.isActive);
        Assert.Equal(StudioLighting.Realtime, feature.lighting);
    }

    [Fact]
    public void Inspector_AClickShowsTheThingsStudioComponentsAndDrags()
    {
        Lab();
        var crate = In<LabCarry>(1);
        // A click 0.2 off the crate's centre still selects it and lists its Studio Occluder, but a
        // click adds no joint.
        ClickAt(crate.transform.position + new Vector3(0.2f, 0f));
        Assert.True(Shown("lab-inspector"));
        Assert.Equal("Crate", Text("sg-title", 0));
        Assert.Contains(Root.Query<Label>().ToList(), l => l.text == "Studio Occluder");
        Assert.Null(crate.GetComponent<TargetJoint2D>());

        // Holding the button on the crate adds a TargetJoint2D of maxForce 120 to drag it; 2
        // frames after release the joint is gone.
        Vector3 s = Game.view.WorldToScreenPoint(crate.transform.position);
        Mouse.current.SetPosition(new Vector2(s.x, s.y));
        Mouse.current.SetButton(0, true);
        Frames(1);
        var joint = crate.GetComponent<TargetJoint2D>();
        Assert.NotNull(joint);
        Assert.Equal(120f, joint.maxForce);
        Mouse.current.SetButton(0, false);
        Frames(2);
        Assert.Null(crate.GetComponent<TargetJoint2D>());

        // A click over the Inspector never reaches the room; a right click on the floor shows the room's lighting.
        ClickAt(Game.view.ScreenToWorldPoint(new Vector3(1100f, 300f, 10f)));
        Assert.Equal("Crate", Text("sg-title", 0));
        // Button 1 is a right click; on empty floor it switches the Inspector to the room's
        // lighting.
        ClickAt(Room(1).World(new Vector2(-6f, -3f)), 1);
        Assert.Equal("Room Lighting", Text("sg-title", 0));
    }

    [Fact]
    public void Inspector_RoomLightingGreysFieldsThatDoNothingAndSaysWhy()
    {
        Lab();
        Go(4);
        Press(Key.L);
        Assert.Equal("Room Lighting", Text("sg-title", 0));
        Assert.Contains(Root.Query<Label>().ToList(), l => l.text == "Sun · Studio Light");
        var day = In<StudioDayNight>(4);
        // Moving the Time Of Day slider writes the day's time at once.
        Find<Slider>(s => s.label == "Time Of Day").value = 0.5f;
        Assert.Equal(0.5f, day.time);

        var ppu = Find<Slider>(s => s.label == "Pixels Per Unit");
        Assert.False(ppu.enabledSelf);
        // Entering the field's row shows its hint, whose first line says why the field has no
        // effect now.
        ppu.parent.SendEvent(new PointerEnterEvent());
        Assert.Equal("<b>No effect now.</b> It works in the Pixel Art view: this room's View is HD.",
            Text("lab-field-hint").Split('\n')[0]);
        Assert.False(Find<Slider>(s => s.label == "Exposure").enabledSelf);

        // Switching the View to PixelArt and waiting 15 frames enables Pixels Per Unit and greys
        // Light Map Density.
        Find<PopupField<string>>(p => p.label == "View").value = "PixelArt";
        Frames(15);
        Assert.True(ppu.enabledSelf);
        Assert.False(Find<Slider>(s => s.label == "Light Map Density").enabledSelf);

        // Every room has a Bake Area: under Baked lighting the bake holds the bounced light.
        Assert.True(Find<Slider>(s => s.label == "Bounce").enabledSelf);
        // Under Baked lighting, 15 frames later Bounce is greyed.
        StudioFeature.Find().lighting = StudioLighting.Baked;
        Frames(15);
        Assert.False(Find<Slider>(s => s.label == "Bounce").enabledSelf);
    }

    // ---- Rules

    [Fact]
    public void FieldRules_Lights()
    {
        var sun = new GameObject("Sun").AddComponent<StudioLight>();
        sun.type = StudioLightType.Directional;
        var lamp = new GameObject("Lamp").AddComponent<StudioLight>();
        lamp.shape = StudioLightShape.Rectangle;
        lamp.tracedShadows = false;
        // Why returns null when a field has an effect now, and otherwise a sentence saying why
        // not; the third argument is a look, or the room whose look is asked about.
        Assert.Equal("A Directional light shines the same everywhere: it has no place, range or shape.", LabFieldRules.Why(sun, "range", null));
        Assert.Null(LabFieldRules.Why(sun, "elevation", null));
        Assert.Equal("Elevation is the sun's: this light's Type is Point.", LabFieldRules.Why(lamp, "elevation", null));
        Assert.Equal("Radius is for the Circle and Line shape: this light's Shape is Rectangle.", LabFieldRules.Why(lamp, "radius", null));
        Assert.Null(LabFieldRules.Why(lamp, "size", null));
        Assert.Equal("Height is read by traced lights: this light's Traced Shadows is off.", LabFieldRules.Why(lamp, "height", null));
        Assert.Null(LabFieldRules.Why(lamp, "cascadeQuality", null));
        Assert.Equal("This light has no Cookie.", LabFieldRules.Why(sun, "cookieSize", null));

        // Turning traced shadows on makes Height count; a Shadow Strength of 1 makes Shadow Color
        // pointless, and Cascade Quality becomes greyed.
        lamp.tracedShadows = true;
        lamp.shadowStrength = 1f;
        Assert.Null(LabFieldRules.Why(lamp, "height", null));
        Assert.Equal("Shadow Strength is 1: the shadow is fully dark and shows no colour.", LabFieldRules.Why(lamp, "shadowColor", null));
        Assert.NotNull(LabFieldRules.Why(lamp, "cascadeQuality", null));
        Assert.Equal("It is for lamps: the sun lights surfaces by the Look's settings.", LabFieldRules.Why(sun, "surfaceReach", null));

        var look = ScriptableObject.CreateInstance<StudioLook>();
        // A default look greys Anchor; overriding its camera to ThreeQuarter makes Anchor count.
        Assert.NotNull(LabFieldRules.Why(lamp, "anchor", look));
        look.camera.Override(StudioCamera.ThreeQuarter);
        Assert.Null(LabFieldRules.Why(lamp, "anchor", look));
    }

    [Fact]
    public void FieldRules_EmittersAndOtherComponents()
    {
        var glow = new GameObject("Glow");
        glow.AddComponent<SpriteRenderer>();
        var emitter = glow.AddComponent<StudioEmitter>();
        // An emitter's Shadow Strength is greyed with no feature and with a new feature alike;
        // only EachAlone emitter solving makes it count.
        Assert.NotNull(LabFieldRules.Why(emitter, "shadowStrength", null));
        var feature = Program.AddFeature();
        Assert.NotNull(LabFieldRules.Why(emitter, "shadowStrength", null));
        feature.emitters = StudioEmitterSolve.EachAlone;
        Assert.Null(LabFieldRules.Why(emitter, "shadowStrength", null));

        var flicker = new GameObject("Tube").AddComponent<StudioFlicker>();
        // With the Cycle pattern, Amount is greyed and Period counts.
        flicker.pattern = StudioFlickerPattern.Cycle;
        Assert.NotNull(LabFieldRules.Why(flicker, "amount", null));
        Assert.Null(LabFieldRules.Why(flicker, "period", null));
        var shadow = new GameObject("Post").AddComponent<StudioDropShadow>();
        Assert.Null(LabFieldRules.Why(shadow, "offset", null));
        // A drop shadow with no From light greys Max Length; once From is set, Offset becomes
        // greyed instead.
        Assert.Equal("It is for a shadow cast from a light: From is empty.", LabFieldRules.Why(shadow, "maxLength", null));
        shadow.from = new GameObject("Sun").AddComponent<StudioLight>();
        Assert.NotNull(LabFieldRules.Why(shadow, "offset", null));
    }

    [Fact]
    public void FieldRules_LookFollowsViewDayNightBakeAndFeature()
    {
        var look = ScriptableObject.CreateInstance<StudioLook>();
        var room = new GameObject("Room").AddComponent<LabRoom>();
        // A new room is HD, so Dither is greyed; Contact Reach waits on a nonzero Contact Shade.
        Assert.Null(LabFieldRules.Why(look, "normalHeight", room));
        Assert.Equal("It works in the Pixel Art view: this room's View is HD.", LabFieldRules.Why(look, "dither", room));
        Assert.Null(LabFieldRules.Why(look, "lightMapDensity", room));
        Assert.Equal("Contact Shade is 0: raise it first.", LabFieldRules.Why(look, "contactReach", room));
        Assert.Null(LabFieldRules.Why(look, "bounce", room));

        var feature = Program.AddFeature();
        // With normal maps off in the feature, Normal Height is greyed.
        feature.normalMaps = false;
        Assert.NotNull(LabFieldRules.Why(look, "normalHeight", room));
        // The bake area is inactive yet still counts as the room's; Sky Height is live under the
        // default lighting and greyed under Hybrid.
        var bake = new GameObject("Bake");
        bake.SetActive(false);
        bake.AddComponent<StudioBakeArea>();
        bake.transform.SetParent(room.transform, false);
        Assert.Null(LabFieldRules.Why(look, "skyHeight", room));
        feature.lighting = StudioLighting.Hybrid;
        Assert.StartsWith("This room's sky and bounced light are baked, and Lighting is Hybrid", LabFieldRules.Why(look, "skyHeight", room));
        Assert.Null(LabFieldRules.Why(look, "exposure", room));

        // An inactive Day Night child also counts: it then sets both Sky and Exposure.
        var day = new GameObject("Day");
        day.SetActive(false);
        day.AddComponent<StudioDayNight>();
        day.transform.SetParent(room.transform, false);
        Assert.StartsWith("Studio Day Night sets it", LabFieldRules.Why(look, "sky", room));
        Assert.StartsWith("Studio Day Night sets it", LabFieldRules.Why(look, "exposure", room));
    }

    [Fact]
    public void Sounds_TheLabPlaysItsClipsAndTheRoomsAmbience()
    {
        Lab();
        // Play uses the given pitch and a volume of 0.5.
        LabFeedback.Play(LabFeedback.Sound.Chime, 1.2f);
        var last = AudioSource.Plays[^1];
        Assert.Equal("Chime", last.clip.name);
        Assert.Equal(1.2f, last.pitch);
        Assert.Equal(0.5f, last.volume);
        // The ambience is the last looping play that is not one-shot, leaving Roll out; room 1
        // hums and room 4 plays Wind at 0.25.
        var ambience = AudioSource.Plays.Last(p => !p.oneShot && p.source.loop && p.clip.name != "Roll");
        Assert.Equal("Hum", ambience.clip.name);
        Go(4);
        ambience = AudioSource.Plays.Last(p => !p.oneShot && p.source.loop && p.clip.name != "Roll");
        Assert.Equal("Wind", ambience.clip.name);
        Assert.Equal(0.25f, ambience.volume, 3);
    }

    static float[] Samples(AudioClip clip)
    {
        // clip.samples counts frames, so this buffer holds every sample of a one-channel clip.
        var data = new float[clip.samples];
        clip.GetData(data, 0);
        return data;
    }

    [Fact]
    public void LabSounds_ToneVolumeChordStaggerNoiseLoopAndHumJoin()
    {
        var full = Samples(LabSounds.Tone("a", 0.25f, _ => 440f, decay: 10f));
        var half = Samples(LabSounds.Tone("b", 0.25f, _ => 440f, decay: 10f, volume: 0.5f));
        // 0.25 s giving 11025 samples means a rate of 44100 a second; every 97th sample of the
        // half-volume tone is exactly half the full one.
        Assert.Equal(11025, full.Length);
        Assert.True(full.Max() > 0.1f);
        for (int i = 0; i < full.Length; i += 97) Assert.Equal(full[i] * 0.5f, half[i], 5);

        var one = Samples(LabSounds.Chord("c", 0.5f, 1f, 0.1f, 440f));
        var two = Samples(LabSounds.Chord("d", 0.5f, 1f, stagger: 0.1f, 440f, 660f));
        // With a stagger of 0.1 s the second note starts at sample 4410; before that the two-note
        // chord equals the single note scaled by 1/√2, and at sample 6000 it differs.
        for (int i = 0; i < 4410; i += 61) Assert.Equal(one[i] / Mathf.Sqrt(2f), two[i], 5);
        Assert.NotEqual(one[6000] / Mathf.Sqrt(2f), two[6000], 3);

        var plain = Samples(LabSounds.Noise("e", 1f, 200f, 400f, _ => 1f, seed: 3));
        var looped = Samples(LabSounds.Noise("f", 1f, 200f, 400f, _ => 1f, loop: true, seed: 3));
        // Looping trims 11025 samples, 0.25 s, from 44100: the middle is unchanged and the loop
        // begins where the plain clip's last 0.25 s begins.
        Assert.Equal(44100 - 11025, looped.Length);
        Assert.Equal(plain[20000], looped[20000]);
        Assert.Equal(plain[plain.Length - 11025], looped[0]);
        // The same settings with seed 4 give different noise.
        Assert.NotEqual(plain[20000], Samples(LabSounds.Noise("g", 1f, 200f, 400f, _ => 1f, seed: 4))[20000]);

        var hum = Samples(LabSounds.Hum("h", 2f, 0.3f, 60.3f));
        // The hum starts at 0 and ends within 0.01 of 0, so its ends meet without a click.
        Assert.Equal(0f, hum[0]);
        Assert.True(Mathf.Abs(hum[^1]) < 0.01f);
    }
}
