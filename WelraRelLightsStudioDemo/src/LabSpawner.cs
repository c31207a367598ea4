using System.Collections.Generic;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The stick-lamp maker: E instantiates a few drifting stick-lamps, and once there are
    /// as many as allowed, the next press clears them all.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Spawner")]
    public sealed class LabSpawner : LabThing
    {
        public GameObject spark;
        public Transform parent;

        // Where the sparks appear, from the spawner.
        public Vector2 mouth = new Vector2(0f, -1.1f);
        public int perPress = 10;
        public int most = 300;

        public int Count => m_Sparks.Count;

        private readonly List<GameObject> m_Sparks = new List<GameObject>();

        private void Reset() { verb = "Let out sparks"; }

        public override void Use(LabPlayer player)
        {
            // At the cap, a press clears the sparks instead of spawning more.
            if (m_Sparks.Count >= most)
            {
                foreach (var spark in m_Sparks) Destroy(spark);
                m_Sparks.Clear();
                LabGame.Instance.hud.Toast("Sparks cleared.", LabHud.ToastKind.Info);
                return;
            }
            // This stops at the cap: with 295 alive and a cap of 300, a press adds only 5.
            for (var i = 0; i < perPress && m_Sparks.Count < most; i++)
            {
                var created = Instantiate(spark, (Vector2) transform.position + mouth + Random.insideUnitCircle * 0.2f,
                    Quaternion.identity, parent);
                created.SetActive(true); // the template may be kept inactive: switch the copy on
                var drift = created.GetComponent<LabSpark>();
                if (drift != null)
                {
                    // Each copy's speed is varied before its velocity uses it. The copy starts at
                    // twice that speed and LabSpark eases it back.
                    drift.speed *= Random.Range(0.6f, 1.6f);
                    drift.velocity = Random.insideUnitCircle.normalized * drift.speed * 2f;
                }
                m_Sparks.Add(created);
                // One pop per third spark: 10 sparks give 4 pops.
                if (i % 3 == 0) LabFeedback.Play(LabFeedback.Sound.Pop, Random.Range(0.8f, 1.2f));
            }
            LabGame.Instance.hud.Toast($"{m_Sparks.Count} sparks, each a 2D Lights Studio light.", LabHud.ToastKind.Info);
            LabFeedback.Play(LabFeedback.Sound.Whoosh, 1.3f);
        }
    }
}
