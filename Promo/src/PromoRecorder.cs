/*
 * Records named promo takes to numbered JPEG frames, and runs a lighting toggle test that logs
 * screen brightness. Record and ToggleTest start a coroutine on a new GameObject and hold the
 * static Busy flag until it ends; Log gathers the outcome for the caller to read. For each take,
 * Run calls RecordTake, which opens the room and, when the take has a path, plans a collision-free
 * route with Plan. Plan uses Fits, Snap, Leg, Shortcut and Rounded to build that route. Each frame
 * sets m_Frame, which LateUpdate applies to the camera, and places the avatar along the route by
 * distance.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using WelraRel.LightsStudio;
using WelraRel.LightsStudio.Demo;
using UnityEngine;

namespace Promo
{
    /// <summary>
    /// Records promo takes. Each take opens a room and frames the camera on a
    /// fixed or moving view. It walks the avatar along a route that keeps
    /// clear of the room's colliders, and writes every rendered frame as a
    /// JPEG, with the studio lighting on or off.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class PromoRecorder : MonoBehaviour
    {
        /// <summary>
        /// One recording: the room whose number is matched, the run length in seconds, the camera
        /// pose at start and end, the avatar route, and optional per-frame and setup hooks.
        /// </summary>
        public sealed class Take
        {
            public string name;
            public int room;
            /// <summary>
            /// Run length; the frame count is seconds × 30, rounded, so 0 writes only the warm-up
            /// frames, and only for a "_dbg" folder.
            /// </summary>
            public float seconds;
            /// <summary>Camera offset from the room centre; x, y, orthographic size.</summary>
            public Vector3 from;
            /// <summary>
            /// End pose, in the same x, y, size form as from; the camera moves to it with a
            /// SmoothStep ease over the take.
            /// </summary>
            public Vector3 to;
            /// <summary>Waypoints as offsets from the room centre; null hides the avatar and leaves it where it stands.</summary>
            public Vector2[] path;
            /// <summary>
            /// Sets the avatar's lamp when the room opens, before prepare and tick run, and only
            /// when a LabGame is running.
            /// </summary>
            public bool lamp = true;
            /// <summary>
            /// Called every frame, warm-up included, with the take's progress u in [0, 1], after
            /// the avatar is placed and before the frame is read back.
            /// </summary>
            public System.Action<PromoRecorder, float> tick;
            /// <summary>
            /// Called once, after the room is open and the lamp is set, and before the path is
            /// planned.
            /// </summary>
            public System.Action<LabGame> prepare;
        }

        /// <summary>
        /// Shared x, y and size used by two ViewTakes and as the base of SensorFrame.
        /// </summary>
        static readonly Vector3 Whole = new Vector3(-24.9217f, 20.5441f, 13.13f);
        /// <summary>
        /// Taken from Whole: 5.75 units left and 12.2 units down, with its own orthographic size of
        /// 2.32.
        /// </summary>
        public static readonly Vector3 SensorFrame = new Vector3(Whole.x - 5.75f, Whole.y - 12.2f, 2.32f);
        /// <summary>
        /// Used when a LabGame exists; each path is given as room-centre offsets and rerouted by
        /// Plan around colliders.
        /// </summary>
        public static readonly Take[] Takes = {
            new Take {
                name = "craftsteel",
                room = 257,
                seconds = 2f,
                from = new Vector3(0.15f, 0.9f, 2.25f),
                to = new Vector3(0.15f, 0.9f, 2.05f),
                path = null,
                lamp = false
            },
            new Take {
                name = "bounds",
                room = 342,
                seconds = 3.5f,
                from = new Vector3(-4.60f, 0.0f, 1.55f),
                to = new Vector3(-4.60f, 0.0f, 1.55f),
                path = null,
                lamp = false
            },
            new Take {
                name = "jumping_test",
                room = 214,
                seconds = 0f,
                from = new Vector3(-3.5f, -11.1f, 1.55f),
                to = new Vector3(-3.5f, -11.1f, 1.55f),
                path = new Vector2[] {new Vector2(-4.0f, -11.6f), new Vector2(-0.4f, -11.6f)}
            },
            new Take {
                name = "books",
                room = 214,
                seconds = 9.0f,
                from = new Vector3(-9.45f, -13.35f, 1.85f),
                to = new Vector3(-4.55f, -14.45f, 1.60f),
                path = new Vector2[] {new Vector2(-4.0f, -11.6f), new Vector2(-2.6f, -14.3f), new Vector2(-8.0f, -16.1f)}
            },
            new Take {
                name = "operators_modern",
                room = 260,
                seconds = 7.5f,
                from = new Vector3(-1.55f, 10.15f, 1.55f),
                to = new Vector3(-1.55f, 10.15f, 1.55f),
                path = new Vector2[] {new Vector2(-2.2f, 9.55f), new Vector2(2.2f, 9.55f)},
                tick = (recorder, u) =>
                {
                    // sweep the room's day-night cycle over the take
                    if (recorder.m_Day != null)
                    {
                        // Maps progress u from 0 to 1 onto the day time from 0.27 to 0.97, e.g. u
                        // = 0.5 gives 0.62; Apply makes the room show it.
                        recorder.m_Day.time = Mathf.Lerp(0.27f, 0.97f, u);
                        recorder.m_Day.Apply();
                    }
                }
            },
            new Take {
                name = "embedded",
                room = 112,
                seconds = 10f,
                from = new Vector3(-2.55f, -0.55f, 1.55f),
                to = new Vector3(-2.55f, -0.55f, 1.55f),
                path = new Vector2[] {new Vector2(-1.9f, -1.25f), new Vector2(-4.6f, -0.95f), new Vector2(-1.9f, -0.95f)},
                tick = (recorder, u) =>
                {
                    // the lamp switches on halfway through
                    LabGame.Instance.player.lamp.enabled = u > 0.5f;
                }
            },
            new Take {
                name = "wrinkle",
                room = 81,
                seconds = 12f,
                from = new Vector3(4.20f, -16.25f, 1.88f),
                to = new Vector3(4.20f, -16.25f, 1.88f),
                path = new Vector2[] {new Vector2(0.0f, -16.6f), new Vector2(4.2f, -16.6f), new Vector2(4.2f, -12.6f), new Vector2(1.6f, -12.6f)}
            },
            new Take {
                name = "box_stack_target",
                room = 334,
                seconds = 16f,
                from = new Vector3(0.48f, 12.85f, 1.55f),
                to = new Vector3(0.48f, 12.85f, 1.55f),
                path = new Vector2[] {new Vector2(1.2f, 12.25f), new Vector2(-1.35f, 12.25f), new Vector2(-1.35f, 12.25f), new Vector2(1.2f, 12.25f), new Vector2(1.2f, 12.25f), new Vector2(1.2f, 12.25f)},
                prepare = game => game.SetDoor("3-7", false)
            },
            new Take {
                name = "imagedrop",
                room = 355,
                seconds = 24f,
                from = new Vector3(0f, 4.3f, 1.55f),
                to = new Vector3(0f, 4.3f, 1.55f),
                path = new Vector2[] {new Vector2(-1.66f, 4.34f), new Vector2(0.54f, 4.34f), new Vector2(0.54f, 5.54f), new Vector2(-1.02f, 5.54f), new Vector2(-1.02f, 3.14f), new Vector2(0.54f, 3.14f), new Vector2(0.54f, 4.34f), new Vector2(1.98f, 4.34f), new Vector2(1.98f, 6.14f), new Vector2(0.06f, 6.14f), new Vector2(0.06f, 2.54f), new Vector2(1.98f, 2.54f), new Vector2(1.98f, 5.54f), new Vector2(-1.66f, 5.54f), new Vector2(-1.66f, 4.34f)}
            }
        };

        /// <summary>Takes for a scene without a running game: the rooms are
        /// found in the scene and the avatar is not walked.</summary>
        public static readonly Take[] ViewTakes = {
            new Take {
                name = "craftsteel",
                room = 257,
                seconds = 2f,
                from = Whole,
                to = Whole,
                path = null,
                lamp = false
            },
            new Take {
                name = "bounds",
                room = 342,
                seconds = 3.5f,
                from = Whole,
                to = Whole,
                path = null,
                lamp = false
            },
            new Take {
                name = "imagedrop",
                room = 340,
                seconds = 0f,
                from = new Vector3(-29.25f, 9.80f, 13.13f),
                to = new Vector3(-29.25f, 9.80f, 13.13f),
                path = null
            },
            new Take {
                name = "imagedrop_l",
                room = 355,
                seconds = 0f,
                from = new Vector3(-29.25f, 9.80f, 13.13f),
                to = new Vector3(-29.25f, 9.80f, 13.13f),
                path = null
            },
            new Take {
                name = "imagedrop_m",
                room = 369,
                seconds = 0f,
                from = new Vector3(-29.25f, 9.80f, 13.13f),
                to = new Vector3(-29.25f, 9.80f, 13.13f),
                path = null
            },
            new Take {
                name = "imagedrop_r",
                room = 384,
                seconds = 0f,
                from = new Vector3(-29.25f, 9.80f, 13.13f),
                to = new Vector3(-29.25f, 9.80f, 13.13f),
                path = null
            },
            new Take {
                name = "embedded",
                room = 379,
                seconds = 0f,
                from = new Vector3(-34.58f, 30.20f, 13.13f),
                to = new Vector3(-34.58f, 30.20f, 13.13f),
                path = null
            },
            new Take {
                name = "wrinkle",
                room = 242,
                seconds = 12f,
                from = new Vector3(-29.25f, 12.54f, 13.13f),
                to = new Vector3(-29.25f, 12.54f, 13.13f),
                path = new Vector2[] {new Vector2(-29.25f, 10.00f), new Vector2(-29.25f, 14.30f), new Vector2(-32.55f, 14.30f), new Vector2(-32.55f, 12.54f)}
            }
        };

        /// <summary>
        /// True from Record or ToggleTest until its coroutine finishes; a second request in between
        /// gets "busy" and starts nothing.
        /// </summary>
        public static bool Busy { get; private set; }
        /// <summary>
        /// Reset at each start and appended to as the run goes: unknown take names, route lengths
        /// and clearances, take results, debug probes, or brightness values.
        /// </summary>
        public static string Log { get; private set; }

        /// <summary>
        /// Starts recording in the background and returns a status string at once. names is a
        /// comma-separated list of "take[:on|off[:suffix]]"; width and height set the render target
        /// size.
        /// </summary>
        public static string Record(string names, int width, int height)
        {
            if (!Application.isPlaying) return "enter Play mode first";
            if (Busy) return "busy";
            // Set before the coroutine starts, so a call made in the same frame is already
            // refused.
            Busy = true;
            Log = "";
            var go = new GameObject("Promo Recorder");
            go.AddComponent<PromoRecorder>().StartCoroutine(go.GetComponent<PromoRecorder>().Run(names, width, height));
            return "recording";
        }

        /// <summary>
        /// Drives all requested takes in order, then restores the studio, its quality, the camera
        /// and the frame rate, and destroys this object.
        /// </summary>
        IEnumerator Run(string names, int width, int height)
        {
            // Makes game time advance by exactly 1/30 s per rendered frame however slowly frames
            // are written, so each take gives seconds × 30 evenly spaced frames.
            Time.captureFramerate = 30;
            var feature = StudioFeature.Find();
            // The current quality is saved, forced to Ultra for recording, and restored after all
            // takes.
            var quality = feature != null ? feature.quality : StudioQuality.Ultra;
            if (feature != null) feature.quality = StudioQuality.Ultra;
            var game = LabGame.Instance;
            // The game's view camera when a game runs, otherwise the main camera; LateUpdate
            // frames this camera during takes.
            m_View = game != null ? game.view : Camera.main;

            // The camera draws into this offscreen target at the requested size, and tex reads it
            // back as RGB for JPEG encoding.
            var rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            var tex = new Texture2D(width, height, TextureFormat.RGB24, false);
            m_View.targetTexture = rt;
            m_View.rect = new Rect(0, 0, 1, 1);

            // Starts a game that is not playing yet, then waits 20 frames before the first take.
            if (game != null && !game.Playing)
            {
                // Calls LabHud's non-public StartGame by name; renaming that method makes this throw.
                typeof(LabHud).GetMethod("StartGame", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(game.hud, new object[] { true });
                yield return Wait(20);
            }

            // Takes are looked up by name with List.Find, so the first entry with a matching name
            // wins.
            var all = new List<Take>(game != null ? Takes : ViewTakes);
            foreach (var entry in names.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // "books:off:dbg" splits into name "books", state "off" and suffix "dbg".
                var parts = entry.Trim().Split(':');
                var take = all.Find(t => t.name == parts[0]);
                if (take == null) { Log += "no take " + parts[0] + "; "; continue; }
                // The studio is on unless the second part is exactly "off"; any other word, or
                // none, means on.
                var on = parts.Length < 2 || parts[1] != "off";
                // The folder name carries name, state, height and optional suffix, e.g.
                // "Recordings/Takes/books_on_1080"; a "dbg" suffix makes it end in "_dbg", which
                // turns on debug output in RecordTake.
                yield return RecordTake(game, take, on, rt, tex, "Recordings/Takes/" + take.name + "_" + (on ? "on" : "off") + "_" + height + (parts.Length > 2 ? "_" + parts[2] : ""));
                Log += take.name + ":" + (on ? "on" : "off") + " ";
            }

            // Leaves the studio switched on after the run, whatever state the last take used.
            SetStudio(game, true);
            if (feature != null) feature.quality = quality;
            m_Framing = false;
            m_View.targetTexture = null;
            Time.captureFramerate = 0;
            Object.Destroy(rt);
            Object.Destroy(tex);
            Busy = false;
            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Opens the take's room, sets up the avatar and route, then renders the 30 warm-up frames
        /// and the take's frames, writing each recorded frame to folder.
        /// </summary>
        IEnumerator RecordTake(LabGame game, Take take, bool on, RenderTexture rt, Texture2D tex, string folder)
        {
            Vector2 centre;
            var player = game != null ? game.player : null;
            if (game != null)
            {
                var room = System.Array.Find(game.rooms, r => r.number == take.room);
                game.Open(room);
                // Waits until the game reports the room as current, giving up after 2000 frames,
                // then lets it settle for 40 more.
                for (var i = 0; i < 2000 && game.Room != room; i++) yield return null;
                yield return Wait(40);
                centre = room.transform.position;
                m_Day = room.GetComponentInChildren<StudioDayNight>(true);
                // Sets the lamp for the start of the take; a tick may still change it while frames
                // are recorded.
                player.lamp.enabled = take.lamp;
                if (take.prepare != null) take.prepare(game);
                // With no path the avatar's renderers, emitters and occluders are disabled, so it
                // neither shows nor lights nor shadows the frame; with a path all three are
                // enabled again.
                foreach (var r in player.GetComponentsInChildren<Renderer>(true)) r.enabled = take.path != null;
                foreach (var e in player.GetComponentsInChildren<StudioEmitter>(true)) e.enabled = take.path != null;
                foreach (var o in player.GetComponentsInChildren<StudioOccluder>(true)) o.enabled = take.path != null;
            }
            else
            {
                var room = System.Array.Find(Object.FindObjectsByType<LabRoom>(FindObjectsInactive.Include, FindObjectsSortMode.None), r => r.number == take.room);
                centre = room.transform.position;
            }

            List<Vector2> way = null;
            // The avatar's 2D body; it is made kinematic for a walked take and set back to dynamic
            // at the end.
            var body = player != null ? player.GetComponent<Rigidbody2D>() : null;
            if (player != null && take.path != null)
            {
                // Plans in world space around the room centre, treating the avatar's own colliders
                // as free space; clear is the margin that succeeded, or 0 for the straight-line
                // fallback.
                way = Plan(take.path, centre, player.transform, out var clear);
                Log += $"[{take.name}: {Length(way):0.0} units, {clear:0.00} clear] ";
                Directory.CreateDirectory("Recordings/Takes");
                // Writes the planned route as room-centre offsets, one "x y" pair per line with
                // three decimals.
                File.WriteAllLines("Recordings/Takes/" + take.name + "_way.txt",
                    way.ConvertAll(p => $"{p.x - centre.x:0.000} {p.y - centre.y:0.000}"));
                // Kinematic, so gravity and collisions do not move the avatar away from where
                // Place puts it each frame.
                body.bodyType = RigidbodyType2D.Kinematic;
            }

            SetStudio(game, on);
            m_Framing = true;
            // e.g. 9 seconds gives 270 recorded frames, numbered 00000 to 00269.
            var frames = Mathf.RoundToInt(take.seconds * 30f);
            Directory.CreateDirectory(folder);
            // Clears earlier JPEGs so a shorter retake leaves no stale frames behind.
            foreach (var old in Directory.GetFiles(folder, "*.jpg")) File.Delete(old);
            // The loop starts 30 frames early as a warm-up: u stays at 0, so the
            // camera and avatar hold their start pose while the lighting settles. Those frames are
            // written only for a "_dbg" folder. A take with 0 seconds writes no frames unless it
            // is a "_dbg" take.
            for (var i = -30; i < frames; i++)
            {
                // Progress is i / 30 / seconds: for a 2 s take, i = 30 gives 0.5 and the last
                // frame, i = 59, gives about 0.983, so u reaches 1 only if rounding adds a frame.
                var u = i <= 0 ? 0f : Mathf.Clamp01(i / 30f / take.seconds);
                // SmoothStep eases the camera's x, y and size from start to end, slow at both
                // ends.
                var camera = Vector3.Lerp(take.from, take.to, Mathf.SmoothStep(0f, 1f, u));
                m_Frame = new Vector3(centre.x + camera.x, centre.y + camera.y, camera.z);

                // Eased progress times the route length gives the distance walked so far; At turns
                // that distance into a point on the route.
                if (way != null) player.Place(At(way, Eased(u, take.seconds) * Length(way)));
                take.tick?.Invoke(this, u);
                yield return new WaitForEndOfFrame();
                // During the first 10 warm-up frames of a debug take, the studio's per-camera
                // state is appended to Log.
                if (folder.EndsWith("_dbg") && i < -20) Log += Probe(m_View) + " | ";

                if (i >= 0 || folder.EndsWith("_dbg"))
                {
                    RenderTexture.active = rt;
                    tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                    RenderTexture.active = null;
                    // Debug folders shift the index by 30, so the warm-up frames are numbered from
                    // 00000; otherwise the first real frame is 00000.
                    File.WriteAllBytes(folder + "/" + (i + (folder.EndsWith("_dbg") ? 30 : 0)).ToString("00000") + ".jpg", tex.EncodeToJPG(95));
                }
            }

            // Runs after every frame, so a walked take hands the body back to physics.
            if (body != null) body.bodyType = RigidbodyType2D.Dynamic;
        }

        /// <summary>Room transition test: start play, wait 90 frames, switch
        /// the studio off, wait 30 frames, open the given room, wait 60
        /// frames, switch the studio back on, and log the mean brightness of
        /// the rendered screen for each of the next 80 frames.</summary>
        public static string ToggleTest(int room)
        {
            if (Busy) return "busy";
            Busy = true;
            Log = "";
            var go = new GameObject("Promo Toggle Test");
            go.AddComponent<PromoRecorder>().StartCoroutine(go.GetComponent<PromoRecorder>().Toggle(room));
            return "testing";
        }

        /// <summary>
        /// Works on the running LabGame and starts a game if none is playing, as Record does.
        /// </summary>
        IEnumerator Toggle(int number)
        {
            var game = LabGame.Instance;
            if (!game.Playing)
                typeof(LabHud).GetMethod("StartGame", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(game.hud, new object[] { true });
            yield return Wait(90);
            SetStudio(game, false);
            yield return Wait(30);
            game.Open(System.Array.Find(game.rooms, r => r.number == number));
            yield return Wait(60);
            SetStudio(game, true);
            for (var i = 0; i < 80; i++)
            {
                // The screen has to be drawn before it is read: CaptureScreenshot
                // at Update order reads the back buffer before the game renders
                // this frame, so it would always report the previous one.
                yield return new WaitForEndOfFrame();
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                var p = tex.GetPixels32();
                long sum = 0;
                // Samples every 97th pixel and sums its three channels, so large captures take a
                // small fraction of the work.
                for (var j = 0; j < p.Length; j += 97) sum += p[j].r + p[j].g + p[j].b;
                // Scales the sampled sum back up to a per-channel mean in 0 to 255: with 97,000
                // pixels of grey 128, 1,000 samples sum to 384,000, and 384,000 × 97 / 291,000 =
                // 128.
                Log += (sum * 97 / (3 * p.Length)).ToString() + " ";
                Object.Destroy(tex);
            }
            Busy = false;
            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Reads private per-camera state from StudioFeature by reflection and formats it for the
        /// debug log; it returns "no state" when the camera has no entry.
        /// </summary>
        static string Probe(Camera view)
        {
            var feature = StudioFeature.Find();
            // m_States is read as a dictionary keyed by camera.
            var states = typeof(StudioFeature).GetField("m_States", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(feature) as System.Collections.IDictionary;
            var state = states != null && states.Contains(view) ? states[view] : null;
            if (state == null) return "no state";
            var type = state.GetType();
            return "print " + type.GetField("m_Print", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(state)
                + " held " + type.GetField("m_PrintHeld", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(state)
                + " history " + type.GetProperty("HasHistory", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(state)
                + " frame " + type.GetProperty("Frame", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(state);
        }

        // A grid search over the free cells, a 20 cm cell, diagonals allowed
        // only where both flanks are free; the path keeps the avatar's radius
        // plus a margin from any obstacle, and is shortcut down to its visible
        // corners. If nothing is found the margin is eased in 10 cm steps down
        // to one cell; failing that the places are joined directly and a
        // clearance of zero is reported.
        static readonly Collider2D[] s_Hits = new Collider2D[8];

        /// <summary>
        /// Builds a world-space route through places, which are room-centre offsets, trying margins
        /// from widest to narrowest and returning the first route that joins every pair of places.
        /// </summary>
        static List<Vector2> Plan(Vector2[] places, Vector2 centre, Transform probe, out float clear)
        {
            // Makes colliders match transforms moved this frame before the overlap queries run.
            Physics2D.SyncTransforms();
            // The last margin is one cell, 0.2, so the avatar always keeps its radius plus at
            // least that much while any grid route exists.
            foreach (var margin in new[] { 0.50f, 0.40f, 0.30f, Cell })
            {
                clear = margin;
                // An 18 × 10 unit area around the centre at 0.2 spacing gives 91 × 51 sample
                // points; each is free when a circle of Radius + margin fits there.
                var w = Mathf.RoundToInt(18f / Cell) + 1;
                var h = Mathf.RoundToInt(10f / Cell) + 1;
                var free = new bool[w, h];
                for (var x = 0; x < w; x++) for (var y = 0; y < h; y++)
                    free[x, y] = Fits(centre + new Vector2(-9f + x * Cell, -5f + y * Cell), Radius + margin, probe);

                var way = new List<Vector2>();
                var ok = true;
                for (var i = 1; i < places.Length && ok; i++)
                {
                    // Each place snaps to its nearest free cell first, so a place inside an
                    // obstacle still starts or ends on free ground.
                    var leg = Leg(free, w, h, Snap(free, w, h, places[i - 1]), Snap(free, w, h, places[i]));
                    if (leg == null) { ok = false; break; }
                    for (var j = 0; j < leg.Count; j++) leg[j] += centre;
                    // A slightly smaller radius (0.9 × margin) lets straight cuts pass where grid
                    // steps kept the full margin.
                    leg = Shortcut(leg, Radius + margin * 0.9f, probe);
                    // Every later leg drops its first point, which repeats the end of the previous
                    // leg; a leg between two places that snap to the same cell has one point and
                    // adds nothing.
                    way.AddRange(i == 1 ? leg : leg.GetRange(1, leg.Count - 1));
                }
                if (!ok) continue;
                // pull corners in to an arc, without stepping back to the line
                for (var i = 0; i < 4; i++) way = Rounded(way, Radius + margin * 0.6f, probe);
                return way;
            }

            // Reached only when some pair of places could not be joined at any margin; the places
            // are then joined by straight lines.
            clear = 0f;
            var direct = new List<Vector2>();
            foreach (var p in places) direct.Add(centre + p);
            return direct;
        }

        /// <summary>
        /// True when a circle of the given radius at that point touches no non-trigger collider
        /// other than those on probe and its children, so the avatar never blocks itself.
        /// </summary>
        static bool Fits(Vector2 at, float radius, Transform probe)
        {
            // At most eight overlapping colliders are read into the shared buffer.
            var count = Physics2D.OverlapCircle(at, radius, new ContactFilter2D { useTriggers = false }, s_Hits);
            for (var i = 0; i < count; i++) if (!s_Hits[i].transform.IsChildOf(probe)) return false;
            return true;
        }

        /// <summary>
        /// Checks a straight sweep by testing circles no more than 0.08 apart, both ends included:
        /// a 1.0 unit segment takes 13 steps and 14 tests.
        /// </summary>
        static bool Clear(Vector2 a, Vector2 b, float radius, Transform probe)
        {
            var steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 0.08f));
            for (var i = 0; i <= steps; i++) if (!Fits(Vector2.Lerp(a, b, (float)i / steps), radius, probe)) return false;
            return true;
        }

        /// <summary>
        /// Turns a room-centre offset into grid indices, then picks the free cell nearest that
        /// guess; with no free cell at all the guess is returned as it stands.
        /// </summary>
        static Vector2Int Snap(bool[,] free, int w, int h, Vector2 place)
        {
            // e.g. offset (0.0, 0.0) rounds to cell (45, 25), the centre of the 91 × 51 grid.
            var guess = new Vector2Int(Mathf.RoundToInt((place.x + 9f) / Cell), Mathf.RoundToInt((place.y + 5f) / Cell));
            var best = guess;
            var bestSqr = float.MaxValue;
            // Only a strictly closer cell replaces the best, so among equally near cells the one
            // scanned first, lowest x and then lowest y, wins.
            for (var x = 0; x < w; x++) for (var y = 0; y < h; y++)
                if (free[x, y] && (new Vector2Int(x, y) - guess).sqrMagnitude is var d && d < bestSqr) { bestSqr = d; best = new Vector2Int(x, y); }
            return best;
        }

        /// <summary>Shortest path over the free cells, eight neighbours, as
        /// offsets from the room centre; null when the target cannot be
        /// reached.</summary>
        static List<Vector2> Leg(bool[,] free, int w, int h, Vector2Int from, Vector2Int to)
        {
            var cost = new float[w, h];
            var parent = new Vector2Int[w, h];
            var done = new bool[w, h];
            for (var x = 0; x < w; x++) for (var y = 0; y < h; y++) cost[x, y] = float.MaxValue;
            cost[from.x, from.y] = 0f;
            var open = new List<Vector2Int> { from };

            // Dijkstra: a linear scan picks the cheapest open cell each time. A cell can be queued
            // more than once, so the done check skips the older, costlier entries.
            while (open.Count > 0)
            {
                var next = 0;
                for (var i = 1; i < open.Count; i++)
                    if (cost[open[i].x, open[i].y] < cost[open[next].x, open[next].y]) next = i;
                var at = open[next];
                open.RemoveAt(next);
                if (done[at.x, at.y]) continue;
                done[at.x, at.y] = true;

                if (at == to)
                {
                    var way = new List<Vector2>();
                    // Follows parent links back from the target to the start, then reverses them
                    // so the route runs start to target.
                    for (var step = to; ; step = parent[step.x, step.y])
                    {
                        way.Add(new Vector2(-9f + step.x * Cell, -5f + step.y * Cell));
                        if (step == from) break;
                    }
                    way.Reverse();
                    return way;
                }

                for (var dx = -1; dx <= 1; dx++) for (var dy = -1; dy <= 1; dy++)
                {
                    var n = new Vector2Int(at.x + dx, at.y + dy);
                    if (dx == 0 && dy == 0 || n.x < 0 || n.y < 0 || n.x >= w || n.y >= h) continue;
                    if (!free[n.x, n.y] || done[n.x, n.y]) continue;
                    // A diagonal step is allowed only when both cells it passes between are free,
                    // so the route never squeezes past a corner.
                    if (dx != 0 && dy != 0 && (!free[at.x + dx, at.y] || !free[at.x, at.y + dy])) continue;
                    // Straight steps cost 1 and diagonals about √2, so path cost is close to grid
                    // distance.
                    var stepped = cost[at.x, at.y] + (dx != 0 && dy != 0 ? 1.4142f : 1f);
                    if (stepped >= cost[n.x, n.y]) continue;
                    cost[n.x, n.y] = stepped;
                    parent[n.x, n.y] = at;
                    open.Add(n);
                }
            }
            return null;
        }

        /// <summary>
        /// Greedy line-of-sight pruning: from each kept point it jumps to the farthest later point
        /// reachable in one clear sweep, or to the next point if none is.
        /// </summary>
        static List<Vector2> Shortcut(List<Vector2> way, float radius, Transform probe)
        {
            var kept = new List<Vector2> { way[0] };
            for (var i = 0; i < way.Count - 1;)
            {
                var jump = i + 1;
                // Scans from the end backwards, so the first clear point found is the farthest
                // one.
                for (var j = way.Count - 1; j > i + 1; j--)
                    if (Clear(way[i], way[j], radius, probe)) { jump = j; break; }
                kept.Add(way[jump]);
                i = jump;
            }
            return kept;
        }

        /// <summary>Replaces every inner corner by two points a quarter of the
        /// way along its two legs, wherever the cut stays clear of obstacles;
        /// otherwise the corner is kept.</summary>
        static List<Vector2> Rounded(List<Vector2> way, float radius, Transform probe)
        {
            // Each pass replaces a corner by two points a quarter of the way along its legs;
            // Plan's four passes smooth the corner further each time.
            const float cut = 0.25f;
            var kept = new List<Vector2> { way[0] };
            {
                for (var j = 1; j < way.Count - 1; j++)
                {
                    var first = Vector2.Lerp(way[j], way[j - 1], cut);
                    var second = Vector2.Lerp(way[j], way[j + 1], cut);
                    // The cut is tested from the last point already kept, which may itself be a
                    // new cut point, so the checked line is the one actually walked.
                    if (Clear(kept[kept.Count - 1], first, radius, probe) && Clear(first, second, radius, probe))
                    {
                        kept.Add(first);
                        kept.Add(second);
                    }
                    else kept.Add(way[j]);
                }
            }
            kept.Add(way[way.Count - 1]);
            return kept;
        }

        /// <summary>
        /// Total polyline length; a route of zero or one point has length 0.
        /// </summary>
        static float Length(List<Vector2> way)
        {
            var sum = 0f;
            for (var i = 1; i < way.Count; i++) sum += Vector2.Distance(way[i - 1], way[i]);
            return sum;
        }

        /// <summary>
        /// Point reached after walking distance along the route; a value past the end clamps to the
        /// last point, and a zero-length leg returns its start.
        /// </summary>
        static Vector2 At(List<Vector2> way, float distance)
        {
            for (var i = 1; i < way.Count; i++)
            {
                var leg = Vector2.Distance(way[i - 1], way[i]);
                // The last leg takes any leftover distance, clamped to its end.
                if (distance <= leg || i == way.Count - 1) return Vector2.Lerp(way[i - 1], way[i], leg > 0f ? Mathf.Clamp01(distance / leg) : 0f);
                distance -= leg;
            }
            return way[way.Count - 1];
        }

        /// <summary>Ease in and out over at most the first and last 45% of
        /// the run, normalised so the run ends at one: a full pace in the
        /// middle, no gallop off the point.</summary>
        static float Eased(float u, float seconds)
        {
            // e.g. 9 s gives accel = min(0.45, 0.089) = 0.089 and peak ≈ 1.098; takes of about
            // 1.78 s or shorter use the full 0.45 at each end.
            var accel = Mathf.Min(0.45f, 0.8f / seconds);
            var peak = 1f / (1f - accel);
            if (u < accel) return 0.5f * peak * u * u / accel;
            if (u > 1f - accel) { var r = 1f - u; return 1f - 0.5f * peak * r * r / accel; }
            // The middle is linear at speed peak; the ramps meet it at the same value, so the
            // curve is continuous and reaches 1 at u = 1.
            return 0.5f * peak * accel + peak * (u - accel);
        }

        /// <summary>Prefer LabHud's own switch so the captions and the
        /// screen agree: the HUD button calls the same thing, and its
        /// caption would otherwise name the state the feature remembered.</summary>
        static void SetStudio(LabGame game, bool on)
        {
            // With a game, the HUD's private wanted flag is set by reflection.
            if (game != null)
                typeof(LabHud).GetField("m_LightsStudioWanted", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(game.hud, on);
            else
            {
                // A bare hall has no HUD and no LabGame: the feature's own
                // active switch is the same knob the HUD's button pulls.
                var feature = StudioFeature.Find();
                if (feature != null) feature.SetActive(on);
            }
            StudioFeature.MarkChanged();
        }

        /// <summary>
        /// Yields the given number of frames; 0 returns at once.
        /// </summary>
        static IEnumerator Wait(int frames) { for (var i = 0; i < frames; i++) yield return null; }

        /// <summary>
        /// While true, LateUpdate pins the camera to m_Frame each frame; it stays on from the first
        /// take until Run finishes.
        /// </summary>
        bool m_Framing;
        Camera m_View;

        /// <summary>
        /// Grid spacing in world units, used by the grid size, Snap, Leg and the last margin.
        /// </summary>
        const float Cell = 0.2f;
        const float Radius = 0.34f;
        /// <summary>
        /// Camera target for the current frame: world x and y, and orthographic size in z.
        /// </summary>
        Vector3 m_Frame;
        /// <summary>
        /// The current room's day-night component, looked up again for each take in a running game,
        /// for take ticks that sweep the time of day.
        /// </summary>
        StudioDayNight m_Day;

        /// <summary>
        /// Applies the frame as a full-viewport orthographic view at z = -10.
        /// </summary>
        void LateUpdate()
        {
            if (m_Framing && m_View != null)
            {
                // Runs after every other script (DefaultExecutionOrder(10000)),
                // so nothing else moves the camera during a take.
                m_View.rect = new Rect(0, 0, 1, 1);
                m_View.transform.position = new Vector3(m_Frame.x, m_Frame.y, -10f);
                m_View.orthographicSize = m_Frame.z;
            }
        }
    }
}
