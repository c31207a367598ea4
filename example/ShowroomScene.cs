// The "showroom" scene: the Showroom demo built in code as its scene would hold it: the camera with the feature,
// the director with its HUD, and seven stands with their parameter rows, compare and demo entries and stand components.
// `-stand ID` opens that stand (the director reads it from the command line). After each frame it prints what changed
// of the director (stand, selection, compare, demo, gizmo lines) and the clipboard.
// Commands, beside the program's click and set: `compare N` (hold the HUD's Compare for N frames), `aim X Y` (the
// pointer over a point of the stand, in world units from its centre), `rows` (every row's value).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;
using UnityEngine.UIElements;
using WelraRel.LightsStudio;
using WelraRel.LightsStudio.Demo;

namespace Example
{
    /// <summary>
    /// Builds every object of the showroom in code and wires them to one another. Each helper
    /// returns what it made, so a caller can put that object into another component's fields.
    /// </summary>
    public static class ShowroomScene
    {
        /// <summary>
        /// Parents with worldPositionStays false, so x and y are offsets from the parent. With a
        /// null parent the object becomes a scene root at (x, y, 0).
        /// </summary>
        static GameObject Put(string name, Transform parent, float x, float y)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, 0f);
            return go;
        }

        /// <summary>
        /// Adds a renderer showing a plain w by h sprite in the given colour. The renderer is
        /// returned because some stands reuse it as a glow, a picker target or a material holder.
        /// </summary>
        static SpriteRenderer Art(GameObject go, float w, float h, Color color)
        {
            var art = go.AddComponent<SpriteRenderer>();
            art.sprite = StudioScene.Blank(w, h, color);
            return art;
        }

        /// <summary>
        /// Places a light at (x, y) under the parent. Range defaults to 5 units unless the caller
        /// passes another value.
        /// </summary>
        static StudioLight Lamp(Transform parent, string name, float x, float y, Color color, float range = 5f)
        {
            var light = Put(name, parent, x, y).AddComponent<StudioLight>();
            light.color = color;
            light.range = range;
            return light;
        }

        /// <summary>
        /// Gives the occluder a visible w by h body in one fixed stone colour, so every block in
        /// the scene looks alike.
        /// </summary>
        static StudioOccluder Block(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = Put(name, parent, x, y);
            Art(go, w, h, new Color(0.5f, 0.45f, 0.4f));
            return go.AddComponent<StudioOccluder>();
        }

        /// <summary>One parameter row bound to a member of a target.</summary>
        public static StandParam Row(StandParamKind kind, string label, UnityEngine.Object target, string member, float min = 0f, float max = 1f, string group = null) =>
            new StandParam { kind = kind, label = label, target = target, member = member, min = min, max = max, group = group };

        /// <summary>A stand, inactive until the director shows it.</summary>
        static StandRoot Stand(Transform parent, string id, float x, string title, string feature, string description)
        {
            // Stands sit 20 units apart along x: lamps at 0, festival at 20 and so on up to garden
            // at 120. Their worlds stay apart even though only one is shown at a time.
            var go = Put(title, parent, x, 0f);
            // Deactivating the stand first means none of the components added below, on it or on
            // its children, wakes until the stand is activated.
            go.SetActive(false);
            var stand = go.AddComponent<StandRoot>();
            stand.id = id;
            stand.title = title;
            stand.feature = feature;
            stand.description = description;
            // Every stand gets the same kind of icon: a blank 1 by 1 sprite's texture.
            stand.icon = StudioScene.Blank(1f, 1f).texture;
            return stand;
        }

        /// <summary>The gizmos object of a stand: off until the Gizmo button.</summary>
        static GameObject Gizmos(StandRoot stand)
        {
            // Sits at the stand's centre, so gizmo children share the stand's local coordinates.
            var go = Put("Gizmos", stand.transform, 0f, 0f);
            // Starts hidden; the stand keeps the reference below so the object can be switched on
            // later.
            go.SetActive(false);
            stand.gizmos = go;
            return go;
        }

        /// <summary>Lamps: a selection the rows follow, a handle, shape and cookie pickers, compare and demo.</summary>
        public static StandRoot Lamps(Transform parent)
        {
            // The description's drag and pick hints match the handle put on Lamp A and the
            // selectable list set below.
            var stand = Stand(parent, "lamps", 0f, "Lamp Room", "Soft Shadows", "Two lamps and a crate. Click a lamp to pick it; drag lamp A.");
            stand.optimization = "Traced shadows cost a pass each; lamps without them are cheap.";
            stand.compareLabel = "Traced Shadows off";
            stand.frameGraph = true;
            var a = Lamp(stand.transform, "Lamp A", -2.5f, 1f, new Color(1f, 0.82f, 0.5f));
            var b = Lamp(stand.transform, "Lamp B", 2.5f, 1.5f, new Color(0.5f, 0.75f, 1f));
            // Lamp B uses the rectangle shape, so the two lamps differ in shape from the start;
            // its 0.8 by 0.3 art matches that.
            b.shape = StudioLightShape.Rectangle;
            Art(a.gameObject, 0.4f, 0.4f, Color.white);
            Art(b.gameObject, 0.8f, 0.3f, Color.white);
            // The drag area is 9 by 6 with its corner at (-4.5, -3), so it spans x from -4.5 to
            // 4.5 and y from -3 to 3 around the stand's centre.
            a.gameObject.AddComponent<StandHandle>().area = new Rect(-4.5f, -3f, 9f, 6f);
            // One cookie texture is paired by index with one name, "Bars". The Cookie row's
            // options below list "None" before it.
            var cookies = a.gameObject.AddComponent<StandCookiePicker>();
            cookies.cookies = new[] { StudioScene.Blank(1f, 1f).texture };
            cookies.names = new[] { "Bars" };
            // The crate is kept so its height can get a row and the gizmo can draw it.
            var crate = Block(stand.transform, "Crate", 0f, -1f, 1.2f, 1.2f);
            // The shape compare and intensity scale share one object at the stand's centre, so
            // each of their rows targets a component on it.
            var shapes = Put("Shapes", stand.transform, 0f, 0f).AddComponent<StandShapeCompare>();
            var scale = shapes.gameObject.AddComponent<StandIntensityScale>();
            var gizmo = Gizmos(stand).AddComponent<StandLightGizmo>();
            gizmo.lights = new[] { a, b };
            gizmo.occluders = new[] { crate };
            stand.selectable = new[] { a.gameObject, b.gameObject };
            // The first four rows name a component type and carry no target. The Row entries bind
            // one fixed object instead.
            stand.parameters = new[]
            {
                new StandParam { kind = StandParamKind.Float, label = "Intensity", component = "StudioLight", member = "intensity", max = 3f, group = "Light" },
                new StandParam { kind = StandParamKind.Bool, label = "Traced Shadows", component = "StudioLight", member = "tracedShadows", group = "Light" },
                new StandParam { kind = StandParamKind.Enum, label = "Shape", component = "StudioLight", member = "shape", group = "Light" },
                new StandParam { kind = StandParamKind.Color, label = "Color", component = "StudioLight", member = "color", group = "Light",
                    colors = new[] { "#FFD180", "#80BFFF", "#FFFFFF", "not a colour" } },
                Row(StandParamKind.Enum, "Cookie", cookies, "cookie"),
                Row(StandParamKind.Bool, "Plain Circles", shapes, "circles"),
                Row(StandParamKind.Float, "Scale", scale, "scale", 0f, 2f),
                Row(StandParamKind.Float, "Crate Height", crate, "height", 0f, 3f),
            };
            // Index 4 is the Cookie row: Intensity, Traced Shadows, Shape and Color come first, at
            // 0 to 3. Inserting a row above it would move the options onto the wrong row.
            stand.parameters[4].options = new[] { "None", "Bars" };
            // Compare turns tracedShadows off on both lamps, one switch per lamp. The value is a
            // string, like every switch value in this file.
            stand.compare = new[]
            {
                new StandSwitch { target = a, member = "tracedShadows", value = "false" },
                new StandSwitch { target = b, member = "tracedShadows", value = "false" },
            };
            // Each param is an index into parameters: 0 is Intensity, raised from 1 to 2.5, and 2
            // is Shape, stepped from 0 to 3. Each runs over one second. Select 0 and 1 line up
            // with Lamp A and Lamp B in selectable.
            stand.demo = new[]
            {
                new StandDemoStep { param = 0, from = 1f, to = 2.5f, seconds = 1f, select = 0 },
                new StandDemoStep { param = 2, from = 0f, to = 3f, seconds = 1f, select = 1 },
            };
            return stand;
        }

        /// <summary>A lantern river, a boat on a path with a swing, a firefly round it, a turning wheel.</summary>
        public static StandRoot Festival(Transform parent)
        {
            var stand = Stand(parent, "festival", 20f, "Lantern River", "Many Lights", "Lanterns drift down the river, each a light.");
            stand.compareLabel = "Traced shadows on every lantern";
            // The lantern lamp is only a template, range 2, for the festival component to copy.
            var template = Lamp(stand.transform, "Lantern", 0f, 0f, new Color(1f, 0.6f, 0.3f), 2f).gameObject;
            Art(template, 0.3f, 0.3f, new Color(1f, 0.7f, 0.4f));
            // Deactivated so the template itself neither shows nor lights; any copies made from it
            // take their own state.
            template.SetActive(false);
            var festival = Put("River", stand.transform, 0f, 0f).AddComponent<StandFestival>();
            festival.template = template;
            // Twelve lanterns to begin with; the demo below starts its Lanterns value at the same
            // 12.
            festival.startCount = 12;
            var boat = Put("Boat", stand.transform, -3f, 2.5f);
            Art(boat, 1f, 0.4f, new Color(0.6f, 0.4f, 0.2f));
            var path = boat.AddComponent<StandPath>();
            // The path runs 6 units across at height 2.5 and starts where the boat is placed, at
            // (-3, 2.5).
            path.points = new[] { new Vector2(-3f, 2.5f), new Vector2(3f, 2.5f) };
            path.pause = 0.5f;
            path.side = true;
            // The hull is a child of the boat, so it travels with the path. The swing is added to
            // the hull and not to the boat.
            var hull = Put("Hull", boat.transform, 0f, 0f);
            Art(hull, 0.8f, 0.2f, new Color(0.5f, 0.3f, 0.1f));
            var swing = hull.AddComponent<StandSwing>();
            swing.angle = 8f;
            swing.perUnit = 0.5f;
            // The firefly is a small lamp of range 1.5, placed above the boat's start, that takes
            // the boat as its target.
            var firefly = Lamp(stand.transform, "Firefly", -3f, 3f, new Color(0.8f, 1f, 0.4f), 1.5f).gameObject.AddComponent<StandOrbit>();
            firefly.target = boat.transform;
            var wheel = Put("Wheel", stand.transform, 4f, -3f);
            Art(wheel, 0.8f, 0.8f, new Color(0.4f, 0.3f, 0.2f));
            // The wheel's speed is kept on the StandSpin; the Spin row fetches that same component
            // again with GetComponent.
            wheel.AddComponent<StandSpin>().degreesPerSecond = 45f;
            stand.parameters = new[]
            {
                Row(StandParamKind.Int, "Lanterns", festival, "count", 0f, 300f),
                Row(StandParamKind.Bool, "Trace All", festival, "traceAll"),
                Row(StandParamKind.Bool, "Freeze", festival, "freeze"),
                Row(StandParamKind.Float, "Drift", festival, "drift", 0.05f, 1f),
                Row(StandParamKind.Float, "Spin", wheel.GetComponent<StandSpin>(), "degreesPerSecond", -180f, 180f),
            };
            // Compare sets traceAll to "true", the opposite sense to the lamps stand, where
            // compare switches traced shadows off.
            stand.compare = new[] { new StandSwitch { target = festival, member = "traceAll", value = "true" } };
            stand.demo = new[] { new StandDemoStep { param = 0, from = 12f, to = 40f, seconds = 2f } };
            return stand;
        }

        /// <summary>The stand's Look and the feature's quality, a mood blend, and lamps that light at night.</summary>
        public static StandRoot Market(Transform parent)
        {
            var stand = Stand(parent, "market", 40f, "Night Market", "Studio Look", "The Look sets how the light is seen; the lamps light at dusk.");
            stand.compareLabel = "Pixel Art view";
            // The Look volume is global and gets a fresh profile that holds the StudioLook.
            var look = Put("Look", stand.transform, 0f, 0f).AddComponent<Volume>();
            look.isGlobal = true;
            look.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Passing true to Add marks every parameter of the new StudioLook as overridden.
            look.sharedProfile.Add<StudioLook>(true);
            // The mood volume starts at weight 0, so it adds nothing until its weight is raised;
            // it gets no profile here.
            var moodVolume = Put("Mood", stand.transform, 0f, 0f).AddComponent<Volume>();
            moodVolume.isGlobal = true;
            moodVolume.weight = 0f;
            var blend = moodVolume.gameObject.AddComponent<StandLookBlend>();
            // Dusk overrides only exposure, at 0.5. Its name, the blend's names entry and the Mood
            // row's second option are all "Dusk".
            var dusk = ScriptableObject.CreateInstance<VolumeProfile>();
            dusk.name = "Dusk";
            dusk.Add<StudioLook>().exposure.Override(0.5f);
            blend.looks = new[] { dusk };
            blend.names = new[] { "Dusk" };
            blend.seconds = 0.5f;
            // StudioDayNight's time is what the Time Of Day row and the demo step drive.
            var day = Put("Day", stand.transform, 0f, 0f).AddComponent<StudioDayNight>();
            day.dayLength = 0f;
            day.exposure = null;
            var lamps = day.gameObject.AddComponent<StandNightLamps>();
            lamps.dayNight = day;
            // The two lamps go straight into the night-lamp list; the glows array below holds a
            // renderer for each, in the same order.
            lamps.lamps = new[] { Lamp(stand.transform, "Stall Lamp", -2f, 1f, new Color(1f, 0.7f, 0.4f)), Lamp(stand.transform, "Gate Lamp", 2f, 1f, new Color(1f, 0.7f, 0.4f)) };
            lamps.glows = new[] { Art(lamps.lamps[0].gameObject, 0.3f, 0.3f, Color.white), Art(lamps.lamps[1].gameObject, 0.3f, 0.3f, Color.white) };
            Block(stand.transform, "Stall", 0f, -1f, 2f, 1f);
            // The first three rows have no target object; only the prefixed member string names
            // what each one edits.
            stand.parameters = new[]
            {
                Row(StandParamKind.Float, "Exposure", null, "look:exposure", 0f, 2f, "Look"),
                Row(StandParamKind.Enum, "View", null, "look:view", group: "Look"),
                Row(StandParamKind.Enum, "Quality", null, "feature:quality"),
                Row(StandParamKind.Enum, "Mood", blend, "mood"),
                Row(StandParamKind.Float, "Time Of Day", day, "time"),
            };
            // Index 2 is Quality and index 3 is Mood. Mood's "Own" comes before "Dusk", the one
            // profile in the blend's looks.
            stand.parameters[2].options = new[] { "Low", "High", "Ultra" };
            stand.parameters[3].options = new[] { "Own", "Dusk" };
            // This switch has no target and the same "look:view" member string as the View row.
            // The string "PixelArt" matches the compare label.
            stand.compare = new[] { new StandSwitch { member = "look:view", value = "PixelArt" } };
            // Param 4 is Time Of Day, moved from 0.3 to 0.9 over 2 seconds.
            stand.demo = new[] { new StandDemoStep { param = 4, from = 0.3f, to = 0.9f, seconds = 2f } };
            return stand;
        }

        /// <summary>A smithy: bellows on an emitter, a clip, a spawner, glass, a flipbook and a banner picker.</summary>
        public static StandRoot Smithy(Transform parent)
        {
            var stand = Stand(parent, "smithy", 60f, "Smithy", "Studio Emitter", "The hearth glows by itself; pump the bellows.");
            stand.compareLabel = "Emitters as point lights";
            var hearth = Put("Hearth", stand.transform, -2f, -1f);
            // The fire renderer's own sprite becomes the first flipbook frame, followed by one
            // blank sprite in a lighter orange.
            var fire = Art(hearth, 1.2f, 0.6f, new Color(1f, 0.5f, 0.1f));
            var emitter = hearth.AddComponent<StudioEmitter>();
            var frames = hearth.AddComponent<StandFrames>();
            frames.frames = new[] { fire.sprite, StudioScene.Blank(1.2f, 0.6f, new Color(1f, 0.6f, 0.2f)) };
            var board = Put("Board", stand.transform, -3.5f, -1f);
            Art(board, 0.8f, 0.5f, new Color(0.5f, 0.35f, 0.2f));
            // The bellows receives the hearth's emitter and its own board's transform.
            var bellows = board.AddComponent<StandBellows>();
            bellows.hearth = emitter;
            bellows.board = board.transform;
            var compare = Put("Emitter Compare", stand.transform, 0f, 0f).AddComponent<StandEmitterCompare>();
            compare.points = Put("Points", stand.transform, 0f, 0f);
            Lamp(compare.points.transform, "Hearth Point", -2f, -1f, new Color(1f, 0.5f, 0.1f));
            // Hidden from the start; it holds the alternative to the emitter that the compare
            // component is given.
            compare.points.SetActive(false);
            var forge = Lamp(stand.transform, "Forge Light", 1f, 2f, new Color(1f, 0.9f, 0.7f));
            // The clip player sits on the forge light, with a one-second clip length.
            var clip = forge.gameObject.AddComponent<StandClipPlayer>();
            clip.seconds = 1f;
            var spawner = Put("Anvils", stand.transform, 0f, 0f).AddComponent<StandSpawner>();
            // The anvil template is built as a sibling of the spawner, with its own art and
            // occluder, then deactivated so only copies appear.
            spawner.template = Put("Anvil", stand.transform, 0f, 0f);
            Art(spawner.template, 0.6f, 0.4f, new Color(0.5f, 0.5f, 0.5f));
            spawner.template.AddComponent<StudioOccluder>();
            spawner.template.SetActive(false);
            // Three spots, 1.5 units apart along y = -2.
            spawner.spots = new[] { new Vector2(1f, -2f), new Vector2(2.5f, -2f), new Vector2(4f, -2f) };
            var window = Put("Window", stand.transform, 3f, 1f);
            Art(window, 1f, 1.5f, new Color(0.6f, 0.8f, 1f, 0.5f));
            // The window carries both the glass component and the component that the Clear Glass
            // row toggles.
            window.AddComponent<StudioGlass>();
            var glass = window.AddComponent<StandGlassCompare>();
            var banner = Put("Banner", stand.transform, 0f, 3f);
            var picker = banner.AddComponent<StandSpritePicker>();
            // The banner's own renderer is the one target. Its current sprite is kept as the first
            // choice so "Red" returns to the start look.
            picker.targets = new[] { Art(banner, 1f, 0.5f, new Color(0.8f, 0.2f, 0.2f)) };
            picker.sprites = new[] { picker.targets[0].sprite, StudioScene.Blank(1f, 0.5f, new Color(0.2f, 0.3f, 0.8f)) };
            picker.names = new[] { "Red", "Blue" };
            // Button rows name a method (Pump, Play, Add) rather than a field; Readout rows name a
            // value such as intensityScale or added.
            stand.parameters = new[]
            {
                Row(StandParamKind.Button, "Pump", bellows, "Pump"),
                Row(StandParamKind.Readout, "Hearth Scale", emitter, "intensityScale"),
                Row(StandParamKind.Bool, "Emitters To Points", compare, "emittersToPoints"),
                Row(StandParamKind.Button, "Play", clip, "Play"),
                Row(StandParamKind.Button, "Add", spawner, "Add", group: "Anvils"),
                Row(StandParamKind.Readout, "Added", spawner, "added", group: "Anvils"),
                Row(StandParamKind.Bool, "Clear Glass", glass, "clear"),
                Row(StandParamKind.Enum, "Banner", picker, "picture"),
            };
            // Index 7 is Banner; these names match the picker's names in the same order.
            stand.parameters[7].options = new[] { "Red", "Blue" };
            // Compare sets emittersToPoints to "true", the same member the Emitters To Points row
            // edits.
            stand.compare = new[] { new StandSwitch { target = compare, member = "emittersToPoints", value = "true" } };
            return stand;
        }

        /// <summary>A builder's yard: a tilemap the clicks paint, a tower cell kept free, collider outlines.</summary>
        public static StandRoot Yard(Transform parent)
        {
            var stand = Stand(parent, "yard", 80f, "Builder's Yard", "Tilemap Occluders", "Left click paints a wall tile, right click takes it away.");
            stand.compareLabel = "The yard lamp off";
            // The tilemap sits under a Grid, and the occluder is added on the same object as the
            // map and its renderer.
            var grid = Put("Grid", stand.transform, 0f, 0f).AddComponent<Grid>();
            var map = Put("Walls", grid.transform, 0f, 0f).AddComponent<Tilemap>();
            map.gameObject.AddComponent<TilemapRenderer>();
            map.gameObject.AddComponent<StudioOccluder>();
            var painter = map.gameObject.AddComponent<StandTilePainter>();
            // The tile the painter lays.
            painter.tile = Tile(StudioScene.Blank(1f, 1f, new Color(0.55f, 0.5f, 0.45f)));
            // The kept-free rectangle is a single cell, (0, 0). With 1-unit cells that spans 0 to
            // 1 on both axes, the square covered by the 1 by 1 tower collider centred at (0.5,
            // 0.5).
            painter.keepFree = new[] { new RectInt(0, 0, 1, 1) };
            // Three starting walls, cells x = -3, -2 and -1 on row y = -2, all using the same tile
            // the painter lays.
            for (int x = -3; x <= -1; x++) map.SetTile(new Vector3Int(x, -2, 0), painter.tile);
            // Range 7, larger than the lamp default of 5.
            var lamp = Lamp(stand.transform, "Yard Lamp", 2f, 2f, new Color(1f, 0.9f, 0.7f), 7f);
            var tower = Put("Tower", stand.transform, 0.5f, 0.5f);
            tower.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1f);
            // The collider gizmo gets the tower's transform as its root and lives under the
            // stand's gizmos object, so it appears only with the gizmos.
            Gizmos(stand).AddComponent<StandColliderGizmo>().root = tower.transform;
            stand.parameters = new[] { Row(StandParamKind.Readout, "Tiles", painter, "tiles") };
            // This switch has no member and flips the lamp's whole GameObject.
            stand.compare = new[] { new StandSwitch { flip = lamp.gameObject } };
            return stand;
        }

        /// <summary>The tile the yard's painter lays (one line: swap the tile type here).</summary>
        static TileBase Tile(Sprite sprite) { var tile = ScriptableObject.CreateInstance<StudioArt.BlockTile>(); tile.size = 1; tile.variants = new[] { new StudioArt.BlockTile.Variant { tiles = new[] { sprite } } }; return tile; }

        /// <summary>A gallery: filtered lamps, zones per hall, a group, statues raised together or flattened.</summary>
        public static StandRoot Gallery(Transform parent)
        {
            var stand = Stand(parent, "gallery", 100f, "Gallery", "Filters and Zones", "Each hall lights only its own pictures.");
            stand.compareLabel = "Statues flat";
            var east = Lamp(stand.transform, "East Lamp", 2.5f, 2f, Color.white);
            // The filter component sits on the east lamp; its shade list is the two statue blocks
            // made under the Statues object.
            var filters = east.gameObject.AddComponent<StandFilters>();
            var statues = Put("Statues", stand.transform, 0f, 0f);
            filters.shade = new[] { Block(statues.transform, "Bust", 2f, 0f, 0.5f, 1f), Block(statues.transform, "Vase", -2f, 0f, 0.5f, 0.8f) };
            // The occluder group is on the Statues parent, so the bust and vase are its children
            // and the four Statues rows edit it.
            var group = statues.AddComponent<StandOccluderGroup>();
            // The east hall zone is 5 by 8, centred at x = 2.5, and lists only the east lamp.
            var hall = Put("East Hall", stand.transform, 2.5f, 0f).AddComponent<StudioZone>();
            hall.size = new Vector2(5f, 8f);
            hall.lights = new[] { east };
            var frame = Put("Whole Room", stand.transform, 0f, 0f).AddComponent<StudioZone>();
            // The whole-room zone starts disabled; the museum holds it as frameZone next to the
            // hall zones.
            frame.enabled = false;
            var museum = Put("Museum", stand.transform, 0f, 0f).AddComponent<StandMuseum>();
            museum.hallZones = new[] { hall };
            museum.frameZone = frame;
            // Portraits is one StudioGroup, placed at (-2.5, 2), passed as a one-element array.
            museum.group = new[] { Put("Portraits", stand.transform, -2.5f, 2f).AddComponent<StudioGroup>() };
            museum.filters = new[] { filters };
            // Flatten shares the museum's object; only the compare switch uses it, through its
            // flat member.
            var flatten = museum.gameObject.AddComponent<StandFlatten>();
            stand.parameters = new[]
            {
                Row(StandParamKind.Bool, "Lights Only", filters, "lightsOnly", group: "Filters"),
                Row(StandParamKind.Bool, "Shadows Only From", filters, "shadowsOnlyFrom", group: "Filters"),
                Row(StandParamKind.Bool, "Ignore Shade", filters, "ignoreShade", group: "Filters"),
                Row(StandParamKind.Bool, "Halls", museum, "halls"),
                Row(StandParamKind.Bool, "Grouped", museum, "grouped"),
                Row(StandParamKind.Bool, "Plain", museum, "plain"),
                Row(StandParamKind.Float, "Height", group, "height", 0f, 3f, "Statues"),
                Row(StandParamKind.Float, "Lift", group, "lift", 0f, 1f, "Statues"),
                Row(StandParamKind.Float, "Light Depth", group, "lightDepth", 0f, 2f, "Statues"),
                Row(StandParamKind.Float, "Surface Light", group, "surfaceLight", 0f, 2f, "Statues"),
            };
            stand.compare = new[] { new StandSwitch { target = flatten, member = "flat", value = "true" } };
            // Param 6 is Height, the first Statues row, raised from 0.5 to 3 over 1.5 seconds.
            // That stays inside the row's 0 to 3 range.
            stand.demo = new[] { new StandDemoStep { param = 6, from = 0.5f, to = 3f, seconds = 1.5f } };
            return stand;
        }

        /// <summary>A garden: probes that open flowers and a door, a sight, a bake area, a revealing material.</summary>
        public static StandRoot Garden(Transform parent)
        {
            var stand = Stand(parent, "garden", 120f, "Garden", "Studio Probe", "Flowers open in the light; the door opens on green light.");
            Lamp(stand.transform, "Sun Lamp", 0f, 3f, new Color(1f, 0.95f, 0.8f), 8f);
            var life = Put("Life", stand.transform, 0f, 0f).AddComponent<StandProbeLife>();
            // The loop below fills both slots.
            life.flowers = new StandProbeLife.Flower[2];
            for (int i = 0; i < 2; i++)
            {
                // Flowers are placed at x = -3 + 2i, so at -3 and -1 on y = -2, with names
                // numbered from 1.
                var probe = Put("Flower " + (i + 1), stand.transform, -3f + 2f * i, -2f).AddComponent<StudioProbe>();
                // Each flower's bloom sits 0.3 above its probe and its bud at the probe itself,
                // both as its children.
                life.flowers[i] = new StandProbeLife.Flower { probe = probe, bloom = Put("Bloom", probe.transform, 0f, 0.3f).transform, bud = Put("Bud", probe.transform, 0f, 0f).transform };
            }
            life.doorProbe = Put("Door Probe", stand.transform, 3f, -2f).AddComponent<StudioProbe>();
            life.door = Put("Door", stand.transform, 4f, -2f).transform;
            // The door is the only probe-driven object here given visible art.
            Art(life.door.gameObject, 0.4f, 1.2f, new Color(0.4f, 0.3f, 0.2f));
            var eye = Put("Watcher", stand.transform, -3f, 2f);
            var sight = eye.AddComponent<StudioSight>();
            sight.range = 4f;
            // The cursor is given the sight on the same Watcher object; its seesPointer value
            // feeds the first row.
            var cursor = eye.AddComponent<StandSightCursor>();
            cursor.sight = sight;
            var statue = Put("Statue", stand.transform, 1f, 1f);
            var material = Art(statue, 0.6f, 1.2f, Color.white);
            material.material = new Material(Shader.Find("Showroom/Reveal"));
            var reveal = statue.AddComponent<StandMaterialSwitch>();
            // One renderer fills both the revealed and the shaded slot.
            reveal.revealed = reveal.shaded = material;
            var bake = Put("Bake Area", stand.transform, 0f, 0f).AddComponent<StudioBakeArea>();
            bake.size = new Vector2(8f, 6f);
            // With 2-unit chunks the 8 by 6 area divides evenly into 4 by 3 chunks.
            bake.chunkSize = 2f;
            Gizmos(stand).AddComponent<StandBakeGizmo>().area = bake;
            // The garden sets no compare or demo, only rows.
            stand.parameters = new[]
            {
                Row(StandParamKind.Readout, "Sees Pointer", cursor, "seesPointer"),
                Row(StandParamKind.Readout, "Log", life, "log"),
                Row(StandParamKind.Float, "Lit Above", life, "litAbove", 0f, 2f, "Probes"),
                Row(StandParamKind.Float, "Dark Below", life, "darkBelow", 0f, 2f, "Probes"),
                Row(StandParamKind.Float, "Interval", life, "interval", 0f, 1f, "Probes"),
                Row(StandParamKind.Bool, "Reveal", reveal, "reveal"),
                Row(StandParamKind.Bool, "GI", reveal, "gi"),
            };
            return stand;
        }

        /// <summary>The camera with the feature, the director with its HUD, and the stands; returns the director.</summary>
        public static ShowroomDirector Showroom()
        {
            // Program.AddFeature is called before StudioScene.Stage builds the camera.
            Program.AddFeature();
            var camera = StudioScene.Stage();
            var scene = new GameObject("Showroom");
            // The parent is kept inactive while the HUD and director are wired. Their components
            // wake only at the SetActive(true) below, with every field already set.
            scene.SetActive(false);
            var hudObject = Put("HUD", scene.transform, 0f, 0f);
            // The UI document gets a new PanelSettings asset; the HUD component is added to this
            // same object below.
            hudObject.AddComponent<UIDocument>().panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            var director = Put("Director", scene.transform, 0f, 0f).AddComponent<ShowroomDirector>();
            director.view = camera;
            director.hud = hudObject.AddComponent<ShowroomHud>();
            // The Lines method below counts only line batches drawn with this exact shader.
            director.lineShader = Shader.Find("Hidden/Internal-Colored");
            // Stands is a separate scene root, not under Showroom. Each stand stays inactive on
            // its own until the director shows it.
            var stands = Put("Stands", null, 0f, 0f).transform;
            // The order here is the order of the stands array.
            director.stands = new[] { Lamps(stands), Festival(stands), Market(stands), Smithy(stands), Yard(stands), Gallery(stands), Garden(stands) };
            scene.SetActive(true);
            return director;
        }

        /// <summary>The HUD's style sheet places nothing here (no layout engine): the graph gets its size.</summary>
        public static VisualElement Layout(ShowroomDirector director)
        {
            // Re-run on every report, so the graph is sized again each frame.
            var root = director.hud.GetComponent<UIDocument>().rootVisualElement;
            // The graph is looked up by class name; if no element has it, the null check skips the
            // sizing.
            root.Q(className: "sg-graph")?.SetLayout(new Rect(0f, 0f, 240f, 60f));
            return root;
        }

        /// <summary>The lines the director drew this frame (drawn with its line shader), read once.</summary>
        public static int Lines(ShowroomDirector director)
        {
            int lines = 0;
            // Each recorded batch counts only if it is in LINES mode and its material uses the
            // director's line shader. Every two vertices make one line, so 6 vertices count 3, and
            // integer division drops an odd one.
            foreach (var batch in GL.Recorded)
                if (batch.mode == GL.LINES && batch.material != null && batch.material.shader == director.lineShader) lines += batch.vertices.Count / 2;
            // Clearing afterwards means the next call counts only what was drawn since this one.
            GL.Recorded.Clear();
            return lines;
        }

        public static Action Build(string[] args)
        {
            var director = Showroom();
            var root = Layout(director);
            // The clipboard starts from its current content, so only later changes are printed.
            string shown = null, copied = GUIUtility.systemCopyBuffer;
            Action report = null;
            report = () =>
            {
                // Layout runs first so the graph keeps its size before the state is read.
                Layout(director);
                var stand = director.Stand;
                string now = stand == null ? null : string.Format("▸ {0} ({1}) · selected {2} · compare {3} · demo {4} · gizmos {5} · lines {6}",
                    stand.title, stand.id, stand.SelectedObject != null ? stand.SelectedObject.name : "none",
                    director.CompareOn ? "on" : "off", director.DemoOn ? "on" : "off", director.GizmosOn ? "on" : "off", Lines(director));
                // Printed only when the text differs from the last frame. Because the line count
                // is part of it, a change in drawn lines also prints.
                if (now != shown && now != null) Console.WriteLine(now);
                // Storing null when no stand is shown means the next stand's line prints even if
                // it equals the old one.
                shown = now;
                // The assignment inside the expression updates copied, so each clipboard change
                // prints once. Write adds no newline after it.
                if (GUIUtility.systemCopyBuffer != copied) Console.Write("clipboard:\n" + (copied = GUIUtility.systemCopyBuffer));
            };
            Program.Commands["compare"] = w =>
            {
                // Takes the first button that Program.Says matches with "Compare"; First throws if
                // there is none.
                var button = root.Query<Button>().ToList().First(b => Program.Says(b, "Compare"));
                // Pressing without releasing holds Compare down across the frames that follow.
                button.SendEvent(new PointerDownEvent());
                // A bare "compare" holds for 1 frame, and "compare 5" for 5. A non-number second
                // word makes int.Parse throw.
                Program.Frames(w.Length > 1 ? int.Parse(w[1]) : 1, report);
                button.SendEvent(new PointerUpEvent());
                // One more frame after the release lets report print the state with compare
                // released.
                Program.Frames(1, report);
            };
            Program.Commands["aim"] = w =>
            {
                // The point is relative to the shown stand's centre, so a stand must be showing.
                // Invariant culture reads "1.5" with a dot in any locale. For the festival at x =
                // 20, "aim 1 -2" gives world (21, -2).
                var at = director.Stand.transform.position + new Vector3(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture), 0f);
                // The world point goes through the director's camera into screen pixels, and the
                // mouse is moved there.
                UnityEngine.InputSystem.Mouse.current.SetPosition(director.view.WorldToScreenPoint(at));
                Program.Frames(1, report);
            };
            Program.Commands["rows"] = w =>
            {
                foreach (var p in director.Stand.parameters)
                    if (p.kind != StandParamKind.Button) Console.WriteLine("  " + p.Describe());
            };
            // The report is returned for the caller to run after each frame, the same action the
            // commands pass to Program.Frames.
            return report;
        }
    }
}
