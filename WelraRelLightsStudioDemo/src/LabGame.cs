using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The game around the lab's rooms: the level of rooms, doorways and doors; which room the
    /// camera and the hero are in; walking out of one room and into another; and the win. The
    /// rooms themselves are authored in the Editor and only switched on and off here.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Game")]
    public sealed class LabGame : MonoBehaviour
    {
        public Camera view;
        public LabRoom[] rooms = new LabRoom[0];
        public LabRoom first;
        public LabPlayer player;
        public LabHud hud;

        /// <summary>The glow at the reactor vessel's centre; it comes on when the reactor is whole.</summary>
        public SpriteRenderer reactorGlow;

        /// <summary>The cores that start the reactor.</summary>
        public int coresNeeded = 3;

        /// <summary>Lights that come on, or brighten, when the reactor starts.</summary>
        [Tooltip("Lights that come on, or brighten, when the reactor starts.")]
        public StudioLight[] reactorLights = new StudioLight[0];

        /// <summary>Which room the camera and the hero are in; null until the lab starts.</summary>
        public LabRoom Room { get; private set; }

        /// <summary>Whether the hero and the doors listen to the keys: no while paused or a menu is open.</summary>
        public bool Playing { get; private set; }

        /// <summary>True once the reactor has started, or after Try It's free mode.</summary>
        public bool Won { get; private set; }
        public int CoresIn { get; private set; }

        /// <summary>
        /// What of a room must always show, in metres (the room and its walls' tops): the camera
        /// fits it into the space the HUD leaves; the roof round it fills the rest. So every room
        /// shows its whole floor, wherever the window splits between the game and its menus.
        /// </summary>
        [Tooltip("What of a room must always show, in metres (the room and its walls' tops): the "
                 + "camera fits it into the space the HUD leaves; the roof round it fills the rest.")]
        public Vector2 frame = new Vector2(18f, 10.125f);

        readonly Dictionary<string, bool> m_Doors = new Dictionary<string, bool>();
        bool m_Moving;
        Vector2 m_Entry;
        float m_AlarmUntil;

        /// <summary>Any door opening or closing, e.g. the hero opening one, or a plate pressing one.</summary>
        public event Action<string, bool> DoorChanged;

        public static LabGame Instance { get; private set; }

        void Awake()
        {
            Instance = this;
            // Every room starts switched off and only Enter turns one on. The array must hold no
            // nulls.
            foreach (LabRoom room in rooms) room.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Start()
        {
            // The first room is entered before the launch room is read, so Room is always set. A
            // number no room has makes Array.Find return null, and Open then does nothing.
            Enter(first, first.spawn);
            int start = StartRoom();
            if (start > 0)
            {
                // A launched room skips the menu and starts in free mode.
                hud.StartGame(true);
                Open(Array.Find(rooms, r => r.number == start));
            }
        }

        /// <summary>
        /// A room to start in, if the launch names one (?room=N in the Web build, then -room N).
        /// </summary>
        static int StartRoom()
        {
            string url = Application.absoluteURL;
            int key = url.IndexOf("room=", StringComparison.OrdinalIgnoreCase);
            // The value runs from just after "room=" to the next '&', e.g. "?room=4&x=1" gives 4.
            // A value that is not a number falls through to the command line.
            if (key >= 0 && int.TryParse(url.Substring(key + 5).Split('&')[0], out int page)) return page;
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one short so that args[i + 1] always exists.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-room" && int.TryParse(args[i + 1], out int nth)) return nth;
            return 0;
        }

        /// <summary>Called when Play, or Try It, is clicked.</summary>
        public void Begin(bool free)
        {
            Playing = true;
            if (free)
            {
                Won = true;
                foreach (LabRoom room in rooms)
                    foreach (LabExit exit in room.exits)
                        if (!string.IsNullOrEmpty(exit.door)) SetDoor(exit.door, true);
            }
            hud.Toast(free
                ? "Free mode: every door is open. Click anything to see its 2D Lights Studio settings."
                : "Find the three light cores and bring them to the reactor.", LabHud.ToastKind.Info, 3f);
        }

        public void Pause(bool paused) => Playing = !paused;

        void Update()
        {
            // No exits are checked during a fade, so one crossing starts one move only.
            if (!Playing || m_Moving || Room == null) return;
            CheckExits();
        }

        void LateUpdate()
        {
            Rect gameArea = hud.GameArea;
            view.rect = gameArea;
            // This is the viewport's shape in pixels; the floor of 1 avoids dividing by zero when
            // the game area has no height. Whichever of width or height needs more room sets the
            // size. At 1440×1080 the aspect is 1.333, and 18 / 2.667 = 6.75, which beats 10.125 /
            // 2 = 5.06.
            float aspect = Screen.width * gameArea.width
                / Mathf.Max(1f, Screen.height * gameArea.height);
            view.orthographicSize = Mathf.Max(frame.y / 2f, frame.x / (2f * aspect));
        }

        StudioFeature m_Feature;
        StudioCompose m_Compose;
        bool m_Normals;
        bool m_Reuse;
        StudioLighting m_Lighting;
        StudioQuality m_Quality;

        void OnEnable()
        {
            // The feature's settings are saved before the demo overrides them, so OnDisable puts
            // back what was there before.
            m_Feature = StudioFeature.Find();
            if (m_Feature == null) return;
            m_Compose = m_Feature.compose;
            m_Normals = m_Feature.normalMaps;
            m_Lighting = m_Feature.lighting;
            m_Reuse = m_Feature.reuseStillFrames;
            m_Quality = m_Feature.quality;
            // A browser takes about ten seconds to compile the shader programs for lifted objects,
            // with the page frozen: on the web each lifted object becomes a raised profile instead.
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                m_Feature.quality = StudioQuality.Low;
                // Each lifted object keeps its total height, added to height as a raised profile.
                foreach (LabRoom room in rooms)
                    foreach (StudioOccluder blocker in room.GetComponentsInChildren<StudioOccluder>(true))
                        if (blocker.lift > 0f) { blocker.height += blocker.lift; blocker.lift = 0f; }
            }
            m_Feature.compose = StudioCompose.Screen;
            m_Feature.normalMaps = true;
            m_Feature.lighting = StudioLighting.Realtime;
            m_Feature.reuseStillFrames = true;
            StudioFeature.MarkChanged();
        }

        void OnDisable()
        {
            // Nothing was saved when no feature was found.
            if (m_Feature == null) return;
            m_Feature.compose = m_Compose;
            m_Feature.normalMaps = m_Normals;
            m_Feature.lighting = m_Lighting;
            m_Feature.reuseStillFrames = m_Reuse;
            m_Feature.quality = m_Quality;
            StudioFeature.MarkChanged();
            m_Feature = null;
        }

        /// <summary>Leaving is anywhere past an exit's doorway, so a fast step cannot skip it.</summary>
        void CheckExits()
        {
            Vector2 p = Room.Local(player.Position);
            foreach (LabExit exit in Room.exits)
            {
                bool leaving;
                switch (exit.side)
                {
                    // Leaving means being 0.1 m past the wall and within 1.2 m of the doorway's
                    // middle, which gives a 2.4 m wide crossing.
                    case LabSide.East: leaving = p.x > Room.half.x + 0.1f && Mathf.Abs(p.y - exit.along) < 1.2f; break;
                    case LabSide.West: leaving = p.x < -Room.half.x - 0.1f && Mathf.Abs(p.y - exit.along) < 1.2f; break;
                    case LabSide.North: leaving = p.y > Room.half.y + 0.1f && Mathf.Abs(p.x - exit.along) < 1.2f; break;
                    default: leaving = p.y < -Room.half.y - 0.1f && Mathf.Abs(p.x - exit.along) < 1.2f; break;
                }
                if (!leaving) continue;
                // Only one exit is taken per frame.
                StartCoroutine(Go(exit, p));
                return;
            }
        }

        /// <summary>
        /// Step through an open doorway: the screen fades over, the hero arrives a step in on the far side.
        /// </summary>
        IEnumerator Go(LabExit exit, Vector2 p)
        {
            // This is set before the first yield so that Update stops checking exits at once.
            m_Moving = true;
            yield return hud.FadeTo(1f, 0.15f);
            LabRoom next = exit.target;
            Vector2 arrival;
            switch (exit.side)
            {
                // The hero keeps the coordinate along the wall and lands 0.7 m inside the far
                // wall. For example, leaving East at y 1.5 into a room 8 m in half-width arrives
                // at (-7.3, 1.5).
                case LabSide.East: arrival = new Vector2(-next.half.x + 0.7f, p.y); break;
                case LabSide.West: arrival = new Vector2(next.half.x - 0.7f, p.y); break;
                case LabSide.North: arrival = new Vector2(p.x, -next.half.y + 0.7f); break;
                default: arrival = new Vector2(p.x, next.half.y - 0.7f); break;
            }
            Enter(next, arrival);
            LabFeedback.Play(LabFeedback.Sound.Room);
            yield return hud.FadeTo(0f, 0.2f);
            m_Moving = false;
        }

        /// <summary>Moves to a room, e.g. from the map: the screen fades and the hero steps in at its spawn.</summary>
        public void Open(LabRoom room)
        {
            // Requests made during a move are dropped.
            if (room != null && !m_Moving) { StartCoroutine(OpenRoutine(room)); }
        }

        IEnumerator OpenRoutine(LabRoom room)
        {
            m_Moving = true;
            yield return hud.FadeTo(1f, 0.15f);
            Enter(room, room.spawn);
            yield return hud.FadeTo(0f, 0.2f);
            m_Moving = false;
        }

        void Enter(LabRoom room, Vector2 local)
        {
            // Re-entering the same room keeps it on.
            if (Room != null && Room != room) { Room.gameObject.SetActive(false); }
            Room = room;
            room.gameObject.SetActive(true);
            room.visited = true;
            view.transform.position = new Vector3(
                room.transform.position.x, room.transform.position.y, -10f);
            player.Place(room.World(local));
            // This is the point an alarm sends the hero back to.
            m_Entry = local;
            StudioFeature.MarkChanged();
            RoomChanged?.Invoke();
        }

        /// <summary>Fires whenever the camera moves to another room, however it got there.</summary>
        public event Action RoomChanged;

        /// <summary>Whether the doors with this key are open.</summary>
        public bool DoorOpen(string key) => !string.IsNullOrEmpty(key)
            && m_Doors.TryGetValue(key, out bool open) && open;

        public void SetDoor(string key, bool open)
        {
            // An empty key or an unchanged state fires no event. A key never set reads as closed.
            if (string.IsNullOrEmpty(key) || DoorOpen(key) == open) return;
            m_Doors[key] = open;
            DoorChanged?.Invoke(key, open);
        }

        public void CoreInserted()
        {
            CoresIn++;
            // Won is checked so the reactor starts once; in free mode cores only count up.
            if (CoresIn >= coresNeeded && !Won)
            {
                Won = true;
                foreach (StudioLight light in reactorLights)
                    if (light != null) { light.enabled = true; light.intensity *= 1.6f; }
                if (reactorGlow != null) reactorGlow.color = Color.white;
                hud.Toast("The reactor is running: the lab is yours. "
                          + "Every room is open on the map (M).", LabHud.ToastKind.Good, 6f);
                LabFeedback.Play(LabFeedback.Sound.Big);
                LabFeedback.Shake(0.12f, 0.8f);
                if (reactorGlow != null) LabFeedback.Flash(reactorGlow.transform.position,
                    new Color(0.5f, 1f, 0.9f), 25f, 11f, 1.6f);
            }
            else
            {
                hud.Toast($"Core in place: {CoresIn} of {coresNeeded}.", LabHud.ToastKind.Good, 3f);
            }
        }

        public void Alarm(string why)
        {
            // Alarms within 2 s of the last one are dropped whole, return included.
            if (Time.time < m_AlarmUntil) return;
            m_AlarmUntil = Time.time + 2f;
            hud.Toast(why, LabHud.ToastKind.Alarm, 3.5f);
            LabFeedback.Play(LabFeedback.Sound.Alarm);
            LabFeedback.Flash(player.Position, new Color(1f, 0.15f, 0.1f), 14f, 6f, 0.8f);
            LabFeedback.Shake(0.15f, 0.4f);
            StartCoroutine(AlarmRoutine());
        }

        /// <summary>The carried thing returns to where it stood, the hero steps back to where they entered the room.</summary>
        IEnumerator AlarmRoutine()
        {
            // This blocks exits while the hero is moved back.
            m_Moving = true;
            yield return hud.FadeTo(0.85f, 0.2f);
            LabCarry carried = player.SendCarriedHome();
            if (carried != null && carried.isCore)
                hud.Toast("The core is back where it stood.", LabHud.ToastKind.Alarm, 3.5f);
            player.Place(Room.World(m_Entry));
            yield return hud.FadeTo(0f, 0.3f);
            m_Moving = false;
        }

        public string Objective
        {
            get
            {
                if (Won) return "The lab is lit. Play with anything; "
                    + "Tab shows the 2D Lights Studio settings of what you click.";
                // With no room the switch falls through to the core count.
                switch (Room != null ? Room.number : 0)
                {
                    case 1: if (!DoorOpen("1-2")) return "Door locked: put something heavy on the orange plate."; break;
                    case 3: if (!DoorOpen("3-7")) return "Light the sensor with your lamp (F): it opens the reactor door."; break;
                    case 5: return "Cameras and the laser see light: your lamp, a core's glow. The orb hides it.";
                    case 7: if (player.Carried != null && player.Carried.isCore) return "Set the core in a socket (E)."; break;
                }
                return $"Light cores in the reactor: {CoresIn} of {coresNeeded}. They glow on the map (M).";
            }
        }
    }
}
