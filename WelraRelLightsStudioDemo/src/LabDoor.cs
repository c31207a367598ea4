using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    // A locked door that stays shut until its key is opened in LabGame.
    // The door is a sprite plus a light standing for the indicator panel, and
    // the collider underneath is what keeps the player out of the room.
    [AddComponentMenu("2D Lights Studio/Demo/Lab Door")]
    public sealed class LabDoor : MonoBehaviour
    {
        public string key;                // LabGame door key
        public Vector2 slide = new Vector2(1.9f, 0f);

        public StudioLight signal;        // the panel: red while shut, green once open
        public Collider2D blocker;        // removed when it is open
        public StudioOccluder occluder;

        Vector3 m_Closed;
        float m_Open;                     // eased towards the target over ~0.4s
        float m_Target;

        void Awake()
        {
            // The slide is added to this local position, so the door moves in its parent's space,
            // not the world's.
            m_Closed = transform.localPosition;
        }

        // Takes the door's current state on enabling, then follows its changes.
        void OnEnable()
        {
            if (LabGame.Instance != null)
            {
                LabGame.Instance.DoorChanged += Changed;
                // Snaps straight to the current state, with no easing and no sound, so enabling
                // mid-game does not replay an opening.
                m_Target = m_Open = LabGame.Instance.DoorOpen(key) ? 1f : 0f;
                Apply();
            }
        }

        void OnDisable()
        {
            if (LabGame.Instance != null) LabGame.Instance.DoorChanged -= Changed;
        }

        void Changed(string changed, bool open)
        {
            // Every door hears every change, and only its own key moves it.
            if (changed != key) return;

            m_Target = open ? 1f : 0f;
            LabFeedback.Play(open ? LabFeedback.Sound.Whoosh : LabFeedback.Sound.Low);
            LabFeedback.Flash(transform.position, open ? new Color(0.35f, 1f, 0.45f) : new Color(1f, 0.25f, 0.2f), 7f, 3f, 0.6f);
        }

        void Update()
        {
            if (!Mathf.Approximately(m_Open, m_Target))
            {
                // At 2.5 per second, a full open or close takes 0.4s.
                m_Open = Mathf.MoveTowards(m_Open, m_Target, Time.deltaTime * 2.5f);
                Apply();
            }
        }

        void Apply()
        {
            transform.localPosition = m_Closed + (Vector3)(slide * Mathf.SmoothStep(0f, 1f, m_Open));
            // The blocker goes at halfway, but the occluder only goes near the end, so no light
            // passes a door still across the gap.
            if (blocker != null) blocker.enabled = m_Open < 0.5f;
            if (occluder != null) occluder.enabled = m_Open < 0.95f;
            // Turns green past halfway, at the same point the blocker is removed.
            if (signal != null) signal.color = m_Open > 0.5f ? new Color(0.35f, 1f, 0.45f) : new Color(1f, 0.25f, 0.2f);
        }
    }
}
