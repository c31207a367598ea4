// The "lab" scene: the Lab demo built in code as its scene would hold it: the camera with the feature, the game,
// the HUD, the probe with its lamp, and seven rooms joined by exits and doors, with their props. `-room N` launches
// into room N. After each frame it prints the one-shot sounds that played.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using WelraRel.LightsStudio;
using WelraRel.LightsStudio.Demo;

namespace Example
{
    /// <summary>
    /// Rooms is indexed by room number, so slot 0 stays default and Rooms[n] describes room n for n
    /// from 1 to 7. Exits lists each doorway once from each side: for example, (1, East, 2) and (2,
    /// West, 1) share door key "1-2". The same key string is given to the plate or sensor and to
    /// the Door built in Room, so a change to a key has to be made in every one of those places.
    /// </summary>
    public static class LabScene
    {
        /// <summary>Where each room stands (the map reads 20 units a column, 12 a row), its title, story and Codex.</summary>
        static readonly (Vector2 at, string title, string story, string[] features)[] Rooms =
        {
            default,
            (new Vector2(0, 0), "Entrance", "The door east is locked. The orange plate opens it while something heavy stands on it.",
                new[] { "Studio Light", "Studio Occluder", "a plate and a door" }),
            (new Vector2(20, 0), "Workshop", "A buzzing tube, a bench with a power strip, and a mood dial for the room's Look.",
                new[] { "Studio Flicker", "Studio Look moods", "a light core" }),
            (new Vector2(40, 0), "Sensor Hall", "The reactor door answers to the sensor: light it with your lamp.",
                new[] { "Studio Probe (On Lit)", "a door" }),
            (new Vector2(20, 12), "Courtyard", "Open sky. The sundial turns the day; the post's shadow follows the sun.",
                new[] { "Studio Day Night", "a Directional sun", "Studio Drop Shadow", "a light core" }),
            (new Vector2(40, 12), "Security", "A camera sweeps and a laser crosses the aisle: both see only light.",
                new[] { "negative light (the shadow orb)", "Studio Light cones" }),
            (new Vector2(60, 12), "Spark Room", "Let out sparks, each a light; click the grid to carve the room.",
                new[] { "many lights", "a carved grid", "a light core" }),
            (new Vector2(60, 0), "Reactor", "Three sockets wait for the light cores.",
                new[] { "Studio Emitter", "the reactor" }),
        };

        /// <summary>The exits of each room: side, room it leads to, door key, place along the wall.</summary>
        static readonly (int from, LabSide side, int to, string door, float along)[] Exits =
        {
            (1, LabSide.East, 2, "1-2", 0f), (2, LabSide.West, 1, "1-2", 0f), (2, LabSide.East, 3, "", 0f),
            (2, LabSide.North, 4, "", 0f), (3, LabSide.West, 2, "", 0f), (3, LabSide.East, 7, "3-7", 0f),
            (3, LabSide.North, 5, "", 0f), (4, LabSide.South, 2, "", 0f), (4, LabSide.East, 5, "", 0f),
            (5, LabSide.West, 4, "", 0f), (5, LabSide.South, 3, "", 0f), (5, LabSide.East, 6, "", 0f),
            (6, LabSide.West, 5, "", 0f), (7, LabSide.West, 3, "3-7", 0f),
        };

        /// <summary>A new object under a parent, at a place local to it.</summary>
        static GameObject Put(string name, Transform parent, Vector2 at)
        {
            var go = new GameObject(name);
            // Passing false keeps the new object's local transform as it is instead of holding a
            // world position, so the next line's place is read relative to the parent. The Vector2
            // widens to a Vector3 with z at 0.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            return go;
        }

        /// <summary>A placeholder sprite on an object, tinted, at a sorting order.</summary>
        static SpriteRenderer Art(GameObject go, float w, float h, Color tint, int order = 10)
        {
            // An existing SpriteRenderer is reused, so calling Art again on the same object
            // retints and resizes it instead of adding a second renderer.
            var sr = go.GetComponent<SpriteRenderer>();
            if (sr == null) sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = StudioScene.Blank(w, h);
            sr.color = tint;
            sr.sortingOrder = order;
            return sr;
        }

        /// <summary>What a click names: the object's name and words for the Inspector.</summary>
        static T Named<T>(T c, string name, string about, bool background = false) where T : Component
        {
            var o = c.gameObject.AddComponent<LabObject>();
            o.displayName = name;
            o.about = about;
            o.background = background;
            // The sprite is looked up here, once, on the component's own GameObject. The art must
            // already be on that object or sprite stays null, which is why every caller in this
            // class runs Art before Named.
            o.sprite = c.GetComponent<SpriteRenderer>();
            return c;
        }

        /// <summary>
        /// Builds a StudioLight on its own child object, placed at `at` in the parent's space so it
        /// moves with the parent. Callers get the light back to set its spot angle, type, negative
        /// flag or enabled state.
        /// </summary>
        static StudioLight Light(Transform parent, string name, Vector2 at, Color color, float intensity, float range)
        {
            var light = Put(name, parent, at).AddComponent<StudioLight>();
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            return light;
        }

        static VolumeProfile Look(StudioView view, Color ambient, float exposure)
        {
            // Each call makes a new profile, so no two rooms or moods share one. Add with true
            // turns on the overrides of the new StudioLook, and the three Override calls then set
            // its view, ambient colour and exposure.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var look = profile.Add<StudioLook>(true);
            look.view.Override(view);
            look.ambient.Override(ambient);
            look.exposure.Override(exposure);
            return profile;
        }

        /// <summary>A carried thing: the crate, or a light core glowing under its own light.</summary>
        static LabCarry Carry(Transform room, string name, Vector2 at, bool core)
        {
            var go = Put(name, room, at);
            // Zero gravity keeps the body from falling in the top-down map, and a linear damping
            // of 4 makes a pushed body slow to a stop. The crate has mass 2, a core mass 1.
            var body = go.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            body.linearDamping = 4f;
            body.mass = core ? 1f : 2f;
            // A core is a 0.5 by 0.5 cyan-green square and a crate a 1 by 1 brown one, both at
            // order 20, above the floor (0), walls (5), grid blocks (6) and default art (10).
            var sr = Art(go, core ? 0.5f : 1f, core ? 0.5f : 1f, core ? new Color(0.5f, 1f, 0.9f) : new Color(0.6f, 0.4f, 0.2f), 20);
            var carry = go.AddComponent<LabCarry>();
            carry.isCore = core;
            carry.sprite = sr;
            if (core)
            {
                // The core's 0.25 radius fits its half-unit art, and its glow is a child light
                // centred on it, so the glow follows the core wherever it is carried.
                go.AddComponent<CircleCollider2D>().radius = 0.25f;
                Light(go.transform, "Core Glow", Vector2.zero, new Color(0.5f, 1f, 0.9f), 1.5f, 2f);
                Named(carry, "Light Core", "One of the three cores the reactor needs. It glows: cameras and lasers see it.");
            }
            else
            {
                // The crate's box collider matches its 1 by 1 art, and it also gets a
                // StudioOccluder and LabBump, neither of which a core has.
                go.AddComponent<BoxCollider2D>().size = Vector2.one;
                go.AddComponent<StudioOccluder>();
                go.AddComponent<LabBump>();
                Named(carry, "Crate", "Heavy enough for the plate. Carry it (E) or drag it.");
            }
            return carry;
        }

        /// <summary>A door across a doorway: red until its key opens, then it slides away.</summary>
        static LabDoor Door(Transform room, string key, Vector2 at)
        {
            var go = Put("Door " + key, room, at);
            // The door's art and its blocking collider are both 0.4 wide and 2.4 tall, which is
            // the same as the 2.4 gap Walls leaves at each exit. Slide is set to that full height
            // of 2.4.
            Art(go, 0.4f, 2.4f, new Color(0.5f, 0.5f, 0.55f));
            var door = go.AddComponent<LabDoor>();
            door.key = key;
            door.slide = new Vector2(0f, 2.4f);
            var blocker = go.AddComponent<BoxCollider2D>();
            blocker.size = new Vector2(0.4f, 2.4f);
            door.blocker = blocker;
            door.occluder = go.AddComponent<StudioOccluder>();
            // The red signal light hangs 0.5 to the door's west and 1.4 up, just above the door's
            // top edge at 1.2.
            door.signal = Light(go.transform, "Signal", new Vector2(-0.5f, 1.4f), new Color(1f, 0.25f, 0.2f), 2f, 1.5f);
            Named(door, "Door " + key, "Opens when its key is opened: a plate, a sensor.");
            return door;
        }

        /// <summary>The walls round a room, with a 2.4 m gap at each exit.</summary>
        static void Walls(LabRoom room)
        {
            // For each side, the wall is cut into segments between the exits on that side. Length
            // is the half-extent along the wall plus 0.5, so the ends reach the outer corners
            // where the 0.5-thick walls meet. Each exit removes the span from along minus 1.2 to
            // along plus 1.2.
            Vector2 h = room.half;
            foreach (LabSide side in Enum.GetValues(typeof(LabSide)))
            {
                // Only East and West run vertically. In the across choice below, any side other
                // than East, West and North is placed as South.
                bool vertical = side == LabSide.East || side == LabSide.West;
                float length = vertical ? h.y + 0.5f : h.x + 0.5f, cut = -length;
                var gaps = new List<float>();
                foreach (var exit in room.exits) if (exit.side == side) gaps.Add(exit.along);
                gaps.Sort();
                // The last entry is a sentinel: with g at length plus 1.2, end comes out as
                // length, so the final segment runs to the far corner.
                gaps.Add(length + 1.2f);
                foreach (float g in gaps)
                {
                    // Worked example for a half of (8, 4.5) with one east exit at 0. Length is 5
                    // and cut starts at -5. g = 0 gives a wall from -5 to -1.2 (size 3.8, mid
                    // -3.1), then cut becomes 1.2. The sentinel at 6.2 gives a wall from 1.2 to 5
                    // (mid 3.1). Both sit across at 8.25.
                    float end = Mathf.Min(g - 1.2f, length), mid = (cut + end) / 2f, size = end - cut;
                    // A segment with no length, left by two exits closer than 2.4 or by an exit
                    // near a corner, is skipped rather than built with zero or negative size.
                    if (size > 0f)
                    {
                        float across = side == LabSide.East ? h.x + 0.25f : side == LabSide.West ? -h.x - 0.25f
                            : side == LabSide.North ? h.y + 0.25f : -h.y - 0.25f;
                        var wall = Put("Wall " + side, room.transform, vertical ? new Vector2(across, mid) : new Vector2(mid, across));
                        wall.AddComponent<BoxCollider2D>().size = vertical ? new Vector2(0.5f, size) : new Vector2(size, 0.5f);
                        // Walls are named as background with an empty about text and drawn at
                        // order 5, between the floor and the props.
                        Named(Art(wall, vertical ? 0.5f : size, vertical ? size : 0.5f, new Color(0.25f, 0.25f, 0.3f), 5), "Wall", "", true);
                    }
                    cut = g + 1.2f;
                }
            }
        }

        /// <summary>Builds room n (1 to 7) with its props, switched off, under a parent; its exits are left empty.</summary>
        public static LabRoom Room(int n, Transform parent = null)
        {
            // The room is switched off before any component is added. Because its own active flag
            // stays false, activating the scene later does not turn it on.
            var go = new GameObject("Room " + n);
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            // The position is set after parenting and is a world position, so the room's map spot
            // holds whatever the parent is. Rooms[0] gives an untitled room at the origin, and an
            // n above 7 or below 0 throws.
            go.transform.position = Rooms[n].at;
            var room = go.AddComponent<LabRoom>();
            room.number = n;
            room.title = Rooms[n].title;
            room.story = Rooms[n].story;
            room.features = Rooms[n].features;
            room.spawn = new Vector2(-5f, 0f);
            // Each room has its own global Volume with a fresh profile: HD view, a dim blue-grey
            // ambient and exposure 1. Room 2's mood dial is handed this Volume and profile.
            room.look = go.AddComponent<Volume>();
            room.look.isGlobal = true;
            room.look.sharedProfile = Look(StudioView.HD, new Color(0.1f, 0.1f, 0.12f), 1f);
            Named(Art(Put("Floor", go.transform, Vector2.zero), 16f, 9f, new Color(0.3f, 0.3f, 0.32f), 0), "Floor", "", true);
            // The bake area spans 2 times half plus 1, that is half plus 0.5 each way, which is
            // exactly out to the outer faces of the walls.
            Put("Bake Area", go.transform, Vector2.zero).AddComponent<StudioBakeArea>().size = 2f * room.half + Vector2.one;
            // Every room gets a warm ceiling lamp 2 above its centre. The switch below adds only
            // what belongs to room n, and a number outside 1 to 7 adds nothing.
            Light(go.transform, "Ceiling Lamp", new Vector2(0f, 2f), new Color(1f, 0.9f, 0.75f), 1.2f, 7f);
            Transform t = go.transform;
            switch (n)
            {
                case 1:
                {
                    var plate = Put("Plate", t, new Vector2(2f, -2f));
                    var face = Art(plate, 1.2f, 1.2f, new Color(1f, 0.55f, 0.15f), 2);
                    var lab = plate.AddComponent<LabPlate>();
                    lab.door = "1-2";
                    // Off keeps the face's own orange sprite and on is a fresh blank of the same
                    // 1.2 size. Door "1-2" matches the Door below and the 1-2 exits between rooms
                    // 1 and 2.
                    lab.states = new LabStates { target = face, off = face.sprite, on = StudioScene.Blank(1.2f, 1.2f) };
                    Named(lab, "Plate", "Holds its door open while something heavy stands on it.");
                    Carry(t, "Crate", new Vector2(-2f, 2f), false);
                    // The door stands at x 8.25, which is the line of the east wall when half.x is
                    // 8, across the east exit at along 0.
                    Door(t, "1-2", new Vector2(8.25f, 0f));
                    break;
                }
                case 2:
                {
                    var tube = Light(t, "Tube", new Vector2(-3f, 3.5f), new Color(0.8f, 0.9f, 1f), 1.5f, 5f);
                    // The flicker goes on the tube's own object, and the lever gets that same
                    // component as its only flicker.
                    var flicker = tube.gameObject.AddComponent<StudioFlicker>();
                    var lever = Put("Lever", t, new Vector2(-3f, 2f));
                    var face = Art(lever, 0.5f, 1f, new Color(0.9f, 0.5f, 0.2f));
                    var pull = lever.AddComponent<LabLever>();
                    pull.verb = "Pull the lever";
                    pull.states = new LabStates { target = face, off = face.sprite, on = StudioScene.Blank(0.5f, 1f) };
                    pull.flickers = new[] { flicker };
                    Named(pull, "Lever", "Stops the tube's flicker.");
                    var strip = Put("Power Strip", t, new Vector2(3f, 2f));
                    Art(strip, 1f, 0.3f, new Color(0.9f, 0.5f, 0.2f));
                    var switches = strip.AddComponent<LabSwitches>();
                    switches.verb = "Switch the lamps";
                    switches.lights = new[] { Light(t, "Bench Lamp A", new Vector2(2f, 3f), new Color(1f, 0.8f, 0.5f), 2f, 3f),
                        Light(t, "Bench Lamp B", new Vector2(4f, 3f), new Color(1f, 0.8f, 0.5f), 2f, 3f) };
                    Named(switches, "Power Strip", "Switches the bench lamps.");
                    var dial = Put("Mood Dial", t, new Vector2(0f, -3f));
                    Art(dial, 0.8f, 0.8f, new Color(0.9f, 0.5f, 0.2f));
                    var moods = dial.AddComponent<LabMoods>();
                    moods.verb = "Change the mood";
                    moods.volume = room.look;
                    // Looks and names pair by index, three each. The first look is the room's own
                    // profile, so index 0 is the room's starting Workshop look.
                    moods.looks = new[] { room.look.sharedProfile, Look(StudioView.HD, new Color(0.2f, 0.1f, 0.05f), 1.3f),
                        Look(StudioView.PixelArt, new Color(0.02f, 0.02f, 0.05f), 0.7f) };
                    moods.names = new[] { "Workshop", "Dusk", "Night, in pixels" };
                    Named(moods, "Mood Dial", "Steps the room's Volume through its looks.");
                    Carry(t, "Core A", new Vector2(5f, -2f), true);
                    break;
                }
                case 3:
                {
                    var sensor = Put("Sensor", t, new Vector2(4f, 2.5f));
                    var face = Art(sensor, 0.8f, 0.8f, new Color(0.4f, 0.4f, 0.45f));
                    var lab = sensor.AddComponent<LabSensor>();
                    // The sensor keeps key "3-7", the same as the Door below and the exits between
                    // rooms 3 and 7. Its probe sits on a child at the sensor's centre, with the
                    // red lamp 0.7 above it.
                    lab.door = "3-7";
                    lab.states = new LabStates { target = face, off = face.sprite, on = StudioScene.Blank(0.8f, 0.8f) };
                    lab.probe = Put("Probe Cell", sensor.transform, Vector2.zero).AddComponent<StudioProbe>();
                    lab.glow = Light(sensor.transform, "Sensor Lamp", new Vector2(0f, 0.7f), new Color(1f, 0.3f, 0.22f), 2.2f, 1.5f);
                    Named(lab, "Light Sensor", "A Studio Probe: On Lit opens the reactor door.");
                    Door(t, "3-7", new Vector2(8.25f, 0f));
                    break;
                }
                case 4:
                {
                    var sun = Light(t, "Sun", Vector2.zero, new Color(1f, 0.95f, 0.85f), 1f, 0f);
                    sun.type = StudioLightType.Directional;
                    // The StudioDayNight is handed this sun, and the sundial is handed the
                    // StudioDayNight, so both drive the same light.
                    var day = Put("Day", t, Vector2.zero).AddComponent<StudioDayNight>();
                    day.sun = sun;
                    day.dayLength = 0f;
                    var dial = Put("Sundial", t, new Vector2(0f, -1f));
                    Art(dial, 1f, 1f, new Color(0.9f, 0.5f, 0.2f));
                    var sundial = dial.AddComponent<LabSundial>();
                    sundial.verb = "Turn the day";
                    sundial.day = day;
                    Named(sundial, "Sundial", "Turns the day three hours on.");
                    var post = Put("Post", t, new Vector2(-4f, 2f));
                    var shadow = post.AddComponent<LabPostShadow>();
                    // The post casts two drop shadows from the same sun. One is on the head child
                    // 0.8 up with 0.42 square art, the other on the post's own 0.15 by 1.6 art.
                    // LabPostShadow holds them as head and pole.
                    var head = Put("Head", post.transform, new Vector2(0f, 0.8f));
                    Art(head, 0.42f, 0.42f, new Color(0.5f, 0.5f, 0.5f));
                    shadow.head = head.AddComponent<StudioDropShadow>();
                    shadow.head.from = sun;
                    Art(post, 0.15f, 1.6f, new Color(0.5f, 0.5f, 0.5f));
                    shadow.pole = post.AddComponent<StudioDropShadow>();
                    shadow.pole.from = sun;
                    Named(shadow, "Lamp Post", "Two drop shadows: the pole's is cut where the head's begins.");
                    Carry(t, "Core B", new Vector2(5f, 2f), true);
                    break;
                }
                case 5:
                {
                    var cam = Put("Security Camera", t, new Vector2(-2f, 4f));
                    Art(cam, 0.5f, 0.5f, new Color(0.3f, 0.3f, 0.35f));
                    var eye = cam.AddComponent<LabSecurityCamera>();
                    eye.pole = new Vector2(0f, 0.3f);
                    var cone = Light(cam.transform, "Camera Cone", new Vector2(0f, -0.7f), new Color(1f, 0.4f, 0.3f), 0.8f, 6.5f);
                    cone.spotAngle = 56f;
                    // The cone is a child 0.7 below the camera, turned half a turn about z, with a
                    // 56 degree spot angle and a range of 6.5.
                    cone.transform.localRotation = Quaternion.Euler(0f, 0f, 180f);
                    Named(eye, "Security Camera", "Sweeps the room and sees only light.");
                    var laser = Put("Laser", t, new Vector2(3f, 0f));
                    var beam = laser.AddComponent<LabLaser>();
                    // The ends a and b are 4.5 below and above the laser at (3, 0), forming a 9
                    // unit vertical line across the room, with a small red light at its middle.
                    beam.a = new Vector2(0f, -4.5f);
                    beam.b = new Vector2(0f, 4.5f);
                    Light(laser.transform, "Beam", Vector2.zero, new Color(1f, 0.1f, 0.1f), 1f, 1f);
                    var orb = Put("Shadow Orb", t, new Vector2(-4f, -2f));
                    var body = orb.AddComponent<Rigidbody2D>();
                    body.gravityScale = 0f;
                    body.linearDamping = 4f;
                    orb.AddComponent<CircleCollider2D>().radius = 0.4f;
                    Art(orb, 0.8f, 0.8f, new Color(0.1f, 0.1f, 0.15f), 20);
                    // The darkness radius of 2.2 equals the range of the negative light, and both
                    // are centred on the orb. Named goes through the Rigidbody2D, so the name
                    // lands on the orb itself.
                    orb.AddComponent<LabDarkness>().radius = 2.2f;
                    Light(orb.transform, "Dark", Vector2.zero, Color.white, 2f, 2.2f).negative = true;
                    Named(body, "Shadow Orb", "A negative light: nothing is seen in its dark. Drag it.");
                    break;
                }
                case 6:
                {
                    var template = Put("Spark", t, Vector2.zero);
                    // The spark template stays inactive under the room. The spawner gets it
                    // together with the room as parent and a most of 30.
                    template.SetActive(false);
                    template.AddComponent<LabSpark>();
                    Light(template.transform, "Spark Light", Vector2.zero, new Color(1f, 0.7f, 0.3f), 1.5f, 1.5f);
                    var maker = Put("Spark Maker", t, new Vector2(-4f, 2f));
                    Art(maker, 1f, 1f, new Color(0.9f, 0.5f, 0.2f));
                    var spawner = maker.AddComponent<LabSpawner>();
                    spawner.verb = "Let out sparks";
                    spawner.spark = template;
                    spawner.parent = t;
                    spawner.most = 30;
                    Named(spawner, "Spark Maker", "Each press lets out ten sparks, each a light.");
                    var grid = Put("Paint Grid", t, new Vector2(2f, 0f)).AddComponent<LabPaintGrid>();
                    var cells = new List<LabPaintGrid.Cell>();
                    // This builds two rows of three blocks at whole-unit local places, x 0 to 2
                    // and y 0 to 1, under the grid at (2, 0). Each block is an occluder, and each
                    // Cell records the same place as its block's local position.
                    for (int y = 0; y < 2; y++)
                        for (int x = 0; x < 3; x++)
                        {
                            var block = Put("Block", grid.transform, new Vector2(x, y));
                            Art(block, 1f, 1f, new Color(0.35f, 0.35f, 0.4f), 6);
                            block.AddComponent<StudioOccluder>();
                            cells.Add(new LabPaintGrid.Cell { at = new Vector2(x, y), block = block });
                        }
                    grid.cells = cells.ToArray();
                    Carry(t, "Core C", new Vector2(5f, -3f), true);
                    break;
                }
                case 7:
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Sockets stand at x -2, 0 and 2, 1.5 up: three of them, matching cores A,
                        // B and C placed in rooms 2, 4 and 6.
                        var slot = Put("Socket " + (i + 1), t, new Vector2(-2f + 2f * i, 1.5f));
                        Art(slot, 0.7f, 0.7f, new Color(0.3f, 0.5f, 0.5f));
                        var socket = slot.AddComponent<LabSocket>();
                        socket.verb = "Insert the core";
                        Named(socket, "Socket", "Takes one light core.");
                    }
                    var glow = Put("Reactor Glow", t, new Vector2(0f, 3.2f));
                    Art(glow, 2f, 1f, new Color(0.2f, 0.3f, 0.3f)).gameObject.AddComponent<StudioEmitter>();
                    for (int i = 0; i < 2; i++)
                        Light(t, "Reactor Light", new Vector2(-3f + 6f * i, 3f), new Color(0.5f, 1f, 0.9f), 2f, 6f).enabled = false;
                    var fan = Put("Fan", t, new Vector2(5f, -3f));
                    Art(fan, 1.2f, 0.3f, new Color(0.5f, 0.5f, 0.55f));
                    fan.AddComponent<LabSpin>();
                    // The fan has no Lab component to name, so its Transform is passed to Named.
                    Named(fan.transform, "Fan", "Turns all day; its shadow turns with it.");
                    break;
                }
            }
            return room;
        }

        public static Action Build(string[] args)
        {
            Program.AddFeature();
            var scene = new GameObject("Lab Scene");
            // The whole scene is filled while inactive and switched on only once every field of
            // the game, HUD and player has been set.
            scene.SetActive(false);
            var camera = Put("Main Camera", scene.transform, Vector2.zero).AddComponent<Camera>();
            camera.orthographic = true;
            camera.gameObject.tag = "MainCamera";
            // The orthographic camera sits at z -10, in front of the sprites at z 0, and the
            // MainCamera tag marks it as the scene's main camera.
            camera.transform.position = new Vector3(0f, 0f, -10f);

            var labObject = Put("Lab", scene.transform, Vector2.zero);
            var game = labObject.AddComponent<LabGame>();
            labObject.AddComponent<LabFeedback>();
            labObject.AddComponent<LabPointer>();

            var hudObject = Put("HUD", scene.transform, Vector2.zero);
            hudObject.AddComponent<UIDocument>().panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            var hud = hudObject.AddComponent<LabHud>();

            var probe = Put("Probe", scene.transform, Vector2.zero);
            // The probe has zero gravity but, unlike the carried things, no damping. Its collider
            // radius of 0.35 fits its 0.7 art.
            var body = probe.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            probe.AddComponent<CircleCollider2D>().radius = 0.35f;
            Art(probe, 0.7f, 0.7f, new Color(0.8f, 0.85f, 0.9f), 30);
            var player = probe.AddComponent<LabPlayer>();
            player.lamp = Light(probe.transform, "Lamp", Vector2.zero, new Color(1f, 0.85f, 0.6f), 2f, 4f);
            Named(player, "Probe", "You: a probe with a lamp (F).");

            // Rooms has eight entries with slot 0 unused, so this array holds seven rooms and
            // rooms[n - 1] is room n.
            var rooms = new LabRoom[Rooms.Length - 1];
            for (int n = 1; n < Rooms.Length; n++) rooms[n - 1] = Room(n, scene.transform);
            foreach (var group in Exits)
            {
                var room = rooms[group.from - 1];
                // Each Exits entry grows its from room's exits by one and fills the new last slot.
                // The target is looked up the same way, so a room number outside 1 to 7 throws.
                Array.Resize(ref room.exits, room.exits.Length + 1);
                room.exits[^1] = new LabExit { side = group.side, target = rooms[group.to - 1], door = group.door, along = group.along };
            }
            // Walls runs only after all exits are in place, because it cuts a gap for each one.
            foreach (var room in rooms) Walls(room);
            // rooms[6] is room 7, the Reactor. Its glow and lights are looked up by name, with
            // includeInactive true because the room is still switched off.
            var reactor = rooms[6].transform;
            game.view = camera;
            game.rooms = rooms;
            game.first = rooms[0];
            game.player = player;
            game.hud = hud;
            game.reactorGlow = reactor.Find("Reactor Glow").GetComponent<SpriteRenderer>();
            game.reactorLights = Array.FindAll(reactor.GetComponentsInChildren<StudioLight>(true), l => l.name == "Reactor Light");
            scene.SetActive(true);
            // Layout runs once now and again in every frame's report, so the HUD parts follow the
            // window size.
            Layout(hud);

            // promo NAMES [WIDTH HEIGHT]: records promo takes (Promo) into Recordings/Takes/, rooms stood in for first.
            Program.Commands["promo"] = w =>
            {
                // Width and height are used only when both are given; with one or none the take is
                // 320 by 180. int.Parse throws on a number it can't read.
                if (w.Length < 2) { Console.WriteLine("? promo NAMES [WIDTH HEIGHT]"); return; }
                TakeRooms(game, w[1]);
                Console.WriteLine("promo: " + Promo.PromoRecorder.Record(w[1], w.Length > 3 ? int.Parse(w[2]) : 320,
                    w.Length > 3 ? int.Parse(w[3]) : 180));
            };
            // -passtiming: PassTiming starts itself from the command line; frames run until it quits.
            bool timing = Array.IndexOf(args, "-passtiming") >= 0, recording = false;
            // Heard starts at the plays already logged during the build, so only sounds from the
            // frames are reported.
            int heard = AudioSource.Plays.Count;
            Action report = null;
            // Report is assigned inside the return, so the lambda can hand itself to Frames below.
            return report = () =>
            {
                Layout(hud);
                var played = new List<string>();
                // Heard moves past every play, but only one-shot plays are listed, by clip name,
                // on one line per frame.
                for (; heard < AudioSource.Plays.Count; heard++)
                    if (AudioSource.Plays[heard].oneShot) played.Add(AudioSource.Plays[heard].clip.name);
                if (played.Count > 0) Console.WriteLine("♪ " + string.Join(" ", played));
                // Recording holds Busy from the previous frame, so the log is printed once, on the
                // frame the recorder goes from busy to idle.
                if (recording && !Promo.PromoRecorder.Busy) Console.WriteLine("promo: " + Promo.PromoRecorder.Log);
                recording = Promo.PromoRecorder.Busy;
                // The timing branch runs once. The flag is cleared first so that the nested Frames
                // call, which calls this same report every frame, returns early here. That call
                // runs until a quit is requested, then pass_timing.txt is read from the folder
                // above Application.dataPath.
                if (!timing) return;
                timing = false;
                Program.Frames(int.MaxValue, report);
                string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), "pass_timing.txt");
                Console.WriteLine(typeof(PassTiming).Name + " wrote " + file + ":\n" + System.IO.File.ReadAllText(file));
            };
        }

        /// <summary>Stands in for the rooms the promo takes in names open (rooms of the full demo scene): for each one
        /// missing, a copy of the entrance with the take's room number, south of the map.</summary>
        public static void TakeRooms(LabGame game, string names)
        {
            foreach (var entry in names.Split(','))
            {
                // Each comma-separated entry is trimmed and cut at its first colon, so "intro:2,
                // hall" names the takes intro and hall. Entries naming no take, or a take whose
                // room number already exists, are skipped.
                var take = Array.Find(Promo.PromoRecorder.Takes, t => t.name == entry.Trim().Split(':')[0]);
                if (take == null || Array.Exists(game.rooms, r => r.number == take.room)) continue;
                // The copy is room 1 built again under the same parent and renumbered. Its x is 20
                // times the room count, so with seven rooms it goes to (140, -24) and the next to
                // (160, -24), since the count grows with each copy.
                var room = Room(1, game.rooms[0].transform.parent);
                room.number = take.room;
                room.transform.position = new Vector2(20f * game.rooms.Length, -24f);
                // The copy has no exits, so Walls closes every side. Like every room Room builds,
                // it stays switched off.
                Walls(room);
                // The game's array is replaced by a new one with the copy added at the end.
                game.rooms = new List<LabRoom>(game.rooms) { room }.ToArray();
            }
        }

        /// <summary>What the lab's style sheet does for the blocking parts (there is no layout engine): the bar across the
        /// top, the Inspector down the right, the panel in the middle, the start card over the whole window.</summary>
        public static void Layout(LabHud hud)
        {
            var root = hud.GetComponent<UIDocument>().rootVisualElement;
            float w = Screen.width, h = Screen.height;
            // Each part is the first element found with its class name, and ?. skips any part the
            // HUD doesn't have.
            root.Q(className: "lab-bar")?.SetLayout(new Rect(0, 0, w, 54));
            // Example for a 1280 by 720 window: bar (0, 0, 1280, 54), Inspector (880, 54, 400,
            // 666), panel (340, 100, 600, 520), and the card covering the whole window.
            root.Q(className: "lab-inspector")?.SetLayout(new Rect(w - 400, 54, 400, h - 54));
            root.Q(className: "lab-panel")?.SetLayout(new Rect(w / 2 - 300, 100, 600, h - 200));
            root.Q(className: "lab-card")?.SetLayout(new Rect(0, 0, w, h));
        }
    }
}
