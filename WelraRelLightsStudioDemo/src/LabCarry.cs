using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    // The crate, and the doubling core.
    // It follows the player, because a dark crate you cannot see is not a puzzle,
    // it's a guess.
    [AddComponentMenu("2D Lights Studio/Demo/Lab Carry")]
    public sealed class LabCarry : LabThing
    {
        // A physics body and the doubling core.
        public bool isCore;
        public SpriteRenderer sprite;

        // Ordering over the whole lab, above the rest.
        public const int CarriedOrder = 3711;

        Rigidbody2D m_Body;
        Collider2D[] m_Colliders;
        int m_Order;                      // the sprite's order before it was carried
        int m_Layer;                      // and its sorting layer
        Transform m_HomeParent;
        Vector3 m_Home;

        void Awake()
        {
            // Home is read once, here, so Return goes back to where the scene placed it, not to
            // where it was last dropped.
            m_HomeParent = transform.parent;
            m_Home = transform.position;
            m_Body = GetComponent<Rigidbody2D>();
            // Inactive children are included, so Physics turns every one of these on or off,
            // whatever state it started in.
            m_Colliders = GetComponentsInChildren<Collider2D>(true);
            verb = isCore ? "Pick up the core" : "Pick up";
        }

        public override bool Usable(LabPlayer player)
        {
            // Only with empty hands. Settle disables it, so a settled thing is never offered
            // again.
            return player.Carried == null && enabled;
        }

        public override void Use(LabPlayer player)
        {
            player.PickUp(this);
        }

        public void Carry(LabPlayer player)
        {
            transform.SetParent(player.transform, worldPositionStays: true);
            // carryOffset is local to the player, so the carried thing moves with the player while
            // its own physics is off.
            transform.localPosition = player.carryOffset;
            Physics(false);

            // Anything carried has to stand clear of the darkness, because
            // seeing clearly is the point of carrying it.
            if (sprite != null)
            {
                // Saved before the carried order overwrites it, so Drop and Return can put it
                // back.
                m_Order = sprite.sortingOrder;
                m_Layer = sprite.sortingLayerID;
                sprite.sortingLayerID = player.GetComponent<SpriteRenderer>().sortingLayerID;
                sprite.sortingOrder = CarriedOrder;
            }
        }

        // Drops into a room, back in the ordering it had before it was carried.
        public void Drop(Vector2 at, Transform room)
        {
            transform.SetParent(room, worldPositionStays: true);
            transform.position = at;
            Physics(true);
            if (sprite != null) { sprite.sortingOrder = m_Order; sprite.sortingLayerID = m_Layer; }
        }

        public void Return()
        {
            if (sprite != null && transform.parent != m_HomeParent) { sprite.sortingOrder = m_Order; sprite.sortingLayerID = m_Layer; }
            transform.SetParent(m_HomeParent, worldPositionStays: true);
            transform.position = m_Home;
            Physics(true);
        }

        // Left where it was put, in the given ordering, and no longer something
        // you come back for.
        public void Settle(Transform parent, Vector2 at, int order)
        {
            transform.SetParent(parent, worldPositionStays: true);
            transform.position = at;
            // Physics stays off, so it neither falls nor blocks anything where it was left.
            Physics(false);
            if (sprite != null) sprite.sortingOrder = order;
            enabled = false;
        }

        void Physics(bool on)
        {
            if (m_Body != null) m_Body.simulated = on;
            foreach (var col in m_Colliders) col.enabled = on;
        }
    }
}
