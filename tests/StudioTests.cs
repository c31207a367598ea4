// The lighting package (003) through the example's studio stage: the feature's two passes and the data it sets, each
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

public sealed class StudioTests : IDisposable
{
    public StudioTests()
    {
        PlayerLoop.Reset();
        UniversalRenderPipeline.Clear();
        PlayerLoop.Boot();
    }

    public void Dispose()
    {
        StudioFormats.Resolve(SystemInfo.IsFormatSupported);
        StudioRegistry.Baking = false;
    }

    // ---- Helpers: a stage as the example's studio scene builds it, frames, and what the last frame recorded

    static StudioFeature Stage(float size = 6f)
    {
        var feature = Program.AddFeature();
        StudioScene.Stage(size);
        PlayerLoop.SceneLoaded();
        return feature;
    }

    static StudioLook Look() => UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)
        .First(v => v.name == "Look").profile.components.OfType<StudioLook>().First();

    static void Frames(int n) => PlayerLoop.Run(n);

    static List<RecordedDraw> Draws(string pass) =>
        UniversalRenderPipeline.LastPasses.Where(p => p.name == pass).SelectMany(p => p.draws).ToList();

    static bool Recorded(string pass) => UniversalRenderPipeline.LastPasses.Any(p => p.name == pass);

    static StudioLight Lamp(Vector2 at, float range = 5f)
    {
        var lamp = StudioScene.Add<StudioLight>("Lamp", at);
        lamp.range = range;
        return lamp;
    }

    static T Sprite<T>(string name, Vector2 at, float w = 1f, float h = 1f) where T : Component
    {
        var sr = StudioScene.Add<SpriteRenderer>(name, at);
        sr.sprite = StudioScene.Blank(w, h);
        return typeof(T) == typeof(SpriteRenderer) ? sr as T : sr.gameObject.AddComponent<T>();
    }

    static Vector4 MapTexel(Vector2 world)
    {
        var wtm = Shader.GetGlobalVector(StudioIds.WorldToMap);
        var size = Shader.GetGlobalVector(StudioIds.MapSize);
        return new Vector2((world.x * wtm.x + wtm.z) * size.x, (world.y * wtm.y + wtm.w) * size.y);
    }

    static void Near(Vector4 a, Vector4 b, float eps = 1e-3f) => Assert.True(Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y) + Mathf.Abs(a.z - b.z) + Mathf.Abs(a.w - b.w) < eps, $"{a} vs {b}");

    // ---- The feature: both passes for a camera, with the light's and the occluders' data in their blocks

    [Fact]
    public void FeatureRecordsTraceAndComposeWithLightAndOccluderData()
    {
        Stage();
        var lamp = Lamp(new Vector2(-2f, 0f));
        lamp.color = new Color(1f, 0.5f, 0.25f);
        lamp.intensity = 2f;
        var crate = Sprite<StudioOccluder>("Crate", new Vector2(-1.1f, 0f));
        Frames(2);

        var passes = UniversalRenderPipeline.LastPasses;
        Assert.Contains(passes, p => p.owner == "Studio Trace");
        var compose = Assert.Single(Draws("Studio Compose"));
        Assert.Equal(StudioIds.PassCompose, compose.shaderPass);
        Assert.Same(Shader.GetGlobalTexture(StudioIds.Map), compose.Get("_LsMap"));

        // The occluder is drawn into the scene, and the lamp beside it gets it as a near occluder in map texels.
        Assert.Contains(Draws("Studio Scene"), d => d.renderer == crate.GetComponent<SpriteRenderer>());
        var light = Assert.Single(Draws("Studio Direct"), d => d.shaderPass == 10);
        var emitted = lamp.Emitted;
        Near((Vector4)light.Get("_LsLightColor"), new Vector4(emitted.r, emitted.g, emitted.b, lamp.shadowStrength));
        var position = (Vector4)light.Get("_LsLightPosition");
        Near(new Vector2(position.x, position.y), MapTexel(lamp.transform.position));
        Assert.Equal(1f, (float)light.Get("_LsNearCount"));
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
        Frames(20);

        float expected = 0.5f + 0.5f * Mathf.Cos(Time.time * 2f * Mathf.PI);
        Assert.Equal(expected, lamp.intensityScale, 4);
        var color = (Vector4)Assert.Single(Draws("Studio Direct"), d => d.shaderPass == 10).Get("_LsLightColor");
        Assert.Equal(lamp.color.linear.r * lamp.intensity * expected, color.x, 3);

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
        float turned = sun.transform.eulerAngles.z;
        Frames(60);

        // A second of a 60-second day is 1/60 of a turn: 6 degrees on, counterclockwise.
        Assert.Equal(0.5f + 61f / 3600f, day.time, 4);
        Assert.Equal(day.sunIntensity.Evaluate(day.time), sun.intensity, 4);
        Assert.Equal(day.sunColor.Evaluate(day.time), sun.color);
        Assert.Equal(6f, Mathf.DeltaAngle(turned, sun.transform.eulerAngles.z), 2);
        // The feature reads the Look the day's volume overrides.
        Near(Shader.GetGlobalVector(StudioIds.Ambient), day.ambient.Evaluate(day.time).linear);
        Assert.Equal(day.sky.Evaluate(day.time), VolumeManager.instance.stack.GetComponent<StudioLook>().sky.value);
    }

    [Fact]
    public void ZonesLightOnlyWhatBelongsToAZoneInView()
    {
        Stage();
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
        Assert.Contains(inside, StudioRegistry.Lights);
        Assert.Contains(loose, StudioRegistry.Lights);
        Assert.DoesNotContain(held, StudioRegistry.Lights);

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
        probe.interval = 0f;
        var heard = new List<string>();
        probe.onLit.AddListener(() => heard.Add("lit"));
        probe.onDark.AddListener(() => heard.Add("dark"));
        Frames(2);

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
        var wall = StudioScene.Add<BoxCollider2D>("Wall", new Vector2(20f, 0f));
        wall.size = new Vector2(0.5f, 3f);
        var occluder = wall.gameObject.AddComponent<StudioOccluder>();
        occluder.shape = StudioOccluderShape.Collider;
        occluder.height = 2f;
        Frames(2);
        Assert.Equal(new[] { lamp }, probe.Lights);

        wall.transform.position = new Vector3(-1f, 0f, 0f);
        Frames(1);
        Assert.Empty(probe.Lights);
        // Higher than the wall's top the lamp shines over it.
        lamp.height = 5f;
        Frames(1);
        Assert.Equal(new[] { "enter Lamp", "exit Lamp", "enter Lamp" }, heard);
    }

    [Fact]
    public void SightExploresAndItsMemorySavesAndLoads()
    {
        Stage();
        Lamp(Vector2.zero);
        var sight = StudioScene.Add<StudioSight>("Eye", Vector2.zero);
        sight.rememberExplored = true;
        sight.exploredArea = new Rect(-8f, -8f, 16f, 16f);
        sight.exploredDetail = 1;
        Frames(2);

        // The feature draws the eye's view and adds it into the eye's own memory texture.
        Assert.Contains(Draws("Studio Sight"), d => d.shaderPass == StudioIds.PassSight);
        var explore = Assert.Single(Draws("Studio Explore"));
        Assert.Same(sight.ExploredTexture, explore.target);

        var saved = new byte[8 + 16 * 16];
        BitConverter.GetBytes(16).CopyTo(saved, 0);
        BitConverter.GetBytes(16).CopyTo(saved, 4);
        for (int x = 0; x < 8; x++) saved[8 + 8 * 16 + x] = 255;   // row y=0 world, left half
        sight.LoadExplored(saved);
        Assert.True(sight.IsExplored(new Vector2(-4f, 0.5f)));
        Assert.False(sight.IsExplored(new Vector2(4f, 0.5f)));
        Assert.Equal(8f / 256f, sight.ExploredFraction, 5);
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
        wall.height = 1f;
        Frames(1);
        Assert.False(sight.Sees(new Vector2(4f, 0f)));
        Assert.True(sight.Sees(new Vector2(-4f, 0f)));
        sight.eyeHeight = 1.5f;
        Assert.True(sight.Sees(new Vector2(4f, 0f)));
    }

    [Fact]
    public void OccluderShapesAndSignedDistance()
    {
        Stage();
        var crate = Sprite<StudioOccluder>("Crate", Vector2.zero, 2f, 1f);
        var wall = StudioScene.Add<BoxCollider2D>("Wall", new Vector2(5f, 0f));
        wall.size = new Vector2(1f, 2f);
        var body = wall.gameObject.AddComponent<StudioOccluder>();
        Frames(1);

        // The sprite outline: 1 to the right of its edge, 0.5 inside from the nearest edge.
        Assert.Equal(1f, crate.SignedDistance(new Vector2(2f, 0f)), 3);
        Assert.Equal(-0.5f, crate.SignedDistance(Vector2.zero), 3);
        // A collider-only occluder on Auto takes its collider's shape and distance.
        Assert.Equal(StudioOccluderShape.Collider, body.MeshShaped ? StudioOccluderShape.Collider : body.shape);
        Assert.Equal(1.5f, body.SignedDistance(new Vector2(7f, 0f)), 1);
        Assert.True(body.SignedDistance(new Vector2(5f, 0f)) < 0f);
        Assert.NotNull(body.Shape(out _));

        // Under a three-quarter camera Auto turns a sprite into its footprint, which stands up with a lit top.
        var look = Look();
        look.camera.value = StudioCamera.ThreeQuarter;
        look.cameraAngle.value = 60f;
        Frames(1);
        Assert.Equal(StudioOccluderShape.Footprint, crate.ShapeInUse);
        Assert.True(crate.StandsUp);
        Assert.Equal(0.25f, crate.TopRise, 4);   // (lift 0 + height 0.5) × cos 60°
        // The footprint is the band at the sprite's foot, footprintDepth deep, drawn from its mesh.
        var foot = crate.Shape(out var at).bounds;
        Assert.Equal(-0.5f, at.MultiplyPoint3x4(foot.min).y, 3);
        Assert.True(foot.size.y < 1f);
        Assert.Contains(Draws("Studio Scene"), d => d.mesh == crate.Shape(out _));
    }

    [Fact]
    public void DropShadowFollowsItsLightAndBuildsItsQuad()
    {
        Stage();
        var caster = Sprite<StudioDropShadow>("Post", Vector2.zero, 1f, 2f);
        Frames(1);
        // No light: the fixed offset, leaning from the foot (0, -1).
        Assert.Equal(caster.offset, caster.Cast);
        var mesh = caster.Shadow.GetComponent<MeshFilter>().sharedMesh;
        var v = mesh.vertices;
        Near(v[0] + v[1], new Vector3(0f, -2f, 0f) * 1f);
        Near(v[3] - v[0], (Vector3)caster.offset);
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.triangles);

        // A directional light at 45°: as long as the post is tall, along the light's up.
        var sun = StudioScene.Add<StudioLight>("Sun", Vector2.zero);
        sun.type = StudioLightType.Directional;
        sun.elevation = 45f;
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
        Near(caster.Cast, new Vector2(1f, 0f));
        var block = new MaterialPropertyBlock();
        caster.Shadow.GetPropertyBlock(block);
        Assert.Equal(caster.strength, block.GetVector(Shader.PropertyToID("_Color")).w, 4);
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
        Assert.Equal(new[] { StudioIds.PassStampAdd, StudioIds.PassStampDarken }, draws.Select(d => d.shaderPass));
        Assert.Same(StudioStamp.Pool, draws[0].Get("_MainTex"));
        add.Prepare(out var box, out var mesh);
        Assert.Equal(new Vector3(1f, 1f, 0f), box.center);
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
        Assert.Equal(new Vector4(2f, -1f, 0f, 0f), block.GetVector(Shader.PropertyToID("_LsSurface")));
        Assert.Contains(UniversalRenderPipeline.LastPasses.SelectMany(p => p.draws), d => d.shaderPass == StudioIds.PassSurface);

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
        sign.amount = 0.75f;
        sign.Refresh();
        Frames(2);
        var block = new MaterialPropertyBlock();
        var renderer = sign.GetComponent<SpriteRenderer>();
        renderer.GetPropertyBlock(block);
        Assert.Equal(0.75f, block.GetFloat(Shader.PropertyToID("_LsUnlit")));
        Assert.Contains(Draws("Studio Solids"), d => d.shaderPass == StudioIds.PassUnlit && d.renderer == renderer);

        sign.enabled = false;
        renderer.GetPropertyBlock(block);
        Assert.Equal(0f, block.GetFloat(Shader.PropertyToID("_LsUnlit")));
    }

    [Fact]
    public void GlassPanesNearALightAreFoldedToEightBoxes()
    {
        Stage();
        var lamp = Lamp(Vector2.zero);
        for (int i = 0; i < 10; i++) Sprite<StudioGlass>("Pane" + i, new Vector2(-4.5f + i, 2f), 0.5f, 0.5f);
        Frames(2);

        var light = Assert.Single(Draws("Studio Direct"), d => d.shaderPass == 10);
        Assert.Equal(8f, ((Vector4)light.Get("_LsLightTarget")).w);
        var boxes = (Vector4[])light.Get("_LsGlassBoxes");
        // Every pane's box (in texels, padded by one) lies inside one of the eight.
        var origin = MapTexel(Vector2.zero);
        float texel = 1f / (Shader.GetGlobalVector(StudioIds.WorldToMap).x * Shader.GetGlobalVector(StudioIds.MapSize).x);
        for (int i = 0; i < 10; i++)
        {
            var c = MapTexel(new Vector2(-4.5f + i, 2f));
            Assert.Contains(boxes, b => b.x <= c.x && b.z >= c.x && b.y <= c.y && b.w >= c.y);
        }
        Assert.True(texel > 0f && origin.x > 0f);
    }

    [Fact]
    public void GroupedEmitterGetsASolveOfItsOwn()
    {
        Stage();
        Lamp(Vector2.zero);
        var glow = Sprite<StudioEmitter>("Glow", new Vector2(2f, 0f));
        Frames(2);
        Assert.Equal(0, StudioTracePass.OwnPasses);

        var group = glow.gameObject.AddComponent<StudioGroup>();
        group.profile = ScriptableObject.CreateInstance<StudioGroupProfile>();
        group.profile.shadowStrength = 0.25f;
        Frames(1);
        Assert.Same(group.profile, glow.Group);
        Assert.Equal(1, StudioTracePass.OwnPasses);
        Assert.Equal(StudioIds.PassAddSolve, Assert.Single(Draws("Studio Solve")).shaderPass);
        // Its cascades let through what the profile's strength leaves: 0.75 white.
        Assert.Contains(Draws("Studio Cascade"), d => (Vector4)d.Get("_LsCascadeThrough") == new Vector4(0.75f, 0.75f, 0.75f, 0.75f));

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
        area.data.chunks = new[] { new StudioBakedData.Chunk { area = new Rect(-10f, -10f, 20f, 20f), light = light, range = 2f } };
        Frames(1);
        Assert.False(Recorded("Studio Baked"));

        feature.lighting = StudioLighting.Baked;
        Frames(1);
        var chunk = Assert.Single(Draws("Studio Baked"));
        Assert.Equal(StudioIds.PassBaked, chunk.shaderPass);
        Assert.Same(light, chunk.Get("_LsBakedLight"));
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
        Frames(29);
        Assert.Equal(start, Shader.GetGlobalVector(StudioIds.MapSize));
        Frames(2);
        Assert.True(Shader.GetGlobalVector(StudioIds.MapSize).y < start.y);
    }

    [Fact]
    public void FormatsFollowWhatTheDeviceSupports()
    {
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
        Assert.DoesNotContain(UniversalRenderPipeline.LastPasses, p => p.owner == "Studio Trace");
    }

    [Fact]
    public void StillFramesReuseTheLastMapUntilSomethingMoves()
    {
        var feature = Stage();
        var lamp = Lamp(Vector2.zero);
        Frames(61);
        Assert.True(Recorded("Studio Direct"));
        Frames(1);
        Assert.False(Recorded("Studio Direct"));
        lamp.transform.position = new Vector3(1f, 0f, 0f);
        Frames(1);
        Assert.True(Recorded("Studio Direct"));

        feature.reuseStillFrames = false;
        Frames(70);
        Assert.True(Recorded("Studio Direct"));
    }

    [Fact]
    public void ShadowCacheCastsStillLightsOnceAndRecastsWhatMoved()
    {
        Stage();
        Lamp(new Vector2(-2f, 0f));
        var crate = Sprite<StudioOccluder>("Crate", Vector2.zero);
        Frames(1);
        Assert.Equal(0, StudioTracePass.LightsKept);
        Frames(2);
        Assert.Equal(1, StudioTracePass.LightsKept);
        Frames(1);
        Assert.Empty(Draws("Studio Shadow Cache"));

        crate.transform.position = new Vector3(0f, 1f, 0f);
        Frames(1);
        var tiles = Draws("Studio Shadow Cache");
        Assert.NotEmpty(tiles);
        Assert.All(tiles, d => Assert.Equal(31, d.shaderPass));
    }
}
