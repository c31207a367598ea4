using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The museum's concept switches: the hall zones, the hall groups, and a plain mode that
    /// steps the filters and halls back.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Museum")]
    public sealed class StandMuseum : MonoBehaviour
    {
        public StudioZone[] hallZones = new StudioZone[0];
        public StudioGroup[] group = new StudioGroup[0];
        public StandFilters[] filters = new StandFilters[0];
        public StudioZone frameZone;

        /// <summary>
        /// Three bools per filter, then halls last. With 2 filters there are 7 entries and halls is
        /// at index 6. Non-null means plain is on.
        /// </summary>
        private bool[] m_Kept;

        /// <summary>On, turns the hall zones on and the frame zone off; off, the other way round.</summary>
        public bool halls
        {
            // Reads the first zone only.
            get => hallZones.Length > 0 && hallZones[0].enabled;
            set
            {
                foreach (var zone in hallZones) zone.enabled = value;
                if (frameZone != null) frameZone.enabled = !value;
            }
        }

        /// <summary>The hall grouping, alone.</summary>
        public bool grouped
        {
            get => group.Length > 0 && group[0].enabled;
            set { foreach (var g in group) g.enabled = value; }
        }

        /// <summary>The filters and halls stepped back, and restored when switched off.</summary>
        public bool plain
        {
            get => m_Kept != null;
            set
            {
                // Setting the same value again does nothing, so a second on cannot overwrite the
                // kept values.
                if (value == plain) return;
                if (value)
                {
                    // filters must keep the same length while plain is on, since restore indexes
                    // m_Kept by it.
                    m_Kept = new bool[filters.Length * 3 + 1];
                    for (var i = 0; i < filters.Length; i++)
                    {
                        m_Kept[i * 3] = filters[i].lightsOnly;
                        m_Kept[i * 3 + 1] = filters[i].shadowsOnlyFrom;
                        m_Kept[i * 3 + 2] = filters[i].ignoreShade;
                        filters[i].shadowsOnlyFrom = filters[i].ignoreShade = false;
                        filters[i].lightsOnly = false;
                    }
                    // Taken after the filters. Switching halls off also turns the frame zone on.
                    m_Kept[^1] = halls;
                    halls = false;
                }
                else
                {
                    for (var i = 0; i < filters.Length; i++)
                    {
                        filters[i].lightsOnly = m_Kept[i * 3];
                        filters[i].shadowsOnlyFrom = m_Kept[i * 3 + 1];
                        filters[i].ignoreShade = m_Kept[i * 3 + 2];
                    }
                    // Restoring halls also sets the frame zone to the opposite.
                    halls = m_Kept[^1];
                    m_Kept = null;
                }
            }
        }
    }
}
