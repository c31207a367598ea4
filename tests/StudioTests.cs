// The lighting package through the example's studio stage: the feature's two passes and the data it sets, each
// component's job as the player loop and the feature join them, quality, formats, still frames and the shadow cache;
// then the rules they rest on, with the worked examples from the code's comments as vectors.
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WelraRel.LightsStudio;
using Xunit;

/// <summary>
/// Runs the lighting package through a fresh player loop and the pipeline's recorded passes, then
/// checks what those passes drew, the shader globals the feature set and the components' own
/// properties. Most scene tests build their objects through Stage, Lamp and Sprite, run frames, and
/// read results back through Draws, Recorded and MapTexel, which only see the last frame's pass
/// list and globals. The constructor clears that record and reboots the loop, and Dispose restores
/// the two static settings some tests change, so no test inherits another's state. Rule tests call
/// static and instance methods directly, often without running any frame.
/// </summary>
public sealed class StudioTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one: it empties the
    /// pipeline's pass record, then resets and boots the player loop so each test starts from a
    /// freshly booted loop.
    /// </summary>
    public StudioTests()
    {
        UniversalRenderPipeline.Clear();
        PlayerLoop.Reset();
        PlayerLoop.Boot();
    }

    /// <summary>
    /// Runs after each test and undoes static state that tests change. The format tests resolve
    /// formats against made-up support predicates and the glass test sets Baking, so without this
    /// the next test would inherit both.
    /// </summary>
    public void Dispose()
    {
        StudioFormats.Resolve(SystemInfo.IsFormatSupported);
        StudioRegistry.Baking = false;
    }

    // ---- Helpers: a stage as the example's studio scene builds it, frames, and what the last frame recorded

    static StudioFeature Stage(float size = 6f)
    {
        // The feature is added before the scene is staged and before the load is signalled. The
        // size goes to StudioScene.Stage, and the auto quality test passes 2 for a small view.
        var feature = Program.AddFeature();
        StudioScene.Stage(size);
        PlayerLoop.SceneLoaded();
        return feature;
    }

    /// <summary>
    /// Looks among all loaded volumes for the one named Look and returns the first StudioLook in
    /// its profile. First throws if either is missing, which fails the test.
    /// </summary>
    static StudioLook Look() => UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)
        .First(v => v.name == "Look").profile.components.OfType<StudioLook>().First();

    /// <summary>
    /// The day-night expectation of 61/3600 after 61 frames of a 60 s day implies a step of 1/60 s
    /// per frame, unless captureFramerate is changed as in the auto quality test.
    /// </summary>
    static void Frames(int n) => PlayerLoop.Run(n);

    /// <summary>
    /// Collects the draws of every pass with this name from the last frame only. An empty list
    /// means the pass drew nothing or was not recorded at all.
    /// </summary>
    static List<RecordedDraw> Draws(string pass) =>
        UniversalRenderPipeline.LastPasses.Where(p => p.name == pass).SelectMany(p => p.draws).ToList();

    /// <summary>
    /// Separates a pass that was skipped from one that was recorded with no draws, which the
    /// still-frame, bake and zone tests depend on.
    /// </summary>
    static bool Recorded(string pass) => UniversalRenderPipeline.LastPasses.Any(p => p.name == pass);

    /// <summary>
    /// Lamps default to a range of 5. The drop shadow test passes 8 so its lamp reaches the post.
    /// </summary>
    static StudioLight Lamp(Vector2 at, float range = 5f)
    {
        var lamp = StudioScene.Add<StudioLight>("Lamp", at);
        lamp.range = range;
        return lamp;
    }

    /// <summary>
    /// Builds an object with a blank w × h sprite and returns either the renderer itself or a new T
    /// added beside it, so a component that needs a SpriteRenderer finds one when it is added.
    /// Sprite&lt;StudioOccluder&gt;("Crate", (0, 0), 2, 1) gives a 2 × 1 outline centred on the
    /// origin, as the signed distances in the occluder test show.
    /// </summary>
    static T Sprite<T>(string name, Vector2 at, float w = 1f, float h = 1f) where T : Component
    {
        var sr = StudioScene.Add<SpriteRenderer>(name, at);
        sr.sprite = StudioScene.Blank(w, h);
        return typeof(T) == typeof(SpriteRenderer) ? sr as T : sr.gameObject.AddComponent<T>();
    }

    /// <summary>
    /// WorldToMap holds a scale in xy and an offset in zw that take a world point to 0..1 map
    /// coordinates, and MapSize turns those into texels. With the probe map's (1/8, 1/8, 0, 0) and
    /// a size of 8, world (1.5, 1.5) maps to texel (1.5, 1.5). The Vector2 result converts to a
    /// Vector4 with zero z and w.
    /// </summary>
    static Vector4 MapTexel(Vector2 world)
    {
        var wtm = Shader.GetGlobalVector(StudioIds.WorldToMap);
        var size = Shader.GetGlobalVector(StudioIds.MapSize);
        return new Vector2((world.x * wtm.x + wtm.z) * size.x, (world.y * wtm.y + wtm.w) * size.y);
    }

    /// <summary>
    /// The test is on the sum of the four absolute differences, so eps bounds the total error
    /// rather than each component. Vector2 and Vector3 arguments convert with zeros in the missing
    /// components.
    /// </summary>
    static void Near(Vector4 a, Vector4 b, float eps = 1e-3f) => Assert.True(Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y) + Mathf.Abs(a.z - b.z) + Mathf.Abs(a.w - b.w) < eps, $"{a} vs {b}");

    // ---- The feature: both passes for a camera, with the light's and the occluders' data in their blocks

    [Fact]
    public void FeatureRecordsTraceAndComposeWithLightAndOccluderData()
    {
        Stage();
        var lamp = Lamp(new Vector2(-2f, 0f));
        lamp.color = new Color(1f, 0.5f, 0.25f);
        lamp.intensity = 2f;
        // The crate sits 0.9 to the right of the lamp, well inside the lamp's range of 5, so the
        // lamp must list it as a near occluder.
        var crate = Sprite<StudioOccluder>("Crate", new Vector2(-1.1f, 0f));
        Frames(2);

        var passes = UniversalRenderPipeline.LastPasses;
        Assert.Contains(passes, p => p.owner == "Studio Trace");
        // Single fails the test if Compose drew more than once, so one compose draw in the frame
        // is part of the rule.
        var compose = Assert.Single(Draws("Studio Compose"));
        Assert.Equal(StudioIds.PassCompose, compose.shaderPass);
        // The compose draw must bind the very texture published as the Map global, checked by
        // reference.
        Assert.Same(Shader.GetGlobalTexture(StudioIds.Map), compose.Get("_LsMap"));

        // The occluder is drawn into the scene, and the lamp beside it gets it as a near occluder in map texels.
        Assert.Contains(Draws("Studio Scene"), d => d.renderer == crate.GetComponent<SpriteRenderer>());
        // Of the Direct draws only the one with shader pass 10 is checked, and Single requires
        // exactly one such draw for the single lamp.
        var light = Assert.Single(Draws("Studio Direct"), d => d.shaderPass == 10);
        var emitted = lamp.Emitted;
        // The colour block holds the lamp's emitted colour in rgb and its shadow strength in w.
        Near((Vector4)light.Get("_LsLightColor"), new Vector4(emitted.r, emitted.g, emitted.b, lamp.shadowStrength));
        var position = (Vector4)light.Get("_LsLightPosition");
        // The position is compared in map texels, so the feature must convert world to map with
        // the same globals MapTexel reads.
        Near(new Vector2(position.x, position.y), MapTexel(lamp.transform.position));
        Assert.Equal(1f, (float)light.Get("_LsNearCount"));
        // The quad's first two corners, turned into texels, fill the first near-quad entry as
        // (a.x, a.y, b.x, b.y). The other two corners are not compared.
        crate.TryGetQuad(out var a, out var b, out _, out _);
        var quads = (Vector4[])light.Get("_LsNearQuads");
        Near(quads[0], new Vector4(MapTexel(a).x, MapTexel(a).y, MapTexel(b).x, MapTexel(b).y));
    }

    // ---- Components' jobs

    [Fact]
    public void FlickerScalesTheLightAndRestoresItWhenOff()
    {
        Stage();
        var lamp = Lamp(Vector2.zero);
        var flicker = lamp.gameObject.AddComponent<StudioFlicker>();
        flicker.pattern = StudioFlickerPattern.Pulse;
        flicker.inStep = true;
        flicker.speed = 1f;
        flicker.amount = 1f;
        // Twenty frames let the flicker drive the lamp before the last frame's draws are read.
        Frames(20);

        // With inStep, speed 1 and amount 1 the pulse is 0.5 + 0.5·cos(2π·t) at the current time:
        // 1 at t = 0 or 1, and 0 at t = 0.5.
        float expected = 0.5f + 0.5f * Mathf.Cos(Time.time * 2f * Mathf.PI);
        Assert.Equal(expected, lamp.intensityScale, 4);
        var color = (Vector4)Assert.Single(Draws("Studio Direct"), d => d.shaderPass == 10).Get("_LsLightColor");
        // The drawn colour carries the scale: linear red × intensity × pulse, so a pulse of 0.5 on
        // red 1 at intensity 1 draws 0.5.
        Assert.Equal(lamp.color.linear.r * lamp.intensity * expected, color.x, 3);

        // Disabling must restore both scales immediately, with no frame run in between.
        flicker.enabled = false;
        Assert.Equal(1f, lamp.intensityScale);
        Assert.Equal(Color.white, lamp.colorScale);
    }

    [Fact]
    public void DayNightDrivesTheLookAndTheSun()
    {
        Stage();
        var sun = StudioScene.Add<StudioLight>("Sun", Vector2.zero);
        sun.type = StudioLightType.Directional;
        var day = StudioScene.Add<StudioDayNight>("Day", Vector2.zero);
        day.time = 0.5f;
        day.dayLength = 60f;
        day.sun = sun;
        Frames(1);
        // The sun's angle after the first frame is the reference for the turn measured over the
        // next 60 frames.
        float turned = sun.transform.eulerAngles.z;
        Frames(60);

        // A second of a 60-second day is 1/60 of a turn: 6 degrees on, counterclockwise.
        Assert.Equal(0.5f + 61f / 3600f, day.time, 4);
        // Sun intensity and colour are read straight from the day's curves at the new time.
        Assert.Equal(day.sunIntensity.Evaluate(day.time), sun.intensity, 4);
        Assert.Equal(day.sunColor.Evaluate(day.time), sun.color);
        Assert.Equal(6f, Mathf.DeltaAngle(turned, sun.transform.eulerAngles.z), 2);
        // The feature reads the Look the day's volume overrides.
        Near(Shader.GetGlobalVector(StudioIds.Ambient), day.ambient.Evaluate(day.time).linear);
        // The sky is read from the volume stack, so the day's override must have reached the
        // blended StudioLook and not only its own profile.
        Assert.Equal(day.sky.Evaluate(day.time), VolumeManager.instance.stack.GetComponent<StudioLook>().sky.value);
    }

    [Fact]
    public void ZonesLightOnlyWhatBelongsToAZoneInView()
    {
        Stage();
        // Three lamps: one inside the zone at the origin, one named in the far zone's list, and
        // one in no zone at all.
        var inside = Lamp(new Vector2(1f, 0f));
        var held = Lamp(new Vector2(-4f, 0f));
        var loose = Lamp(new Vector2(4f, 0f));
        var here = StudioScene.Add<StudioZone>("Here", Vector2.zero);
        here.size = new Vector2(4f, 4f);
        var far = StudioScene.Add<StudioZone>("Far", new Vector2(100f, 0f));
        far.lights = new[] { held };
        Frames(2);

        // Inside the zone in view: drawn. Held by the far zone: not. In no zone while one is in view: drawn.
        Assert.Equal(2, StudioTracePass.LightsDrawn);
        // The registry's light list holds exactly the lamps that were drawn: the inside and loose
        // ones, never the held one.
        Assert.Contains(inside, StudioRegistry.Lights);
        Assert.Contains(loose, StudioRegistry.Lights);
        Assert.DoesNotContain(held, StudioRegistry.Lights);

        // Moving the zone and its lamp 50 units off leaves no zone in view. Then even the loose
        // lamp stops counting, the list is empty, and Direct is not recorded.
        here.transform.position = new Vector3(50f, 0f, 0f);
        inside.transform.position = new Vector3(50f, 0f, 0f);
        Frames(1);
        Assert.Empty(StudioRegistry.Lights);
        Assert.False(Recorded("Studio Direct"));
    }

    [Fact]
    public void ProbeFiresLitAndDarkFromTheMapReadBack()
    {
        Stage();
        Lamp(new Vector2(3f, 3f));
        var probe = StudioScene.Add<StudioProbe>("Probe", new Vector2(-1f, 0f));
        // An interval of 0 makes the probe read on every frame, so each Paint is judged in the
        // frame it runs.
        probe.interval = 0f;
        var heard = new List<string>();
        probe.onLit.AddListener(() => heard.Add("lit"));
        probe.onDark.AddListener(() => heard.Add("dark"));
        Frames(2);

        // Blits a 1 × 1 float texture over the whole light map, so every texel holds c, then runs
        // a frame so the probe reads the map back.
        void Paint(Color c)
        {
            var one = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
            one.SetPixel(0, 0, c);
            Graphics.Blit(one, (RenderTexture)Shader.GetGlobalTexture(StudioIds.Map));
            Frames(1);
        }
        Paint(new Color(1f, 1f, 1f));
        Assert.True(probe.IsLit);
        Assert.Equal(1f, probe.Brightness, 3);
        Paint(new Color(0.3f, 0.3f, 0.3f));
        Assert.True(probe.IsLit);
        Paint(Color.black);
        Assert.False(probe.IsLit);
        // The list starts with dark because the probe's first reading, before any paint, is dark
        // even with the lamp at (3, 3). Painting 0.3 raises no event because a lit probe stays lit
        // there.
        Assert.Equal(new[] { "dark", "lit", "dark" }, heard);
    }

    [Fact]
    public void ProbeTracksLightsAnOccluderCutsOff()
    {
        Stage();
        var lamp = Lamp(new Vector2(-3f, 0f));
        var probe = StudioScene.Add<StudioProbe>("Probe", new Vector2(1f, 0f));
        probe.interval = 0f;
        probe.trackLights = true;
        var heard = new List<string>();
        probe.onLightEnter.AddListener(l => heard.Add("enter " + l.name));
        probe.onLightExit.AddListener(l => heard.Add("exit " + l.name));
        // The wall starts 20 units away so the first frames see the lamp. Only then is it moved
        // between the lamp at −3 and the probe at 1.
        var wall = StudioScene.Add<BoxCollider2D>("Wall", new Vector2(20f, 0f));
        wall.size = new Vector2(0.5f, 3f);
        var occluder = wall.gameObject.AddComponent<StudioOccluder>();
        occluder.shape = StudioOccluderShape.Collider;
        // A height of 2 gives the wall a top that the lamp clears once it is raised to 5.
        occluder.height = 2f;
        Frames(2);
        Assert.Equal(new[] { lamp }, probe.Lights);

        wall.transform.position = new Vector3(-1f, 0f, 0f);
        Frames(1);
        Assert.Empty(probe.Lights);
        // Higher than the wall's top the lamp shines over it.
        lamp.height = 5f;
        Frames(1);
        // Each change raises exactly one event, in order: enter at first sight, exit when the wall
        // cuts the lamp off, enter again over the top.
        Assert.Equal(new[] { "enter Lamp", "exit Lamp", "enter Lamp" }, heard);
    }

    [Fact]
    public void SightExploresAndItsMemorySavesAndLoads()
    {
        Stage();
        Lamp(Vector2.zero);
        var sight = StudioScene.Add<StudioSight>("Eye", Vector2.zero);
        sight.rememberExplored = true;
        // A 16 × 16 world area at one texel per unit gives a 16 × 16 memory, which the saved bytes
        // below match.
        sight.exploredArea = new Rect(-8f, -8f, 16f, 16f);
        sight.exploredDetail = 1;
        Frames(2);

        // The feature draws the eye's view and adds it into the eye's own memory texture.
        Assert.Contains(Draws("Studio Sight"), d => d.shaderPass == StudioIds.PassSight);
        var explore = Assert.Single(Draws("Studio Explore"));
        Assert.Same(sight.ExploredTexture, explore.target);

        // The save format is an 8-byte header of two Int32 values, width then height, followed by
        // one byte per texel in rows from the area's bottom edge.
        var saved = new byte[8 + 16 * 16];
        BitConverter.GetBytes(16).CopyTo(saved, 0);
        BitConverter.GetBytes(16).CopyTo(saved, 4);
        for (int x = 0; x < 8; x++) saved[8 + 8 * 16 + x] = 255;   // row y=0 world, left half
        sight.LoadExplored(saved);
        // Row 8 is world y 0..1 because the area starts at y = −8, and columns 0..7 are world x
        // −8..0. So (−4, 0.5) is explored and (4, 0.5) is not.
        Assert.True(sight.IsExplored(new Vector2(-4f, 0.5f)));
        Assert.False(sight.IsExplored(new Vector2(4f, 0.5f)));
        // Eight explored texels out of 256 give 8/256.
        Assert.Equal(8f / 256f, sight.ExploredFraction, 5);
        // Saving right after a load returns the same bytes, header included.
        Assert.Equal(saved, sight.SaveExplored());
        // The texture holds it too: read back at once, the copy is the same.
        sight.RefreshExplored();
        Assert.Equal(saved, sight.SaveExplored());

        sight.ResetExplored();
        Assert.Equal(0f, sight.ExploredFraction);
    }

    [Fact]
    public void SightIsBlockedByAnOccluderLowerThanTheEyeIsNot()
    {
        Stage();
        var sight = StudioScene.Add<StudioSight>("Eye", Vector2.zero);
        var wall = Sprite<StudioOccluder>("Wall", new Vector2(2f, 0f), 0.5f, 4f);
        // The wall is one unit high. The eye at its default height is blocked, and raised to 1.5
        // it sees over the top.
        wall.height = 1f;
        Frames(1);
        Assert.False(sight.Sees(new Vector2(4f, 0f)));
        Assert.True(sight.Sees(new Vector2(-4f, 0f)));
        sight.eyeHeight = 1.5f;
        // eyeHeight takes effect without a frame, because Sees reads it at the call.
        Assert.True(sight.Sees(new Vector2(4f, 0f)));
    }

    [Fact]
    public void OccluderShapesAndSignedDistance()
    {
        Stage();
        Lamp(new Vector2(-3f, 2f));
        var crate = Sprite<StudioOccluder>("Crate", Vector2.zero, 2f, 1f);
        // A collider-only occluder: the wall has a BoxCollider2D and no renderer.
        var wall = StudioScene.Add<BoxCollider2D>("Wall", new Vector2(5f, 0f));
        wall.size = new Vector2(1f, 2f);
        var body = wall.gameObject.AddComponent<StudioOccluder>();
        Frames(1);

        // The sprite outline: 1 to the right of its edge, 0.5 inside from the nearest edge.
        Assert.Equal(1f, crate.SignedDistance(new Vector2(2f, 0f)), 3);
        Assert.Equal(-0.5f, crate.SignedDistance(Vector2.zero), 3);
        // A collider-only occluder on Auto takes its collider's shape and distance.
        Assert.Equal(StudioOccluderShape.Collider, body.MeshShaped ? StudioOccluderShape.Collider : body.shape);
        // The box is 1 wide at x = 5, so its right edge is at 5.5 and (7, 0) lies 1.5 outside. The
        // check is to one decimal place.
        Assert.Equal(1.5f, body.SignedDistance(new Vector2(7f, 0f)), 1);
        Assert.True(body.SignedDistance(new Vector2(5f, 0f)) < 0f);
        Assert.NotNull(body.Shape(out _));

        // Under a three-quarter camera Auto turns a sprite into its footprint, which stands up with a lit top.
        var look = Look();
        // The Look switches to a three-quarter camera at 60°, and a frame passes before ShapeInUse
        // is read.
        look.camera.value = StudioCamera.ThreeQuarter;
        look.cameraAngle.value = 60f;
        Frames(1);
        Assert.Equal(StudioOccluderShape.Footprint, crate.ShapeInUse);
        Assert.True(crate.StandsUp);
        Assert.Equal(0.25f, crate.TopRise, 4);   // (lift 0 + height 0.5) × cos 60°
        // The trace pass tells the sprite's own material that it stands: flag, ground line, rise.
        var block = new MaterialPropertyBlock();
        crate.Target.GetPropertyBlock(block);
        // The sprite's own property block carries (1, foot line, rise 0.25, 0) under _LsSurface.
        Near(new Vector4(1f, crate.FootLine, 0.25f, 0f), block.GetVector(Shader.PropertyToID("_LsSurface")));
        // The footprint is the band at the sprite's foot, footprintDepth deep, drawn from its mesh.
        var foot = crate.Shape(out var at).bounds;
        // The footprint mesh's lowest point, moved to the world by the returned matrix, lies on
        // the sprite's bottom edge at y = −0.5.
        Assert.Equal(-0.5f, at.MultiplyPoint3x4(foot.min).y, 3);
        Assert.True(foot.size.y < 1f);
        Assert.Contains(Draws("Studio Scene"), d => d.mesh == crate.Shape(out _));
        // Stretched twice as tall, the band stays footprintDepth deep in the world.
        crate.transform.localScale = new Vector3(1f, 2f, 1f);
        foot = crate.Shape(out at).bounds;
        // With the object doubled in y the matrix stretches the mesh, so the band must be built
        // shorter to stay footprintDepth deep in world units.
        Assert.Equal(crate.footprintDepth, at.MultiplyPoint3x4(foot.max).y - at.MultiplyPoint3x4(foot.min).y, 3);
        // With no renderer to stand up, a Footprint occluder is its collider and stays with the solids.
        body.shape = StudioOccluderShape.Footprint;
        // The wall has no renderer, so Footprint cannot stand it up. TellSurface still runs
        // without error, and Shape still returns a mesh.
        Assert.False(body.StandsUp);
        body.TellSurface();
        Assert.NotNull(body.Shape(out _));
    }

    [Fact]
    public void DropShadowFollowsItsLightAndBuildsItsQuad()
    {
        Stage();
        // A 1 × 2 post centred on the origin has its foot at (0, −1).
        var caster = Sprite<StudioDropShadow>("Post", Vector2.zero, 1f, 2f);
        Frames(1);
        // No light: the fixed offset, leaning from the foot (0, -1).
        Assert.Equal(caster.offset, caster.Cast);
        var mesh = caster.Shadow.GetComponent<MeshFilter>().sharedMesh;
        var v = mesh.vertices;
        // v[0] + v[1] is twice the midpoint of the first edge, so that edge is centred on the foot
        // (0, −1).
        Near(v[0] + v[1], new Vector3(0f, -2f, 0f) * 1f);
        // The far edge lies one offset from the near one, and both triangles share the 0–2
        // diagonal.
        Near(v[3] - v[0], (Vector3)caster.offset);
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.triangles);

        // A directional light at 45°: as long as the post is tall, along the light's up.
        var sun = StudioScene.Add<StudioLight>("Sun", Vector2.zero);
        sun.type = StudioLightType.Directional;
        sun.elevation = 45f;
        // Turned 90°, the sun's up points to −x. At 45° elevation the shadow's length is 2 / tan
        // 45° = 2, so the cast is (−2, 0).
        sun.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
        caster.from = sun;
        Frames(1);
        Near(caster.Cast, new Vector2(-2f, 0f));

        // A point lamp 3 high, 2 to the left of the foot, and the post 1 tall: a reach of 1 away from it.
        var lamp = Lamp(new Vector2(-2f, -1f), 8f);
        lamp.height = 3f;
        caster.height = 1f;
        caster.from = lamp;
        Frames(1);
        // Reach = post height × distance / (lamp height − post height) = 1 × 2 / (3 − 1) = 1,
        // pointing away from the lamp, which stands 2 to the left of the foot at the foot's
        // height.
        Near(caster.Cast, new Vector2(1f, 0f));
        var block = new MaterialPropertyBlock();
        caster.Shadow.GetPropertyBlock(block);
        Assert.Equal(caster.strength, block.GetVector(Shader.PropertyToID("_Color")).w, 4);
        // The shadow renderer sorts one order below its caster, so it draws beneath it.
        Assert.Equal(caster.GetComponent<SpriteRenderer>().sortingOrder - 1, caster.Shadow.sortingOrder);
    }

    [Fact]
    public void StampsAreDrawnIntoTheLightByTheirBlend()
    {
        Stage();
        Lamp(Vector2.zero);
        var add = StudioScene.Add<StudioStamp>("Pool", new Vector2(1f, 1f));
        add.intensity = 3f;
        var dark = StudioScene.Add<StudioStamp>("Shade", new Vector2(-1f, 1f));
        dark.blend = StudioStampBlend.Darken;
        dark.color = Color.black;
        dark.intensity = 0.5f;
        Frames(2);

        var draws = Draws("Studio Stamps");
        // Add comes before Darken, the same order in which the two stamps were added.
        Assert.Equal(new[] { StudioIds.PassStampAdd, StudioIds.PassStampDarken }, draws.Select(d => d.shaderPass));
        // An additive stamp with no sprite of its own draws the shared Pool texture as _MainTex.
        Assert.Same(StudioStamp.Pool, draws[0].Get("_MainTex"));
        add.Prepare(out var box, out var mesh);
        Assert.Equal(new Vector3(1f, 1f, 0f), box.center);
        // When adding, the vertex colour is colour × intensity with alpha 1. The Darken stamp's
        // colour is (0, 0, 0, 0.5): black, with its intensity in alpha.
        Assert.Equal(new Color(3f, 3f, 3f, 1f), mesh.colors[0]);
        dark.Prepare(out _, out mesh);
        Assert.Equal(new Color(0f, 0f, 0f, 0.5f), mesh.colors[0]);
    }

    [Fact]
    public void SurfaceTellsItsKindAndLineAndIsDrawnAsASurface()
    {
        Stage();
        Lamp(Vector2.zero);
        var floor = Sprite<StudioSurface>("Floor", new Vector2(0f, -2f), 4f, 2f);
        floor.kind = StudioSurfaceKind.Floor;
        Frames(2);
        var block = new MaterialPropertyBlock();
        floor.Target.GetPropertyBlock(block);
        // A 4 × 2 floor at (0, −2) has its top edge at −1, and the block holds the floor's kind
        // value 2 and that line.
        Assert.Equal(new Vector4(2f, -1f, 0f, 0f), block.GetVector(Shader.PropertyToID("_LsSurface")));
        Assert.Contains(UniversalRenderPipeline.LastPasses.SelectMany(p => p.draws), d => d.shaderPass == StudioIds.PassSurface);

        // Disabling sets _LsSurface back to zero without a frame.
        floor.enabled = false;
        floor.Target.GetPropertyBlock(block);
        Assert.Equal(Vector4.zero, block.GetVector(Shader.PropertyToID("_LsSurface")));
    }

    [Fact]
    public void UnlitMarksItsRenderersAndDrawsThemAsSolids()
    {
        Stage();
        Lamp(Vector2.zero);
        var sign = Sprite<StudioUnlit>("Sign", new Vector2(1f, 1f));
        var letter = StudioScene.Add<SpriteRenderer>("Letter", new Vector2(1f, 1f));
        letter.transform.SetParent(sign.transform);
        sign.amount = 0.75f;
        // Refresh runs after the amount is set, because the block is expected to hold 0.75.
        sign.Refresh();
        Frames(2);
        var block = new MaterialPropertyBlock();
        var renderer = sign.GetComponent<SpriteRenderer>();
        renderer.GetPropertyBlock(block);
        Assert.Equal(0.75f, block.GetFloat(Shader.PropertyToID("_LsUnlit")));
        // The marked renderer itself is drawn in Solids with the unlit pass.
        Assert.Contains(Draws("Studio Solids"), d => d.shaderPass == StudioIds.PassUnlit && d.renderer == renderer);

        // A child left out of the targets goes back to the light.
        sign.includeChildren = false;
        sign.Refresh();
        letter.GetPropertyBlock(block);
        Assert.Equal(0f, block.GetFloat(Shader.PropertyToID("_LsUnlit")));

        sign.enabled = false;
        renderer.GetPropertyBlock(block);
        Assert.Equal(0f, block.GetFloat(Shader.PropertyToID("_LsUnlit")));
    }

    [Fact]
    public void GlassPanesNearALightAreFoldedToEightBoxes()
    {
        Stage();
        var lamp = Lamp(Vector2.zero);
        // Ten 0.5 × 0.5 panes sit one unit apart along y = 2, from x = −4.5 to 4.5.
        for (int i = 0; i < 10; i++) Sprite<StudioGlass>("Pane" + i, new Vector2(-4.5f + i, 2f), 0.5f, 0.5f);
        Frames(2);

        var light = Assert.Single(Draws("Studio Direct"), d => d.shaderPass == 10);
        // The box count in w is 8. Ten panes fold into eight boxes, so at least one box holds more
        // than one pane, and the loop checks that every centre still lands in some box.
        Assert.Equal(8f, ((Vector4)light.Get("_LsLightTarget")).w);
        var boxes = (Vector4[])light.Get("_LsGlassBoxes");
        // Every pane's centre (in map texels) lies inside one of the eight boxes.
        for (int i = 0; i < 10; i++)
        {
            var c = MapTexel(new Vector2(-4.5f + i, 2f));
            Assert.Contains(boxes, b => b.x <= c.x && b.z >= c.x && b.y <= c.y && b.w >= c.y);
        }
    }

    [Fact]
    public void EmitterTakesTheSharedLightsShadowsOrItsGroupsOwnSolve()
    {
        var feature = Stage();
        Lamp(Vector2.zero);
        var glow = Sprite<StudioEmitter>("Glow", new Vector2(2f, 0f));
        Frames(2);
        // With no group, the emitter shares the common solve and makes no pass of its own.
        Assert.Equal(0, StudioTracePass.OwnPasses);
        // Together, its cascades let through what the feature's Shared Light strength leaves.
        feature.sharedShadowStrength = 0.25f;
        feature.sharedShadowColor = new Color(1f, 0f, 0f);
        Frames(1);
        // Through = (1 − 0.25) × (1, 0, 0) in rgb, with 0.75 in alpha, compared exactly.
        Assert.Contains(Draws("Studio Cascade"), d => (Vector4)d.Get("_LsCascadeThrough") == new Vector4(0.75f, 0f, 0f, 0.75f));

        var group = glow.gameObject.AddComponent<StudioGroup>();
        group.profile = ScriptableObject.CreateInstance<StudioGroupProfile>();
        group.profile.shadowStrength = 0.25f;
        Frames(1);
        Assert.Same(group.profile, glow.Group);
        // A group with a profile makes one pass of its own and exactly one Solve draw, using the
        // add-solve pass.
        Assert.Equal(1, StudioTracePass.OwnPasses);
        Assert.Equal(StudioIds.PassAddSolve, Assert.Single(Draws("Studio Solve")).shaderPass);
        // Its cascades let through what the profile's strength leaves: 0.75 white.
        Assert.Contains(Draws("Studio Cascade"), d => (Vector4)d.Get("_LsCascadeThrough") == new Vector4(0.75f, 0.75f, 0.75f, 0.75f));

        // Disabling the group puts the emitter back on the shared solve after one frame.
        group.enabled = false;
        Frames(1);
        Assert.Null(glow.Group);
        Assert.Equal(0, StudioTracePass.OwnPasses);
    }

    [Fact]
    public void BakeAreaWithDataDrawsItsChunksWhenLightingIsBaked()
    {
        var feature = Stage();
        Lamp(Vector2.zero);
        var area = StudioScene.Add<StudioBakeArea>("Bake", Vector2.zero);
        area.size = new Vector2(20f, 20f);
        area.data = ScriptableObject.CreateInstance<StudioBakedData>();
        var light = new Texture2D(4, 4);
        // One chunk covers the whole 20 × 20 area with a light texture and no indirect texture.
        area.data.chunks = new[] { new StudioBakedData.Chunk { area = new Rect(-10f, -10f, 20f, 20f), light = light, range = 2f } };
        Frames(1);
        // Baked data alone draws nothing while lighting keeps its default mode.
        Assert.False(Recorded("Studio Baked"));

        feature.lighting = StudioLighting.Baked;
        Frames(1);
        var chunk = Assert.Single(Draws("Studio Baked"));
        Assert.Equal(StudioIds.PassBaked, chunk.shaderPass);
        Assert.Same(light, chunk.Get("_LsBakedLight"));
        // The chunk's own texture and range are passed to the draw.
        Assert.Equal(2f, (float)chunk.Get("_LsBakedRange"));
        // Hybrid needs the indirect light of every chunk: without it the view is solved live.
        feature.lighting = StudioLighting.Hybrid;
        Frames(1);
        Assert.False(Recorded("Studio Baked"));
    }

    // ---- Quality, formats, still frames and the shadow cache through the feature

    [Fact]
    public void QualityPresetSetsTheMapSize()
    {
        var feature = Stage();
        // A high density lets each quality level's cap decide the map size, so the heights must
        // rise from Low to the default to Ultra.
        Look().lightMapDensity.value = 200f;
        Frames(1);
        var high = Shader.GetGlobalVector(StudioIds.MapSize);
        feature.quality = StudioQuality.Low;
        Frames(1);
        var low = Shader.GetGlobalVector(StudioIds.MapSize);
        feature.quality = StudioQuality.Ultra;
        Frames(1);
        var ultra = Shader.GetGlobalVector(StudioIds.MapSize);
        Assert.True(low.y < high.y && high.y < ultra.y, $"{low} {high} {ultra}");
    }

    [Fact]
    public void AutoQualityStepsDownWhileFramesAreSlow()
    {
        // A small view, so each level's finest texel decides the map: High 1/64, Medium 1/48 of a unit.
        var feature = Stage(2f);
        Look().lightMapDensity.value = 200f;
        feature.quality = StudioQuality.Auto;
        Frames(1);
        var start = Shader.GetGlobalVector(StudioIds.MapSize);
        // Frames of 0.2 s against a 1/60 s budget: each counts 4 budgets, and 2 s over takes 30 of them.
        Time.captureFramerate = 5;
        // 29 frames × 4/60 s = 1.93 s, still under the 2 s that steps down, so the map is
        // unchanged. The next two frames cross the line.
        Frames(29);
        Assert.Equal(start, Shader.GetGlobalVector(StudioIds.MapSize));
        Frames(2);
        Assert.True(Shader.GetGlobalVector(StudioIds.MapSize).y < start.y);
    }

    [Fact]
    public void FormatsFollowWhatTheDeviceSupports()
    {
        // The predicate stands in for the device. Here it refuses half floats and R8, so Light
        // falls back to full floats and Mask to RGBA8.
        StudioFormats.Resolve((f, u) => f != GraphicsFormat.R16G16B16A16_SFloat && f != GraphicsFormat.R8_UNorm);
        Assert.Equal(GraphicsFormat.R32G32B32A32_SFloat, StudioFormats.Light);
        Assert.Equal(GraphicsFormat.R8G8B8A8_UNorm, StudioFormats.Mask);
        Assert.Equal(GraphicsFormat.R32G32B32A32_SFloat, StudioFormats.TwoPairs);
        Assert.True(StudioFormats.Supported);

        // Without a render target for masks the feature records nothing.
        StudioFormats.Resolve((f, u) => f != GraphicsFormat.R8G8_UNorm && f != GraphicsFormat.R8G8B8A8_UNorm);
        Assert.False(StudioFormats.Supported);
        Stage();
        Lamp(Vector2.zero);
        Frames(1);
        // With formats unsupported the feature records no trace pass at all, even with a lamp in
        // view.
        Assert.DoesNotContain(UniversalRenderPipeline.LastPasses, p => p.owner == "Studio Trace");
    }

    [Fact]
    public void StillFramesReuseTheLastMapUntilSomethingMoves()
    {
        var feature = Stage();
        var lamp = Lamp(Vector2.zero);
        // The 61st identical frame settles the camera, as the camera state test shows. That frame
        // still draws Direct, and the frame after it reuses the map.
        Frames(61);
        Assert.True(Recorded("Studio Direct"));
        Frames(1);
        Assert.False(Recorded("Studio Direct"));
        // Moving the lamp breaks the stillness, and Direct draws again in the same frame.
        lamp.transform.position = new Vector3(1f, 0f, 0f);
        Frames(1);
        Assert.True(Recorded("Studio Direct"));
        // A change the pass cannot see is marked by hand.
        Frames(61);
        Assert.False(Recorded("Studio Direct"));
        // MarkChanged forces one redraw although nothing has moved.
        StudioFeature.MarkChanged();
        Frames(1);
        Assert.True(Recorded("Studio Direct"));

        // An emitter solved alone that lights only some sprites: a sprite that moves is drawn again.
        feature.emitters = StudioEmitterSolve.EachAlone;
        var glow = Sprite<StudioEmitter>("Glow", new Vector2(2f, 0f));
        glow.lightFilter = new StudioSpriteFilter { enabled = true, orderChoice = StudioOrderChoice.One };
        var post = Sprite<SpriteRenderer>("Post", new Vector2(-2f, 0f));
        // 62 frames let the new emitter and post settle. After that only the post moves.
        Frames(62);
        Assert.False(Recorded("Studio Direct"));
        post.transform.position = new Vector3(-2f, 1f, 0f);
        Frames(1);
        Assert.True(Recorded("Studio Direct"));

        // With reuse off, Direct is recorded even after 70 still frames.
        feature.reuseStillFrames = false;
        Frames(70);
        Assert.True(Recorded("Studio Direct"));
    }

    [Fact]
    public void ShadowCacheCastsStillLightsOnceAndRecastsWhatMoved()
    {
        Stage();
        var lamp = Lamp(new Vector2(-2f, 0f));
        var crate = Sprite<StudioOccluder>("Crate", Vector2.zero);
        Frames(1);
        // The first frame keeps no light, the next two keep the still lamp, and one frame later
        // the cache draws no tiles.
        Assert.Equal(0, StudioTracePass.LightsKept);
        Frames(2);
        Assert.Equal(1, StudioTracePass.LightsKept);
        Frames(1);
        Assert.Empty(Draws("Studio Shadow Cache"));

        // Moving the crate makes the cache draw tiles again, each with shader pass 31.
        crate.transform.position = new Vector3(0f, 1f, 0f);
        Frames(1);
        var tiles = Draws("Studio Shadow Cache");
        Assert.NotEmpty(tiles);
        Assert.All(tiles, d => Assert.Equal(31, d.shaderPass));

        // A frame with nothing to light counts no lights.
        lamp.enabled = false;
        Frames(1);
        // With the lamp off, all three counters read zero rather than the last lit frame's values.
        Assert.Equal((0, 0, 0L), (StudioTracePass.LightsDrawn, StudioTracePass.LightsKept, StudioTracePass.LightTexels));
    }

    // ---- Rules: flicker

    [Theory]
    [InlineData(StudioFlickerPattern.Pulse, 0f, 1f)]          // 1 at whole swings
    [InlineData(StudioFlickerPattern.Pulse, 0.5f, 0.65f)]     // 0 half way: amount 0.35 dips to 0.65
    [InlineData(StudioFlickerPattern.Strobe, 0.03f, 1f)]      // on for the first quarter of each 1/6 s
    [InlineData(StudioFlickerPattern.Strobe, 0.1f, 0.65f)]
    [InlineData(StudioFlickerPattern.Cycle, 2f, 0.35f)]       // half a 4 s turn of the default curve
    public void FlickerPatternsAtAMoment(StudioFlickerPattern pattern, float time, float expected)
    {
        // Pulse gets speed 1, so its period is 1 s; the others keep their defaults, including
        // amount 0.35, which sets the floor at 1 − 0.35 = 0.65. For Strobe, 0.03 s is under a
        // quarter of 1/6 s (≈ 0.042), so it reads 1, and 0.1 s is past it, so it reads 0.65.
        var flicker = StudioScene.Add<StudioFlicker>("F", Vector2.zero);
        flicker.pattern = pattern;
        if (pattern == StudioFlickerPattern.Pulse) flicker.speed = 1f;
        Assert.Equal(expected, flicker.Evaluate(time), 3);
    }

    [Fact]
    public void FlickerNoiseStaysWithinItsAmountAndCycleCurvesAreHeld()
    {
        var flicker = StudioScene.Add<StudioFlicker>("F", Vector2.zero);
        foreach (var pattern in new[] { StudioFlickerPattern.Flame, StudioFlickerPattern.Drift, StudioFlickerPattern.Faulty })
        {
            flicker.pattern = pattern;
            // 400 samples 0.037 s apart cover about 14.8 s. Every value must stay within 0.65..1,
            // and a spread above 0.05 shows that each pattern moves.
            var values = Enumerable.Range(0, 400).Select(i => flicker.Evaluate(i * 0.037f)).ToList();
            Assert.All(values, v => Assert.InRange(v, 0.65f - 1e-5f, 1f + 1e-5f));
            Assert.True(values.Max() - values.Min() > 0.05f, pattern.ToString());
        }
        flicker.pattern = StudioFlickerPattern.Cycle;
        // An empty curve reads as 1, and a constant −2 curve reads as 0, so a negative value is
        // clamped.
        flicker.brightness = new AnimationCurve();
        Assert.Equal(1f, flicker.Evaluate(1.3f));
        flicker.brightness = AnimationCurve.Constant(0f, 1f, -2f);
        Assert.Equal(0f, flicker.Evaluate(1.3f));
        // Tint: time 5, period 4, phase 0.25 is half a turn, and the alpha is 1 whatever the gradient's.
        flicker.phase = 0.25f;
        flicker.tint = new Gradient();
        flicker.tint.SetKeys(new[] { new GradientColorKey(new Color(1f, 0f, 0f), 0f), new GradientColorKey(new Color(0f, 0f, 1f), 1f) },
            new[] { new GradientAlphaKey(0.2f, 0f), new GradientAlphaKey(0.2f, 1f) });
        // (5 / 4 + 0.25) mod 1 = 0.5 lies midway between red and blue, giving (0.5, 0, 0.5), with
        // the gradient's alpha of 0.2 replaced by 1.
        Assert.Equal(new Color(0.5f, 0f, 0.5f, 1f), flicker.EvaluateTint(5f));
        flicker.pattern = StudioFlickerPattern.Pulse;
        // Pulse ignores the tint and returns white.
        Assert.Equal(Color.white, flicker.EvaluateTint(5f));
    }

    // ---- Rules: day and night

    [Fact]
    public void DayNightClockWrapsAndNoonIsTakenFromTheSunOnce()
    {
        var sun = StudioScene.Add<StudioLight>("Sun", Vector2.zero);
        sun.type = StudioLightType.Directional;
        sun.transform.rotation = Quaternion.Euler(0f, 0f, 30f);
        var day = StudioScene.Add<StudioDayNight>("Day", Vector2.zero);
        day.time = 0.9f;
        day.Advance(24f);                     // a fifth of the 120 s day
        // 0.9 + 24/120 = 1.1 wraps to 0.1.
        Assert.Equal(0.1f, day.time, 4);

        // The sun at 30° at dusk, counterclockwise: noon is -60°, so at noon it stands at 300°.
        day.time = 0.75f;
        day.sun = sun;
        // The first Apply with the sun at dusk takes the sun's angle as the reference. The Apply
        // at noon turns the sun from there.
        day.Apply();
        day.time = 0.5f;
        day.Apply();
        Assert.Equal(300f, sun.transform.eulerAngles.z, 2);
        // The default curves give 6 at noon and 0 at time 0.1.
        Assert.Equal(6f, sun.intensity, 3);
        day.time = 0.1f;
        day.Apply();
        Assert.Equal(0f, sun.intensity);

        // Clockwise the same dusk gives noon at 30 + 90 = 120°.
        sun.transform.rotation = Quaternion.Euler(0f, 0f, 30f);
        // A second component is used because the first has already taken its noon. Resetting the
        // sun's rotation does not change that.
        var other = StudioScene.Add<StudioDayNight>("Other", Vector2.zero);
        other.clockwise = true;
        other.time = 0.75f;
        other.sun = sun;
        other.Apply();
        other.time = 0.5f;
        other.Apply();
        Assert.Equal(120f, sun.transform.eulerAngles.z, 2);
    }

    [Fact]
    public void DayNightKeepsItsVolumeToAZone()
    {
        var zone = StudioScene.Add<StudioZone>("Court", new Vector2(3f, 1f));
        zone.size = new Vector2(8f, 6f);
        var day = StudioScene.Add<StudioDayNight>("Day", Vector2.zero);
        day.transform.localScale = new Vector3(2f, 2f, 1f);
        day.zone = zone;
        day.Apply();
        // includeInactive true finds the volume under the day object even if it is inactive.
        var volume = day.GetComponentInChildren<Volume>(true);
        Assert.False(volume.isGlobal);
        var box = volume.GetComponent<BoxCollider>();
        // Width 8 under a scale of 2: a box of 4, placed at the zone's centre.
        Assert.Equal(new Vector3(4f, 3f, 1e4f), box.size);
        Assert.Equal(new Vector3(3f, 1f, 0f), volume.transform.position);
        // Clearing the zone makes the volume global and disables the box rather than removing it.
        day.zone = null;
        day.Apply();
        Assert.True(volume.isGlobal);
        Assert.False(box.enabled);
    }

    // ---- Rules: zones and the registry

    [Fact]
    public void ZoneCountsBoundsByTheZonesInView()
    {
        var lamp = StudioScene.Add<StudioLight>("Lamp", new Vector2(50f, 0f));
        var view = new Rect(-5f, -5f, 10f, 10f);
        // With no zones at all, Counts is true for any light, and the bounds are a box reaching
        // ±1e7.
        StudioZone.ForView(new List<StudioZone>(), view);
        Assert.True(StudioZone.Counts(lamp, new List<StudioZone>(), out var all));
        Assert.Equal(new Rect(-1e7f, -1e7f, 2e7f, 2e7f), all);

        var a = StudioScene.Add<StudioZone>("A", new Vector2(-4f, 0f));
        var b = StudioScene.Add<StudioZone>("B", new Vector2(4f, 0f));
        a.size = b.size = new Vector2(4f, 4f);
        a.lights = b.lights = new[] { lamp };
        var zones = new List<StudioZone> { a, b };
        StudioZone.ForView(zones, view);
        Assert.True(StudioZone.Counts(lamp, zones, out var bounds));
        // Zones 4 wide at x = ±4 span −6..6 by −2..2, the union of both.
        Assert.Equal(Rect.MinMaxRect(-6f, -2f, 6f, 2f), bounds);
        // A view with no zone in it: the box left is an empty one at its centre, and nothing counts.
        StudioZone.ForView(zones, new Rect(20f, 20f, 2f, 2f));
        Assert.Equal(new Rect(21f, 21f, 0f, 0f), StudioZone.VisibleBounds);
        Assert.False(StudioZone.Counts(lamp, zones, out _));
        // The first zone in view replaces the box an earlier view left.
        StudioZone.ForView(zones, new Rect(3f, -1f, 1f, 1f));
        Assert.Equal(b.Area, StudioZone.VisibleBounds);
    }

    [Fact]
    public void RegistrySortsByLayerThenOrderAndAChangeDropsTheFilter()
    {
        // The key is layer × 2^32 + order: 2 × 4 294 967 296 − 5 = 8 589 934 587. Any order on a
        // lower layer therefore sorts before any order on a higher one.
        Assert.Equal(8_589_934_587L, StudioRegistry.SortKey(2, -5));
        Assert.True(StudioRegistry.SortKey(1, int.MaxValue) < StudioRegistry.SortKey(2, int.MinValue));

        var members = new StudioMembers<StudioLight>();
        var one = StudioScene.Add<StudioLight>("One", Vector2.zero);
        var two = StudioScene.Add<StudioLight>("Two", Vector2.zero);
        members.Add(one);
        members.Filter(l => l == one);
        Assert.Equal(new[] { one }, members.View);
        // Adding a member after Filter drops the filter, so the view shows every member again.
        members.Add(two);
        Assert.Equal(new[] { one, two }, members.View);
    }

    // ---- Rules: the probe

    [Theory]
    [InlineData(false, 0.5f, true)]    // lit at Lit Above
    [InlineData(false, 0.4f, false)]
    [InlineData(true, 0.3f, true)]     // between the two it stays lit
    [InlineData(true, 0.25f, false)]   // dark at Dark Below
    public void ProbeLitHasHysteresis(bool was, float brightness, bool expected) =>
        Assert.Equal(expected, StudioProbe.NowLit(was, brightness, 0.5f, 0.25f));

    /// <summary>An 8×8 light map over 0..8 world units, where the probes read it.</summary>
    static RenderTexture ProbeMap()
    {
        // A full-float target keeps the −4 fill used by the bounds test, which an unsigned
        // normalized format could not store.
        var map = new RenderTexture(8, 8, 0, GraphicsFormat.R32G32B32A32_SFloat);
        map.Create();
        Shader.SetGlobalTexture(StudioIds.Map, map);
        // Scale 1/8 with offset 0 maps world 0..8 onto 0..1, one texel per world unit.
        Shader.SetGlobalVector(StudioIds.WorldToMap, new Vector4(1f / 8f, 1f / 8f, 0f, 0f));
        return map;
    }

    [Fact]
    public void BoundsProbeReadsAGridAndJudgesTheShareLit()
    {
        // An 8×8 map over 0..8 world units: texel = floor(world).
        var map = ProbeMap();
        // The 3 × 3 sprite at (1.5, 1.5) covers world 0..3, so it reads texels 0..2 on each axis.
        var probe = Sprite<StudioProbe>("Crate", new Vector2(1.5f, 1.5f), 3f, 3f);
        probe.area = StudioProbeArea.Bounds;
        probe.interval = 0f;

        // n = 3 over 0..3 reads texels 0, 1 and 2 on each axis.
        void Light(int litTexels)
        {
            var page = new Texture2D(8, 8, TextureFormat.RGBAFloat, false, true);
            var pixels = new Color[64];
            Array.Fill(pixels, new Color(-4f, -4f, -4f));
            // Lit texel i of the 3 × 3 block sits at row i / 3, column i % 3. Five lit texels fill
            // row 0 and two texels of row 1.
            for (int i = 0; i < litTexels; i++) pixels[(i / 3) * 8 + i % 3] = Color.white;
            page.SetPixels(pixels);
            page.filterMode = FilterMode.Point;
            Graphics.Blit(page, map);
            Frames(1);
        }
        Light(5);
        Assert.True(probe.IsLit);
        // 5 of the 9 sampled texels are lit, giving 5/9.
        Assert.Equal(5f / 9f, probe.LitFraction, 4);
        // Negative texels count as none in the mean.
        Assert.Equal(5f / 9f, probe.Light.r, 4);
        // Four lit out of nine still counts as lit and three does not, so the cut lies between 3/9
        // and 4/9.
        Light(4);
        Assert.True(probe.IsLit);
        Light(3);
        Assert.False(probe.IsLit);
    }

    [Fact]
    public void BoundsProbesWithTooFewSamplesShareTheRow()
    {
        var map = ProbeMap();
        // Five probes set to one sample from code read 2×2 each: 20 texels in the shared row.
        var probes = Enumerable.Range(0, 5).Select(i =>
        {
            // Probes stand one unit apart along y = 1, each a 1 × 1 sprite.
            var p = Sprite<StudioProbe>("P" + i, new Vector2(1f + i, 1f));
            p.area = StudioProbeArea.Bounds;
            p.samples = 1;
            return p;
        }).ToList();
        Frames(1);
        // Every probe has a reading after a single frame, so all five fit in the shared row.
        Assert.All(probes, p => Assert.True(p.HasReading));
    }

    // ---- Rules: sight

    [Theory]
    [InlineData(0f, 9f, false)]      // past the range
    [InlineData(0f, 5f, true)]
    [InlineData(3f, 3.5f, false)]    // 45° off up, outside a 60° field
    [InlineData(0.5f, 0.5f, true)]   // inside the near radius every way is seen
    public void SightSeesWithinRangeAndField(float x, float y, bool seen)
    {
        // The default range and near radius apply. (0, 9) lies past the range. (3, 3.5) lies
        // atan(3 / 3.5) ≈ 40.6° from up, more than the 30° half of a 60° field.
        var sight = StudioScene.Add<StudioSight>("Eye", Vector2.zero);
        sight.fieldOfView = 60f;
        Assert.Equal(seen, sight.Sees(new Vector2(x, y)));
    }

    [Fact]
    public void SightMemoryTextureSizeAndLoadsOfAnotherSize()
    {
        var sight = StudioScene.Add<StudioSight>("Eye", Vector2.zero);
        sight.exploredArea = new Rect(0f, 0f, 10.1f, 64f);
        // At the default detail, 10.1 units become 41 texels and 64 units become 256: four texels
        // per unit, with the fraction rounded up.
        Assert.Equal(41, sight.ExploredTexture.width);
        Assert.Equal(256, sight.ExploredTexture.height);

        // Bad data leaves the memory as it was.
        sight.LoadExplored(new byte[] { 1, 0, 0, 0, 1, 0, 0, 0 });
        Assert.Null(sight.SaveExplored());
        // A saved memory of another size is scaled into the texture; the copy waits for a read back.
        var saved = new byte[8 + 4];
        BitConverter.GetBytes(2).CopyTo(saved, 0);
        BitConverter.GetBytes(2).CopyTo(saved, 4);
        // All four texels of the 2 × 2 save are set, so the memory scaled from it is full.
        saved[8] = saved[9] = saved[10] = saved[11] = 255;
        sight.LoadExplored(saved);
        // The load reaches the texture, but the readable copy only updates after RefreshExplored.
        Assert.False(sight.IsExplored(new Vector2(5f, 5f)));
        sight.RefreshExplored();
        Assert.True(sight.IsExplored(new Vector2(5f, 5f)));
        Assert.Equal(1f, sight.ExploredFraction);
        // The save is written at the texture's size, 8 + 41 × 256 = 10 504 bytes, not at the
        // loaded 2 × 2.
        Assert.Equal(8 + 41 * 256, sight.SaveExplored().Length);
    }

    // ---- Rules: line of sight

    [Fact]
    public void LineOfSightRisesOverOccludersAndLetsLightsPassWhatTheyIgnore()
    {
        var wall = Sprite<StudioOccluder>("Wall", new Vector2(2f, 0f), 0.5f, 4f);
        wall.height = 1f;
        wall.lift = 0.5f;
        var lamp = StudioScene.Add<StudioLight>("Lamp", Vector2.zero);
        Vector2 from = Vector2.zero, to = new Vector2(4f, 0f);
        // At height 1 the line meets the wall, which stands from its lift of 0.5 up to 0.5 + 1 =
        // 1.5.
        Assert.False(StudioLineOfSight.Clear(from, to, 1f, null, 0f));
        // Under the lifted occluder, or rising above its top before it, the line passes.
        Assert.True(StudioLineOfSight.Clear(from, to, 0.2f, null, 0f));
        Assert.True(StudioLineOfSight.Clear(from, to, 1f, null, 0.5f));
        // An end inside the occluder: it is the thing seen.
        Assert.True(StudioLineOfSight.Clear(from, new Vector2(2f, 0f), 1f, null, 0f));
        lamp.ignoreOccluders = new[] { wall };
        Assert.True(StudioLineOfSight.Clear(from, to, 1f, lamp, 0f));
        lamp.ignoreOccluders = null;
        // A light that ignores the wall, or whose shadow filter leaves it out, sees past it.
        // Filter One with order 5 does not match the wall's order of 0.
        lamp.shadowFilter = new StudioSpriteFilter { enabled = true, orderChoice = StudioOrderChoice.One, orders = new Vector2Int(5, 0) };
        Assert.True(StudioLineOfSight.Clear(from, to, 1f, lamp, 0f));
        // A see-through sprite does not block.
        lamp.shadowFilter = StudioSpriteFilter.Everything;
        wall.GetComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, 0.2f);
        Assert.True(StudioLineOfSight.Clear(from, to, 1f, lamp, 0f));
    }

    // ---- Rules: occluder and body geometry

    [Fact]
    public void OccluderQuadIsCounterclockwiseFromNearestMinusX()
    {
        var crate = Sprite<StudioOccluder>("Crate", new Vector2(1f, 1f), 2f, 1f);
        // Turned 90°, the 2 × 1 crate at (1, 1) spans x 0.5..1.5 and y 0..2. Of the two corners at
        // x = 0.5, a is (0.5, 0).
        crate.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
        Assert.True(crate.TryGetQuad(out var a, out var b, out var c, out var d));
        var corners = new[] { a, b, c, d };
        Assert.Equal(new Vector2(0.5f, 0f), Round(a));
        for (int i = 0; i < 4; i++)
        {
            Vector2 u = corners[i] - new Vector2(1f, 1f), v = corners[(i + 1) % 4] - new Vector2(1f, 1f);
            // A positive cross product for each neighbouring pair of corners, taken around the
            // centre, shows that the order turns counterclockwise.
            Assert.True(u.x * v.y - u.y * v.x > 0f);
        }
        crate.shape = StudioOccluderShape.Collider;
        crate.gameObject.AddComponent<BoxCollider2D>();
        // The occluder is toggled off and on after the collider is added. With a Collider shape,
        // TryGetQuad then gives no quad.
        crate.enabled = false;
        crate.enabled = true;
        Assert.False(crate.TryGetQuad(out _, out _, out _, out _));
    }

    static Vector2 Round(Vector2 v) => new Vector2((float)Math.Round(v.x, 3), (float)Math.Round(v.y, 3));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TriangulateCutsAnySimplePathIntoNMinusTwo(bool clockwise)
    {
        // An L of six corners, a 2 × 1 bar plus a 1 × 1 block, has area 3. A simple polygon of n
        // corners needs n − 2 = 4 triangles, which is 12 indices, in either winding.
        var l = new[] { new Vector3(0, 0), new Vector3(2, 0), new Vector3(2, 1), new Vector3(1, 1), new Vector3(1, 2), new Vector3(0, 2) };
        if (clockwise) Array.Reverse(l);
        var tris = new List<int>();
        StudioBody.Triangulate(l, tris);
        Assert.Equal(12, tris.Count);
        float area = 0f;
        for (int i = 0; i < tris.Count; i += 3)
        {
            Vector3 a = l[tris[i]], b = l[tris[i + 1]], c = l[tris[i + 2]];
            area += Mathf.Abs((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x)) / 2f;
        }
        Assert.Equal(3f, area, 4);
        // A flat corner is dropped without a triangle.
        StudioBody.Triangulate(new[] { new Vector3(0, 0), new Vector3(1, 0), new Vector3(2, 0), new Vector3(2, 2), new Vector3(0, 2) }, tris);
        // The list is refilled, not appended to. The square with a flat corner at (1, 0) needs
        // only two triangles, 6 indices.
        Assert.Equal(6, tris.Count);
    }

    // ---- Rules: drop shadow

    [Fact]
    public void DropShadowFadesOverTheLastQuarterOfRangeAndNeedsAnOffset()
    {
        var caster = Sprite<StudioDropShadow>("Post", Vector2.zero, 1f, 2f);
        var lamp = StudioScene.Add<StudioLight>("Lamp", new Vector2(-7f, -1f));
        lamp.range = 8f;
        lamp.height = 3f;
        caster.height = 1f;
        caster.from = lamp;
        caster.Refresh();
        var block = new MaterialPropertyBlock();
        caster.Shadow.GetPropertyBlock(block);
        // The lamp is 7 from the foot with a range of 8. Fading over the last quarter, 6..8,
        // leaves (8 − 7) / 2 = 0.5 of the strength.
        Assert.Equal(caster.strength * 0.5f, block.GetVector(Shader.PropertyToID("_Color")).w, 4);
        Assert.Equal(3.5f, caster.Cast.x, 3);   // 1 × 7 / (3 − 1)

        lamp.transform.position = new Vector3(-8f, -1f, 0f);
        caster.Refresh();
        // At distance 8, the full range, the shadow is not drawn and Cast is zero. With no light
        // and a zero offset, nothing is drawn either.
        Assert.False(caster.IsDrawn);
        Assert.Equal(Vector2.zero, caster.Cast);
        caster.from = null;
        caster.offset = Vector2.zero;
        caster.Refresh();
        Assert.False(caster.IsDrawn);
    }

    [Fact]
    public void FlippedArtIsShadowedAndStampedWhereItIsDrawn()
    {
        // Art 2 wide with its pivot at its left edge: flipX draws it left of the pivot, from -2 to 0.
        var wide = UnityEngine.Sprite.Create(new Texture2D(32, 16), new Rect(0f, 0f, 32f, 16f), new Vector2(0f, 0.5f), 16f);
        var caster = StudioScene.Add<SpriteRenderer>("Sign", Vector2.zero);
        caster.sprite = wide;
        caster.flipX = true;
        var shadow = caster.gameObject.AddComponent<StudioDropShadow>();
        // Shift moves the drawn outline by the offset, so its centre, the midpoint of v[0] and
        // v[2], is (−1, 0) plus the offset.
        shadow.shape = StudioDropShadowShape.Shift;
        shadow.Refresh();
        var v = shadow.Shadow.GetComponent<MeshFilter>().sharedMesh.vertices;
        Near((v[0] + v[2]) * 0.5f, new Vector3(-1f, 0f, 0f) + (Vector3)shadow.offset);

        // Art 2 high with its pivot at its bottom, at (3, 3): flipY draws it from 1 to 3.
        var tall = UnityEngine.Sprite.Create(new Texture2D(16, 32), new Rect(0f, 0f, 16f, 32f), new Vector2(0.5f, 0f), 16f);
        var sr = StudioScene.Add<SpriteRenderer>("Spark", new Vector2(3f, 3f));
        sr.sprite = tall;
        sr.flipY = true;
        var stamp = sr.gameObject.AddComponent<StudioStamp>();
        stamp.useSpriteRenderer = true;
        Assert.True(stamp.Prepare(out var box, out _));
        // The box centre is the middle of the flipped art, y = 2.
        Assert.Equal(new Vector3(3f, 2f, 0f), box.center);
        // Its Lean shadow stands on the drawn foot, (3, 1).
        var lean = sr.gameObject.AddComponent<StudioDropShadow>();
        lean.Refresh();
        var w = lean.Shadow.GetComponent<MeshFilter>().sharedMesh.vertices;
        Near((w[0] + w[1]) * 0.5f, new Vector3(3f, 1f, 0f));
    }

    // ---- Rules: stamps, surfaces

    [Fact]
    public void StampTakesItsSpritesRectAndFlipAndShowsByBlend()
    {
        var sheet = new Texture2D(256, 128);
        var sr = StudioScene.Add<SpriteRenderer>("Spark", Vector2.zero);
        // At 32 pixels per unit the 32-pixel square is 1 × 1 unit, the box size checked below.
        sr.sprite = UnityEngine.Sprite.Create(sheet, new Rect(64f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 32f);
        sr.flipX = true;
        var stamp = sr.gameObject.AddComponent<StudioStamp>();
        stamp.useSpriteRenderer = true;
        Assert.True(stamp.Prepare(out var box, out var mesh));
        // (0.25, 0, 0.125, 0.25) on the sheet, with u swapped by the flip.
        Assert.Equal(new Vector2(0.375f, 0f), mesh.uv[0]);
        Assert.Equal(new Vector2(0.25f, 0.25f), mesh.uv[2]);
        Assert.Equal(new Vector3(1f, 1f, 0f), box.size);
        Assert.Same(sheet, stamp.Picture);

        stamp.color = Color.black;
        // Adding black adds no light, so Prepare refuses it, while under Darken the same black
        // shows.
        Assert.False(stamp.Prepare(out _, out _));
        stamp.blend = StudioStampBlend.Darken;
        Assert.True(stamp.Shows);
        // The pool: alpha 255 at the centre, about 143 half way out, 0 at the rim.
        var pool = StudioStamp.Pool;
        Assert.InRange(((Color32)pool.GetPixel(32, 32)).a, 254, 255);
        Assert.True(((Color32)pool.GetPixel(47, 32)).a > 143 && ((Color32)pool.GetPixel(48, 32)).a < 143);
        Assert.Equal(0, ((Color32)pool.GetPixel(0, 0)).a);
    }

    [Theory]
    [InlineData(StudioSurfaceKind.Face, 0f, 1f, 0f)]                    // straight: its bottom
    [InlineData(StudioSurfaceKind.Face, 26.565f, 6.125f, -1f)]          // slope 0.5 through the lowest corner (2, 0)
    [InlineData(StudioSurfaceKind.Face, -26.565f, 5.875f, 2f)]
    [InlineData(StudioSurfaceKind.Floor, 0f, 2f, 2f)]                   // its top
    public void SurfaceKindAndLine(StudioSurfaceKind kind, float turn, float value, float line)
    {
        // A 2 × 2 surface at (3, 1) spans x 2..4 and y 0..2. Line is the height where the
        // surface's line crosses x = 0. Turned atan 0.5 ≈ 26.565°, slope 0.5 through the lowest
        // corner (2, 0) gives y = 0.5(x − 2), which is −1 at x = 0. Turned the other way, slope
        // −0.5 through (4, 0) gives 2.
        var surface = Sprite<StudioSurface>("Face", new Vector2(3f, 1f), 2f, 2f);
        surface.kind = kind;
        surface.turn = turn;
        Assert.Equal(value, surface.KindValue, 3);
        Assert.Equal(line, surface.Line, 3);
    }

    // ---- Rules: quality, formats, camera state, shadow tiles, grid, filters

    [Fact]
    public void AutoQualityWaitsOutHitchesStepsDownAndRests()
    {
        const float budget = 1f / 60f;
        var auto = new StudioAutoQuality(StudioQuality.High);
        // One long hitch counts 4 budgets at most.
        Assert.False(auto.Tick(10f, budget));
        Assert.Equal(StudioQuality.High, auto.Level);
        // 2 s over budget steps down once; then 3 s of frames go unjudged.
        int frames = 0;
        while (!auto.Tick(0.05f, budget)) frames++;
        Assert.Equal(StudioQuality.Medium, auto.Level);
        Assert.InRange(frames, 30, 40);
        // 59 frames of 0.05 s add 2.95 s, which is inside the 3 s rest, so none of them steps
        // down.
        for (int i = 0; i < 59; i++) Assert.False(auto.Tick(0.05f, budget));
        // Frames within budget pay back half their time.
        var low = new StudioAutoQuality(StudioQuality.Low);
        // Started at Low, a hundred frames over budget never step it down.
        for (int i = 0; i < 100; i++) Assert.False(low.Tick(0.05f, budget));
        Assert.Equal(StudioQuality.Low, low.Level);
    }

    /// <summary>
    /// For these inputs, handheld devices get Low at 2048 and Mobile at 4096. Desktops get Medium
    /// with an integrated GPU and High otherwise.
    /// </summary>
    [Theory]
    [InlineData(true, 2048, false, StudioQuality.Low)]
    [InlineData(true, 4096, false, StudioQuality.Mobile)]
    [InlineData(false, 8192, true, StudioQuality.Medium)]
    [InlineData(false, 8192, false, StudioQuality.High)]
    public void AutoQualityGuessesFromThePlatform(bool handheld, int memory, bool integrated, StudioQuality expected) =>
        Assert.Equal(expected, StudioAutoQuality.Guess(handheld, memory, integrated));

    /// <summary>
    /// The decision comes from the adapter name alone: the first and third names count as
    /// integrated, and the others do not.
    /// </summary>
    [Theory]
    [InlineData("Intel(R) UHD Graphics 620", true)]
    [InlineData("Intel(R) Arc(TM) A770", false)]
    [InlineData("AMD Radeon(TM) Graphics", true)]
    [InlineData("Radeon RX Vega 56", false)]
    [InlineData("NVIDIA GeForce RTX 3060", false)]
    public void AutoQualityKnowsIntegratedGpus(string name, bool integrated) =>
        Assert.Equal(integrated, StudioAutoQuality.IsIntegrated(name));

    /// <summary>
    /// A set target is used as it is. Otherwise the rate is refresh ÷ vSync count, capped at 60:
    /// 144 / 2 = 72 becomes 60, and 100 / 2 = 50. A vSync count of 0 gives 60.
    /// </summary>
    [Theory]
    [InlineData(90, 1, 144.0, 90f)]       // a set target wins, uncapped
    [InlineData(-1, 2, 144.0, 60f)]       // 144 Hz at VSync 2 is 72, capped to 60
    [InlineData(-1, 2, 100.0, 50f)]
    [InlineData(-1, 0, 144.0, 60f)]
    public void AutoQualityTargetRate(int target, int vSync, double refresh, float expected) =>
        Assert.Equal(expected, StudioAutoQuality.TargetRate(target, vSync, refresh));

    [Fact]
    public void QualityPresetsAndTheirPixelsPerTexel()
    {
        var low = StudioQualitySettings.Preset(StudioQuality.Low);
        Assert.Equal((0.25f, 8, 2, 128, 1, 24f), (low.Resolution, low.RaySteps, low.FixedCascades, low.FarFieldResolution, low.ShadowRays, low.MaxTexelsPerUnit));
        Assert.Equal(2, low.PixelsPerTexel);
        var custom = StudioQualitySettings.Preset(StudioQuality.Custom);
        Assert.Equal((0.5f, 24, 8, 64f), (custom.Resolution, custom.RaySteps, custom.ShadowRays, custom.MaxTexelsPerUnit));
        Assert.Equal(1, custom.PixelsPerTexel);
        Assert.False(StudioQualitySettings.Preset(StudioQuality.Ultra).HalfResolutionBounce);
    }

    [Fact]
    public void FormatExactFormsFallBackToTheirCompactSiblings()
    {
        // With no 32-bit float pairs or quads, the exact forms fall back to their 16-bit siblings.
        StudioFormats.Resolve((f, u) => f != GraphicsFormat.R32G32_SFloat && f != GraphicsFormat.R32G32B32A32_SFloat);
        Assert.Equal(GraphicsFormat.R16G16_SFloat, StudioFormats.PairExact);
        Assert.Equal(GraphicsFormat.R16G16B16A16_SFloat, StudioFormats.TwoPairsExact);
        // Only the pair and the four masks ask for Linear.
        StudioFormats.Resolve((f, u) => (u & GraphicsFormatUsage.Linear) == 0 || f == GraphicsFormat.R16G16B16A16_SFloat || f == GraphicsFormat.R32G32_SFloat);
        // Under this predicate, Linear use is granted only to the two formats named. Pair
        // therefore resolves to R32G32 and FourMasks finds none, yet the set still counts as
        // supported.
        Assert.Equal(GraphicsFormat.R32G32_SFloat, StudioFormats.Pair);
        Assert.Equal(GraphicsFormat.None, StudioFormats.FourMasks);
        Assert.True(StudioFormats.Supported);
    }

    [Fact]
    public void CameraStateSettlesOnTheSixtyFirstSamePrint()
    {
        var state = new StudioCameraState();
        // Sixty identical prints are not enough; the 61st settles. A new print unsettles at once,
        // and print 0 does not settle within 70 calls.
        for (int i = 0; i < 60; i++) Assert.False(state.Settle(7));
        Assert.True(state.Settle(7));
        Assert.True(state.Still);
        Assert.False(state.Settle(8));
        for (int i = 0; i < 70; i++) Assert.False(state.Settle(0));
    }

    [Fact]
    public void ShadowTilesGrowOutwardToWholeTiles()
    {
        // Tiles are 64 texels. x 10..110 grows to 0..128 and y −5..15 grows to −64..64. A rect
        // already on tile edges stays as it is.
        Assert.Equal(new RectInt(0, -64, 128, 128), StudioShadowCache.OnTiles(new RectInt(10, -5, 100, 20)));
        Assert.Equal(new RectInt(64, 0, 64, 64), StudioShadowCache.OnTiles(new RectInt(64, 0, 64, 64)));
    }

    [Fact]
    public void GridFromTheViewRoundsMarginsAndSnapsItsOrigin()
    {
        // The view is 2 × 5 = 10 units high over 1080 × 0.5 = 540 texels, so a texel is 10/540 of
        // a unit, and the width is 540 × 16/9 = 960 texels.
        var grid = StudioGrid.Create(new Vector2(3.3f, -1.7f), 5f, 16f / 9f, 1080, 0.5f, new Vector4(1f, 0f, 1f, 1f));
        Assert.Equal(10f / 540f, grid.Texel, 6);
        // 960 × 540 texels and margins of 64 and 16 span about 1145: six cascades.
        Assert.Equal(6, grid.Cascades);
        Assert.Equal(0, grid.Width % 64);
        Assert.Equal(0, grid.Height % 64);
        // Both sides round up to whole 64-texel blocks: 960 + 144 = 1104 becomes 1152, and 540 +
        // 192 = 732 becomes 768.
        Assert.Equal(RoundUp(960 + 64 + 64 + 16, 64), grid.Width);
        Assert.Equal(RoundUp(540 + 64 + 128, 64), grid.Height);
        float side = 64 * grid.Texel;
        // The origin lies on a whole number of 64-texel blocks in world units. The 0.001 nudge
        // keeps a value just under a whole block from reading as 1.
        Assert.Equal(0f, Mathf.Repeat(grid.Origin.x / side + 0.001f, 1f), 2);
        var wtm = grid.WorldToMap;
        // WorldToMap sends the origin's x to 0 and the grid's top edge to 1, so map coordinates
        // run 0..1 across the grid.
        Assert.Equal(0f, grid.Origin.x * wtm.x + wtm.z, 5);
        Assert.Equal(1f, (grid.Origin.y + grid.WorldSize.y) * wtm.y + wtm.w, 5);
        // A few texels: the floor on the texel holds, and the 16-texel margins alone need four cascades.
        var small = StudioGrid.Create(Vector2.zero, 0.5f, 1f, 16, 1f, Vector4.zero, 0.1f);
        // The view's 1 unit over 16 texels would give a 0.0625 texel, which is below the 0.1
        // floor, so the floor holds.
        Assert.Equal(0.1f, small.Texel);
        Assert.Equal(4, small.Cascades);
    }

    static int RoundUp(int v, int step) => (v + step - 1) / step * step;

    [Fact]
    public void SpriteFilterMatchesLayersAndOrders()
    {
        // Range orders read with the smaller bound first, so (5, 2) becomes 2..5. Matches takes a
        // layer and then an order.
        var range = new StudioSpriteFilter { enabled = true, orderChoice = StudioOrderChoice.Range, orders = new Vector2Int(5, 2) };
        Assert.Equal(new Vector2Int(2, 5), range.OrderRange);
        Assert.True(range.Matches(7, 2));
        Assert.False(range.Matches(7, 6));
        var layers = new StudioSpriteFilter { enabled = true, sortingLayers = new[] { 1, 2 } };
        Assert.True(layers.Matches(2, -100));
        Assert.False(layers.Matches(3, 0));
        var off = layers;
        off.enabled = false;
        // A disabled filter matches anything and compares equal to Everything. Layer lists compare
        // in order, so {1, 2} differs from {2, 1}.
        Assert.True(off.Matches(3, 0));
        Assert.True(off.Same(StudioSpriteFilter.Everything));
        Assert.False(layers.Same(new StudioSpriteFilter { enabled = true, sortingLayers = new[] { 2, 1 } }));
        // A null layer list and an empty one count as the same.
        Assert.True(StudioLayerFilter.Same(null, new int[0]));
    }

    // ---- Rules: bake areas, glass, groups, lights

    [Fact]
    public void BakeAreaCoversAViewWithCurrentDataAndHybridNeedsIndirect()
    {
        var area = StudioScene.Add<StudioBakeArea>("Bake", new Vector2(10f, 5f));
        area.size = new Vector2(40f, 24f);
        // Centred at (10, 5), a 40 × 24 area spans −10..30 by −7..17.
        Assert.Equal(Rect.MinMaxRect(-10f, -7f, 30f, 17f), area.Area);
        var view = new Rect(-12f, -9f, 3f, 3f);
        // The view −12..−9 by −9..−6 overlaps the area only at its corner. Without data it is not
        // covered; with light data it is, and Hybrid also needs indirect data.
        Assert.False(StudioBakeArea.Covers(view));
        area.data = ScriptableObject.CreateInstance<StudioBakedData>();
        area.data.chunks = new[] { new StudioBakedData.Chunk { light = new Texture2D(2, 2) } };
        Assert.True(StudioBakeArea.Covers(view));
        Assert.False(StudioBakeArea.Covers(view, hybrid: true));
        area.data.chunks[0].indirect = new Texture2D(2, 2);
        Assert.True(StudioBakeArea.Covers(view, hybrid: true));
        // A view at x = 31 lies past the area's right edge at 30.
        Assert.False(StudioBakeArea.Covers(new Rect(31f, 0f, 1f, 1f)));
        area.data.version = 0;
        // Setting the data's version to 0 makes it stop covering even the view it covered before.
        Assert.False(StudioBakeArea.Covers(view));
    }

    [Fact]
    public void UnbakedGlassStaysOutOfABake()
    {
        var pane = Sprite<StudioGlass>("Pane", Vector2.zero);
        pane.baked = false;
        Assert.True(pane.IsDrawn);
        // Unbaked glass is drawn live but left out while baking. A density of 0 hides the pane
        // even when it is baked.
        StudioRegistry.Baking = true;
        Assert.False(pane.IsDrawn);
        pane.baked = true;
        Assert.True(pane.IsDrawn);
        pane.density = 0f;
        Assert.False(pane.IsDrawn);
    }

    [Fact]
    public void GroupJoinsInEitherEnableOrder()
    {
        var lamp = StudioScene.Add<StudioLight>("Lamp", Vector2.zero);
        var group = lamp.gameObject.AddComponent<StudioGroup>();
        group.profile = ScriptableObject.CreateInstance<StudioGroupProfile>();
        Assert.Same(group.profile, lamp.Group);
        var go = new GameObject("Later");
        // Here the group is enabled before the light exists, and the light joins it when it is
        // added.
        var later = go.AddComponent<StudioGroup>();
        later.profile = group.profile;
        var light = go.AddComponent<StudioLight>();
        Assert.Same(group.profile, light.Group);
        later.enabled = false;
        Assert.Null(light.Group);
    }

    [Fact]
    public void LightEmitsItsScaledColourAndReachesByItsShape()
    {
        var lamp = StudioScene.Add<StudioLight>("Lamp", Vector2.zero);
        lamp.color = Color.white;
        lamp.intensity = 2f;
        lamp.intensityScale = 0.5f;
        lamp.negative = true;
        // White × 2 × 0.5 = 1, negated for a negative light, alpha included.
        Assert.Equal(new Color(-1f, -1f, -1f, -1f), lamp.Emitted);
        lamp.color = Color.black;
        Assert.False(lamp.Shines);
        lamp.shape = StudioLightShape.Rectangle;
        lamp.size = new Vector2(6f, 8f);
        // A 6 × 8 rectangle reaches to its corner, a half-diagonal of √(3² + 4²) = 5. Its inner
        // radius is half the shorter side, 3.
        Assert.Equal(5f, lamp.Extent, 4);
        Assert.Equal(3f, lamp.InnerRadius);
        lamp.shape = StudioLightShape.Polygon;
        lamp.points = new[] { new Vector2(0f, 2f), new Vector2(3f, -4f), new Vector2(-1f, 0f) };
        Assert.Equal(5f, lamp.Extent, 4);
        // HalfSize takes the largest |x| and |y| over the points, (3, 4), and the farthest point,
        // (3, −4), lies 5 away.
        Assert.Equal(new Vector2(3f, 4f), lamp.HalfSize);
    }
}
