/*
 * Keeps a pool of lantern copies made from a template and moves each one along a horizontal band
 * every frame. The copies, their lights and their per-lantern seeds sit in three lists that share
 * one index. The count setter grows or shrinks all three together and then places them, while
 * Update advances a shared clock. The trace and freeze switches push their value onto every light
 * or onto the global time scale, and reset turns both off and restores the start count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// A drifting paper-lantern river: the stand keeps <see cref="count"/> lanterns, made
    /// from a template, drifting through a band of its space.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Festival")]
    public sealed class StandFestival : MonoBehaviour, IStandReset
    {
        public GameObject template;
        [Tooltip("The river's band in the stand's space: lanterns drift along x inside it.")]
        public Rect river = new(-4.8f, -1.6f, 9.6f, 2.4f);
        [Range(0.05f, 1f)] public float drift = 0.25f;
        [Min(1)] public int startCount = 60;

        /// <summary>
        /// These three lists are parallel: index i of each belongs to the same lantern.
        /// </summary>
        private readonly List<Transform> m_Lanterns = new();
        private readonly List<StudioLight> m_Lights = new();
        private readonly List<Vector3> m_Seeds = new();
        private bool m_Trace;
        private bool m_Frozen;
        private float m_Time;

        /// <summary>
        /// Building the river in Start runs it through the same setter the panel uses.
        /// </summary>
        private void Start() => count = startCount;

        /// <summary>How many lanterns drift. Capped at 300.</summary>
        public int count
        {
            get => m_Lanterns.Count;
            set
            {
                // Out-of-range requests are clamped to between 0 and 300 lanterns, not rejected.
                value = Mathf.Clamp(value, 0, 300);
                while (m_Lanterns.Count < value)
                {
                    // The seed is the lantern's index, so a lantern rebuilt at the same index
                    // moves exactly as before.
                    var seed = m_Lanterns.Count;
                    var lantern = Instantiate(template, transform);
                    lantern.name = "Lantern " + (seed + 1);
                    lantern.SetActive(true); // the template is parked inactive
                    var light = lantern.GetComponent<StudioLight>();
                    // New lanterns take the current trace setting, so they match the ones already
                    // drifting.
                    light.tracedShadows = m_Trace;
                    m_Lanterns.Add(lantern.transform);
                    m_Lights.Add(light);
                    // A sine hash giving a value in [0,1) that sets both the lantern's height in
                    // the band and its speed.
                    var r = Mathf.Repeat(Mathf.Sin(seed * 12.9898f) * 43758.5453f, 1f);
                    // x steps by the golden ratio to spread start positions (seed 1 gives 0.618,
                    // seed 2 gives 0.236), and z offsets the bobbing phase.
                    m_Seeds.Add(new Vector3(seed * 0.618034f % 1f, r, seed * 1.7f));
                }
                // Removing from the end keeps the three lists aligned and the remaining seeds
                // unchanged.
                while (m_Lanterns.Count > value)
                {
                    var last = m_Lanterns.Count - 1;
                    Destroy(m_Lanterns[last].gameObject);
                    m_Lanterns.RemoveAt(last);
                    m_Lights.RemoveAt(last);
                    m_Seeds.RemoveAt(last);
                }
                // Places the lanterns right away, so new ones do not sit at the template's
                // position for a frame.
                Place();
            }
        }

        /// <summary>Traces every lantern's shadow.</summary>
        public bool traceAll
        {
            get => m_Trace;
            set
            {
                m_Trace = value;
                foreach (var light in m_Lights) light.tracedShadows = value;
            }
        }

        /// <summary>Freezes time: the river stays still.</summary>
        public bool freeze
        {
            get => m_Frozen;
            // This sets the global Time.timeScale, so it stops everything that uses scaled time,
            // and m_Time stops too.
            set { m_Frozen = value; Time.timeScale = value ? 0f : 1f; }
        }

        /// <summary>One call back to rest: unfrozen, untraced, the river at its start count.</summary>
        public void ResetStand()
        {
            freeze = false;
            traceAll = false;
            count = startCount;
        }

        private void OnDisable()
        {
            // Puts the global time scale back if this stand is switched off while frozen.
            if (m_Frozen) Time.timeScale = 1f;
            m_Frozen = false;
        }

        private void Update()
        {
            m_Time += Time.deltaTime;
            Place();
        }

        private void Place()
        {
            for (var i = 0; i < m_Lanterns.Count; i++)
            {
                var seed = m_Seeds[i];
                // Each lantern advances by a fraction of the band width per second, wrapping at 1.
                // With drift 0.25, seed.y 0.5 and a width of 9.6, that is 0.25*0.8/9.6, about
                // 0.021 per second, or roughly 48 seconds per crossing.
                var t = Mathf.Repeat(seed.x + m_Time * drift * (0.6f + 0.4f * seed.y) / river.width, 1f);
                // Bobs about its lane by up to 0.04 of the band height.
                var y = seed.y + 0.04f * Mathf.Sin(m_Time * 0.7f + seed.z);
                m_Lanterns[i].localPosition = new Vector3(
                    river.xMin + t * river.width, river.yMin + y * river.height, 0f);
            }
        }
    }
}
