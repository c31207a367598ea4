/*
 * Drives flowers and a door from light probes and keeps a short text log of what changed. Awake
 * records the door's closed position and hooks each flower probe's lit and dark events to the log.
 * Update eases each flower toward its probe's lit state and slides the door by its share of
 * doorOpenShift while the door probe reads mostly green. The litAbove, darkBelow and interval
 * properties let one parameter row read the first flower's probe and write to all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Puts the probes to their purpose: a door fed from the coloured room, flowers that close when their
    /// light goes out, and a counter that says so in words - so the claim that the stand uses the feature's
    /// own vocabulary is checked by the stand saying what it did.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Probe Life")]
    public sealed class StandProbeLife : MonoBehaviour, IStandReset
    {
        [Serializable]
        public sealed class Flower
        {
            public StudioProbe probe;
            public Transform bloom;
            public Transform bud;
            [NonSerialized] public float open;
        }

        public Flower[] flowers = new Flower[0];
        [Tooltip("The door's probe: it opens on green light.")]
        public StudioProbe doorProbe;
        public Transform door;
        public Vector2 doorOpenShift = new Vector2(0, 1.1f);

        Vector3 m_DoorClosed;
        float m_DoorOpen;
        bool m_DoorWasOpen;
        readonly List<string> m_Log = new List<string>();

        void Awake()
        {
            if (door != null)
                m_DoorClosed = door.localPosition;
            foreach (Flower f in flowers)
            {
                StudioProbe p = f.probe;
                string name = p.name;
                // The probe's name is taken once here, so each logged line carries the name it had
                // at Awake.
                p.onLit.AddListener(() => Note(name + ": lit, opens"));
                p.onDark.AddListener(() => Note(name + ": dark, closes"));
            }
        }

        void Note(string line)
        {
            // Newest lines go to the front and the list is trimmed to five, so the oldest entry is
            // dropped first.
            m_Log.Insert(0, Time.time.ToString("0.0", CultureInfo.InvariantCulture) + "s  " + line);
            if (m_Log.Count > 5)
                m_Log.RemoveAt(m_Log.Count - 1);
        }

        /// <summary>The last few decisions, newest first.</summary>
        public string log => m_Log.Count > 0 ? string.Join("\n", m_Log) : "—";

        public float litAbove
        {
            get => flowers.Length > 0 ? flowers[0].probe.litAbove : 0f;
            set { foreach (Flower f in flowers) f.probe.litAbove = value; }
        }

        public float darkBelow
        {
            get => flowers.Length > 0 ? flowers[0].probe.darkBelow : 0f;
            set { foreach (Flower f in flowers) f.probe.darkBelow = value; }
        }

        public float interval
        {
            get => flowers.Length > 0 ? flowers[0].probe.interval : 0f;
            set { foreach (Flower f in flowers) f.probe.interval = value; }
        }

        /// <summary>Clears the log, so returning to the stand starts it afresh.</summary>
        public void ResetStand()
        {
            m_Log.Clear();
        }

        void Update()
        {
            foreach (Flower f in flowers)
            {
                // Open moves at 1.5 per second, so a full open or close takes about 0.67 s;
                // smoothstep then eases the scales, bloom from 0.2 to 1 and bud the reverse.
                f.open = Mathf.MoveTowards(f.open, f.probe.IsLit ? 1 : 0, Time.deltaTime * 1.5f);
                float t = Mathf.SmoothStep(0, 1, f.open);
                if (f.bloom != null)
                    f.bloom.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, t);
                if (f.bud != null)
                    f.bud.localScale = Vector3.one * Mathf.Lerp(1f, 0.2f, t);
            }

            if (doorProbe != null && door != null)
            {
                Color c = doorProbe.Light;
                // Green must be bright and clearly ahead of red and blue. Example: (0.3, 0.6, 0.4)
                // passes, since 0.6 beats 0.35, 0.42 and 0.48; (0.5, 0.6, 0.2) fails because 0.6
                // is below 0.7.
                bool open = doorProbe.HasReading && c.g > 0.35f && c.g > c.r * 1.4f && c.g > c.b * 1.2f;
                // Logged only on a change, so a door that stays open writes one line.
                if (open != m_DoorWasOpen)
                {
                    Note(open ? "Door: green light, opens" : "Door: closes");
                    m_DoorWasOpen = open;
                }
                m_DoorOpen = Mathf.MoveTowards(m_DoorOpen, open ? 1 : 0, Time.deltaTime * 0.8f);
                door.localPosition = m_DoorClosed
                    + (Vector3)(doorOpenShift * Mathf.SmoothStep(0, 1, m_DoorOpen));
            }
        }
    }
}
