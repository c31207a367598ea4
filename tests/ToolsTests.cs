// Tests of the tools: Promo (PromoRecorder), PassTiming, StudioArt (ArtCheckRig, BlockTile).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using Promo;
using StudioArt;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;
using UnityEngine.U2D.Animation;
using WelraRel.LightsStudio;
using WelraRel.LightsStudio.Demo;
using Xunit;

namespace Tests
{
    public class ToolsTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form gives 32 hex digits with no dashes, so every test gets its own
        /// temporary folder name.
        /// </summary>
        readonly string m_Folder = Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the working folder
        /// from before the switch, and Dispose can step back to it.
        /// </summary>
        readonly string m_Was = Directory.GetCurrentDirectory();

        public ToolsTests()
        {
            // The pipeline and player loop are reset through static calls, so anything a previous
            // test left in them is cleared before this test builds its scene.
            UniversalRenderPipeline.Clear();
            PlayerLoop.Reset();
            // The tools write relative to the working folder (Recordings/Takes, pass_timing.txt): a fresh one each test.
            Directory.CreateDirectory(m_Folder);
            Directory.SetCurrentDirectory(m_Folder);
        }

        public void Dispose()
        {
            // The process must leave m_Folder before it is deleted, because Windows refuses to
            // delete the current directory.
            Directory.SetCurrentDirectory(m_Was);
            // The delete is recursive, so the frames, routes and timing file the tools wrote are
            // removed with the folder.
            Directory.Delete(m_Folder, true);
        }

        /// <summary>The lab as the example builds it, with the rooms the takes in names open.</summary>
        static LabGame Lab(string names)
        {
            // The scene is built with no arguments, reported loaded and run for one frame, all
            // before TakeRooms opens the rooms for the named takes.
            LabScene.Build(new string[0]);
            PlayerLoop.SceneLoaded();
            PlayerLoop.Run(1);
            LabScene.TakeRooms(LabGame.Instance, names);
            return LabGame.Instance;
        }

        /// <summary>Runs frames while the recorder is busy, checking the camera each frame.</summary>
        static void Record(LabGame game, string names, int width, int height)
        {
            // Record answers "recording" when it takes the request; the loop then advances one
            // frame at a time until Busy clears.
            Assert.Equal("recording", PromoRecorder.Record(names, width, height));
            for (int i = 0; PromoRecorder.Busy; i++)
            {
                // The 600-frame bound turns a take that never finishes into a failure that shows
                // the recorder's log, instead of a hung test.
                Assert.True(i < 600, "the recording never ended: " + PromoRecorder.Log);
                PlayerLoop.Run(1);
                var at = game.view.transform.position;
                // The camera and avatar are checked every frame, so a single frame with a NaN
                // position or zoom fails at once.
                Assert.False(float.IsNaN(at.x) || float.IsNaN(at.y) || float.IsNaN(game.view.orthographicSize), "camera at NaN");
                Assert.False(float.IsNaN(game.player.transform.position.x), "avatar at NaN");
            }
        }

        /// <summary>
        /// A route file holds one point per line as x and y separated by a space, parsed in the
        /// current culture; for example "-4 -3.6" becomes (-4, -3.6).
        /// </summary>
        static Vector2[] Route(string take) =>
            File.ReadAllLines(Path.Combine("Recordings", "Takes", take + "_way.txt")).Select(l =>
            {
                var xy = l.Split(' ');
                return new Vector2(float.Parse(xy[0], CultureInfo.CurrentCulture), float.Parse(xy[1], CultureInfo.CurrentCulture));
            }).ToArray();

        [Fact]
        public void PromoTakeWritesItsFramesAndRouteIntoAFreshFolder()
        {
            // A zero-second take with a path, as a _dbg take: its 30 warm-up frames are written, framed at its start.
            var game = Lab("jumping_test");
            var quality = StudioFeature.Find().quality;
            // Recordings must not exist yet, so the test shows the recorder creates it.
            Assert.False(Directory.Exists("Recordings"));
            Record(game, "jumping_test:on:dbg", 32, 18);

            Assert.Contains("jumping_test:on", PromoRecorder.Log);
            Assert.DoesNotContain("no take", PromoRecorder.Log);
            // The 18 in the folder name is the same 18 passed to Record as the height.
            var frames = Directory.GetFiles(Path.Combine("Recordings", "Takes", "jumping_test_on_18_dbg"), "*.jpg").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            // There are exactly 30 names, 00000.jpg to 00029.jpg; five-digit zero padding makes
            // the ordinal sort follow frame order.
            Assert.Equal(Enumerable.Range(0, 30).Select(i => i.ToString("00000") + ".jpg"), frames);
            var jpeg = File.ReadAllBytes(Path.Combine("Recordings", "Takes", "jumping_test_on_18_dbg", "00029.jpg"));
            // FF D8 is the JPEG start-of-image marker, so the last frame holds JPEG data and is
            // not an empty file.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
            Assert.True(Route("jumping_test").Length >= 2);
            // Its frame: the room's centre plus the take's offset, at the take's size; then everything is given back.
            var room = Array.Find(game.rooms, r => r.number == 214);
            // The expected spot is room 214's position plus (-3.5, -11.1), allowing a tolerance of
            // 1e-4.
            Assert.True(Vector2.Distance((Vector2)room.transform.position + new Vector2(-3.5f, -11.1f), game.view.transform.position) < 1e-4f);
            Assert.Equal(1.55f, game.view.orthographicSize);
            // These checks show that the render target, capture frame rate, quality captured
            // before the take and the avatar's body type all end as they were.
            Assert.Null(game.view.targetTexture);
            Assert.Equal(0, Time.captureFramerate);
            Assert.Equal(quality, StudioFeature.Find().quality);
            Assert.Equal(RigidbodyType2D.Dynamic, game.player.GetComponent<Rigidbody2D>().bodyType);
            // One at a time, and only a named take records.
            Assert.Equal("recording", PromoRecorder.Record("jumping_test", 32, 18));
            // A request made while a take is running is refused with "busy".
            Assert.Equal("busy", PromoRecorder.Record("nothing", 32, 18));
            // This drains the accepted take, again bounded at 600 frames.
            for (int i = 0; i < 600 && PromoRecorder.Busy; i++) PlayerLoop.Run(1);
            // An unknown take still answers "recording", but ends at once: Busy is already false,
            // and the log holds only the miss.
            Assert.Equal("recording", PromoRecorder.Record("nothing", 32, 18));
            Assert.False(PromoRecorder.Busy);
            Assert.Equal("no take nothing; ", PromoRecorder.Log);
        }

        [Fact]
        public void PromoRouteGoesRoundAColliderInItsWay()
        {
            // The take walks from x -4 to -0.4 along one row; a post stands across that row halfway.
            var game = Lab("jumping_test");
            var room = Array.Find(game.rooms, r => r.number == 214);
            var post = new GameObject("Post");
            post.transform.SetParent(room.transform, false);
            // The post sits at (-2.2, -3.6) with size 0.6 by 2, so it spans x -2.5 to -1.9 and y
            // -4.6 to -2.6, the same extent as the box below.
            post.transform.localPosition = new Vector2(-2.2f, -3.6f);
            post.AddComponent<BoxCollider2D>().size = new Vector2(0.6f, 2f);
            Record(game, "jumping_test", 32, 18);

            // The clearance figure must be one of 0.10, 0.20, 0.30, 0.40 or 0.50.
            Assert.Matches(@"\[jumping_test: [0-9.]+ units, 0\.[1-5]0 clear\]", PromoRecorder.Log);
            var way = Route("jumping_test");
            // The route's ends stay at the take's start and end x within 0.01; only the middle may
            // bend.
            Assert.Equal(-4f, way[0].x, 0.01f);
            Assert.Equal(-0.4f, way[^1].x, 0.01f);
            // The post's top is -3.6 + 1 = -2.6, and adding the 0.34 radius gives -2.26, so some
            // point must rise above that to pass over it.
            Assert.True(way.Max(p => p.y) > -3.6f + 1f + 0.34f, "the route never went round the post");
            // Every point along the route keeps the avatar's radius (0.34) from the post's box.
            var box = new Rect(-2.5f, -4.6f, 0.6f, 2f);
            for (int i = 1; i < way.Length; i++)
                for (float t = 0; t <= 1f; t += 0.02f)
                {
                    var p = Vector2.Lerp(way[i - 1], way[i], t);
                    // Clamping p into the box gives the box's nearest point, so the distance is
                    // zero inside the box and the real gap outside it.
                    var near = new Vector2(Mathf.Clamp(p.x, box.xMin, box.xMax), Mathf.Clamp(p.y, box.yMin, box.yMax));
                    Assert.True(Vector2.Distance(p, near) >= 0.34f, $"route point {p} is {Vector2.Distance(p, near):0.00} from the post");
                }
        }

        [Fact]
        public void PassTimingMeasuresRoomsOneFiveSevenAtTwoQualitiesAndQuits()
        {
            Screen.SetResolution(160, 90);
            var game = Lab("");
            new GameObject("Pass Timing").AddComponent<PassTiming>();
            // The loop runs until PassTiming asks to quit, bounded at 3000 frames.
            for (int i = 0; !PlayerLoop.QuitRequested; i++)
            {
                Assert.True(i < 3000, "PassTiming never quit");
                PlayerLoop.Run(1);
            }

            Assert.False(game.enabled);
            var lines = File.ReadAllLines("pass_timing.txt");
            Assert.Equal("Stand-in (no GPU) (Null), 160x90, GPU recorder False", lines[0]);
            // There are twelve expected prefixes, with quality outermost, then room, then field;
            // the first is "Low room 1 field built: " and the last is "High room 7 field kept: ".
            var points = (from level in new[] { "Low", "High" } from room in new[] { 1, 5, 7 } from field in new[] { "built", "kept" }
                select $"{level} room {room} field {field}: ").ToArray();
            // The extra line is the header.
            Assert.Equal(points.Length + 1, lines.Length);
            for (int i = 0; i < points.Length; i++)
            {
                Assert.StartsWith(points[i], lines[i + 1]);
                // The pattern [1-9]\d* rejects a count of zero lights drawn.
                Assert.Matches(@"frame [0-9.]+ ms, passes [0-9.]+ ms; lights drawn [1-9]\d*, with a kept shadow \d+, quad texels \d+, map \d+x\d+;", lines[i + 1]);
            }
            // The last point measured room 7 alone, framed on its centre.
            Assert.Equal(new[] { 7 }, game.rooms.Where(r => r.gameObject.activeSelf).Select(r => r.number));
            // The test compares rooms[6] with the camera, taking that entry to be room 7.
            Assert.Equal((Vector2)game.rooms[6].transform.position, (Vector2)Camera.main.transform.position);
            // The run ends on High quality with reuseStillFrames off.
            Assert.Equal(StudioQuality.High, StudioFeature.Find().quality);
            Assert.False(StudioFeature.Find().reuseStillFrames);
        }

        /// <summary>
        /// A press spans two frames, down then up, so the key is seen going down in one frame and
        /// released in the next rather than left held.
        /// </summary>
        static void Press(Key key)
        {
            Keyboard.current.SetKey(key, true);
            PlayerLoop.Run(1);
            Keyboard.current.SetKey(key, false);
            PlayerLoop.Run(1);
        }

        /// <summary>
        /// The names of the enabled lights are joined by spaces in the fixed order warm, moon, red,
        /// teal; the result is empty when none is on.
        /// </summary>
        static string LightsOn(ArtCheckRig rig) =>
            string.Join(" ", new[] { rig.warm, rig.moon, rig.red, rig.teal }.Where(l => l.enabled).Select(l => l.name));

        [Fact]
        public void ArtCheckKeysRestateLightsLookAndSprites()
        {
            var rig = ArtCheckScene.Make();
            // Single() fails the test if the profile holds no StudioLook or more than one.
            var grade = rig.look.sharedProfile.components.OfType<StudioLook>().Single();
            PlayerLoop.Run(1);
            Assert.Equal("Warm", LightsOn(rig));
            // Digit 2 selects ColdNight: only the moon light on and a dark blue ambient.
            Press(Key.Digit2);
            Assert.Equal(ArtCheckRig.Preset.ColdNight, rig.preset);
            Assert.Equal("Moon", LightsOn(rig));
            Assert.Equal(new Color(.02f, .025f, .05f), grade.ambient.value);
            Press(Key.Digit3);
            Assert.Equal("Red Teal", LightsOn(rig));
            Assert.Equal(0.8f, grade.bounce.value);
            // Digit 0 turns every light off and sets the ambient to black.
            Press(Key.Digit0);
            Assert.Equal("", LightsOn(rig));
            Assert.Equal(Color.black, grade.ambient.value);
            // Digit 1 brings Warm back and sets bounce to 0.5, replacing the 0.8 from preset 3.
            Press(Key.Digit1);
            Assert.Equal("Warm", LightsOn(rig));
            Assert.Equal(0.5f, grade.bounce.value);
            // The character's own offsets place the warm light (not orbiting), red and teal, unscaled.
            var cast = rig.character.GetComponent<ArtCheckLights>();
            // Exact equality shows the character's offsets become the light positions unchanged.
            Assert.Equal(cast.warm, (Vector2)rig.warm.transform.position);
            Assert.Equal(cast.teal, (Vector2)rig.teal.transform.position);
            // Warm uses 2700 K, the same temperature KelvinGivesBlackBodyColours checks.
            Assert.Equal(ArtCheckRig.Kelvin(2700), rig.warm.color);

            // P: the pixel close-up, with its camera, look, sprites and character label; P again undoes it all.
            Press(Key.P);
            var ppc = rig.view.GetComponent<PixelPerfectCamera>();
            Assert.NotNull(ppc);
            // The reference resolution is 170x96 at 32 pixels per unit.
            Assert.Equal((32, 170, 96), (ppc.assetsPPU, ppc.refResolutionX, ppc.refResolutionY));
            Assert.Equal(StudioView.PixelArt, grade.view.value);
            Assert.Equal((5, 0.5f, 1.25f), (grade.lightSteps.value, grade.dither.value, grade.contrast.value));
            Assert.Same(rig.subjectPixel, rig.subject.sprite);
            // The floor keeps its smooth sprite in pixel mode, while the subject switches to its
            // pixel one.
            Assert.Same(rig.floorSmooth, rig.floor.sprite);
            Assert.Equal("px", rig.character.GetComponentInChildren<SpriteResolver>().GetLabel());
            Assert.True(rig.character.transform.Find("px").gameObject.activeSelf);
            Assert.False(rig.character.transform.Find("smooth").gameObject.activeSelf);
            // Pixel mode sets compose to Materials; leaving it sets it back to Screen.
            Assert.Equal(StudioCompose.Materials, StudioFeature.Find().compose);
            Press(Key.P);
            Assert.Null(rig.view.GetComponent<PixelPerfectCamera>());
            Assert.Equal(StudioView.HD, grade.view.value);
            Assert.Equal(StudioCompose.Screen, StudioFeature.Find().compose);
            Assert.Equal((0, 0f, 1f), (grade.lightSteps.value, grade.dither.value, grade.contrast.value));
            Assert.Same(rig.subjectSmooth, rig.subject.sprite);
            Assert.Equal("smooth", rig.character.GetComponentInChildren<SpriteResolver>().GetLabel());
            // Leaving pixel mode also brings the floor size back to 6x3.6 and the zoom to 1.5.
            Assert.True(Vector2.Distance(new Vector2(6f, 3.6f), rig.floor.size) < 1e-5f);
            Assert.Equal(1.5f, rig.view.orthographicSize);

            // Two keys in one frame: the digit wins, the other is not taken.
            Keyboard.current.SetKey(Key.P, true);
            Keyboard.current.SetKey(Key.Digit2, true);
            PlayerLoop.Run(1);
            Keyboard.current.SetKey(Key.P, false);
            Keyboard.current.SetKey(Key.Digit2, false);
            Assert.Equal(ArtCheckRig.Preset.ColdNight, rig.preset);
            Assert.False(rig.pixel);

            // O: the warm light orbits the subject once every orbitSeconds from 135 degrees, radius 1.27.
            Press(Key.O);
            // A quarter of orbitSeconds from a start of 135° gives x = -1.27·sin 135° ≈ -0.898 and
            // y = 1.27·cos 135° ≈ -0.898, checked to three decimals.
            rig.SetOrbitTime(rig.orbitSeconds / 4f);
            Assert.Equal(-1.27f * Mathf.Sin(Mathf.PI * .75f), rig.warm.transform.position.x, 3);
            Assert.Equal(1.27f * Mathf.Cos(Mathf.PI * .75f), rig.warm.transform.position.y, 3);
            var before = rig.warm.transform.position;
            // Ten more frames must move the light, so the orbit advances with frames as well as
            // through SetOrbitTime.
            PlayerLoop.Run(10);
            Assert.NotEqual(before, rig.warm.transform.position);
        }

        [Fact]
        public void KelvinGivesBlackBodyColours()
        {
            var candle = ArtCheckRig.Kelvin(1500);
            // At 1500 K red is full and blue is zero.
            Assert.Equal((1f, 0f), (candle.r, candle.b));
            var torch = ArtCheckRig.Kelvin(2700);
            Assert.Equal(1f, torch.r);
            Assert.Equal(0.654f, torch.g, 2);
            Assert.Equal(0.343f, torch.b, 2);
            // 6600 K gives pure white.
            Assert.Equal(new Color(1f, 1f, 1f), ArtCheckRig.Kelvin(6600));
            var sky = ArtCheckRig.Kelvin(7500);
            // Above 6600 K blue stays full and red falls below green.
            Assert.True(sky.r < sky.g && sky.g < 1f && sky.b == 1f, sky.ToString());
        }

        [Fact]
        public void BlockTilePicksOneVariantPerBlockAndItsCellFromTheTop()
        {
            var tile = ScriptableObject.CreateInstance<BlockTile>();
            // With size 2, the test treats each block as 2x2 cells, so each variant gets four
            // sprites.
            tile.size = 2;
            tile.variants = Enumerable.Range(0, 3).Select(v => new BlockTile.Variant
                { tiles = Enumerable.Range(0, 4).Select(i => Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero, 16f)).ToArray() }).ToArray();
            var map = new GameObject("Grid").AddComponent<Grid>().gameObject.AddComponent<Tilemap>();
            (int variant, int index) Where(int x, int y)
            {
                map.SetTile(new Vector3Int(x, y, 0), tile);
                var sprite = map.GetSprite(new Vector3Int(x, y, 0));
                Assert.Same(sprite, tile.SpriteAt(new Vector3Int(x, y, 0)));
                for (int v = 0; v < 3; v++)
                    if (Array.IndexOf(tile.variants[v].tiles, sprite) is var i && i >= 0) return (v, i);
                throw new Exception("no sprite at " + x + "," + y);
            }
            // One block, row by row from its top-left, negative cells included (x -2..-1 is block -1).
            foreach (var (bx, by) in new[] { (0, 0), (-1, 0), (3, -2) })
            {
                // Block (bx, by) has its top-left cell at (2bx, 2by+1); for example, block (3, -2)
                // covers x 6..7 and y -4..-3, with its top row at y -3.
                var v = Where(2 * bx, 2 * by + 1).variant;
                // Indices run 0 and 1 along the top row, then 2 and 3 along the bottom row.
                Assert.Equal(new[] { (v, 0), (v, 1), (v, 2), (v, 3) },
                    new[] { Where(2 * bx, 2 * by + 1), Where(2 * bx + 1, 2 * by + 1), Where(2 * bx, 2 * by), Where(2 * bx + 1, 2 * by) });
            }
            // Within a group of 4x4 blocks the variant steps by one a block east and by two a block north.
            int at = Where(0, 0).variant;
            Assert.Equal((at + 1) % 3, Where(2, 0).variant);
            Assert.Equal((at + 2) % 3, Where(0, 2).variant);
            // A variant short of tiles leaves its cells empty; no variants, nothing.
            tile.variants[0].tiles = tile.variants[1].tiles = tile.variants[2].tiles = tile.variants[2].tiles.Take(1).ToArray();
            Assert.Null(tile.SpriteAt(new Vector3Int(0, 0, 0)));
            Assert.NotNull(tile.SpriteAt(new Vector3Int(0, 1, 0)));
            // An empty variants array must give null rather than throw.
            tile.variants = new BlockTile.Variant[0];
            Assert.Null(tile.SpriteAt(Vector3Int.zero));
        }
    }
}
