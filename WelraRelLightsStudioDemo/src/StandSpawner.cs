using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// Spawns copies of one template as children: each Add puts the next
    /// spot's copy on, turned a little, so several run at once. Reset puts
    /// them all away.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Stand Spawner")]
    public sealed class StandSpawner : MonoBehaviour, IStandReset
    {
        public GameObject template;
        public Vector2[] spots = new Vector2[0];

        readonly List<GameObject> m_Made = new List<GameObject>();

        public int added
        {
            get { return m_Made.Count; }
        }

        /// <summary>
        /// Does nothing without a template or once every spot holds a copy; copy n (from 0) goes to
        /// spots[n], turned n × 23 degrees, so the third sits at spots[2] turned 46.
        /// </summary>
        public void Add()
        {
            if (template == null || m_Made.Count >= spots.Length)
            {
                return;
            }
            var made = Object.Instantiate(template, transform);
            made.transform.localPosition = spots[m_Made.Count];
            made.transform.localRotation = Quaternion.Euler(0, 0, m_Made.Count * 23.0f);
            // The copy is switched on even when the template is kept inactive.
            made.SetActive(true);
            m_Made.Add(made);
        }

        public void ResetStand()
        {
            foreach (var made in m_Made)
            {
                Object.Destroy(made);
            }
            // Emptied so the next Add starts again at the first spot; Destroy itself waits until
            // the frame ends.
            m_Made.Clear();
        }
    }
}
