// Stand-in for Unity's Physics2D (stubs/Unity): only the members this project calls; steps bodies and keeps dynamic ones out of solid colliders (no solver beyond that), sends enter messages, answers queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct ContactFilter2D
    {
        public bool useTriggers;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collision2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
    }

    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static bool queriesHitTriggers { get; set; } = true;

        static HashSet<(Collider2D, Collider2D)> s_Touching = new HashSet<(Collider2D, Collider2D)>();

        static List<Collider2D> Live()
        {
            var list = new List<Collider2D>();
            foreach (var c in Object.FindObjectsByType<Collider2D>(FindObjectsSortMode.None)) if (c.Live) list.Add(c);
            return list;
        }

        // Transforms are read live, so there is nothing to sync.
        public static void SyncTransforms() { }

        static int Overlap(Shape2D query, ContactFilter2D filter, Collider2D[] results)
        {
            int n = 0;
            foreach (var c in Live())
            {
                if (n >= results.Length) break;
                if (c.isTrigger && !filter.useTriggers) continue;
                foreach (var sh in c.Shapes()) if (Geo.Touch(query, sh)) { results[n++] = c; break; }
            }
            return n;
        }

        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, Collider2D[] results)
        {
            float a = angle * Mathf.Deg2Rad, cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
            Vector2 Corner(float x, float y) => point + new Vector2(x * cos - y * sin, x * sin + y * cos);
            var h = size / 2f;
            return Overlap(new Shape2D(new[] { Corner(-h.x, -h.y), Corner(h.x, -h.y), Corner(h.x, h.y), Corner(-h.x, h.y) }, true, 0f), contactFilter, results);
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results) =>
            Overlap(new Shape2D(new[] { point }, false, radius), contactFilter, results);

        // One hit per collider the segment meets, nearest first.
        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask)
        {
            var hits = new List<RaycastHit2D>();
            foreach (var c in Live())
            {
                if ((c.isTrigger && !queriesHitTriggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                float best = -1f;
                foreach (var sh in c.Shapes()) { float t = Geo.Entry(sh, start, end); if (t >= 0f && (best < 0f || t < best)) best = t; }
                if (best >= 0f) hits.Add(new RaycastHit2D { collider = c, point = Vector2.Lerp(start, end, best), distance = best * Vector2.Distance(start, end) });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits.ToArray();
        }

        // One physics step: joints pull, dynamic bodies fall and are damped, bodies move; new overlaps are told; then
        // dynamic bodies are pushed out of the solid colliders that are not dynamic, losing their speed into them.
        public static void Simulate(float step)
        {
            foreach (var joint in Object.FindObjectsByType<TargetJoint2D>(FindObjectsSortMode.None))
                if (joint.isActiveAndEnabled) joint.Pull(step);
            foreach (var body in Object.FindObjectsByType<Rigidbody2D>(FindObjectsSortMode.None))
            {
                if (!body.simulated || !body.gameObject.activeInHierarchy || body.bodyType == RigidbodyType2D.Static) continue;
                if (body.bodyType == RigidbodyType2D.Dynamic)
                    body.linearVelocity = (body.linearVelocity + gravity * body.gravityScale * step) / (1f + step * body.linearDamping);
                body.position += body.linearVelocity * step;
            }
            Contacts();
            var all = Live();
            foreach (var c in all)
            {
                var body = c.attachedRigidbody;
                if (c.isTrigger || body == null || body.bodyType != RigidbodyType2D.Dynamic) continue;
                foreach (var solid in all)
                {
                    var other = solid.attachedRigidbody;
                    // Dynamic colliders are never treated as solids, so two dynamic bodies pass
                    // through each other here, where Unity would separate them.
                    if (solid.isTrigger || (other != null && other.bodyType == RigidbodyType2D.Dynamic)) continue;
                    foreach (var b in solid.Shapes())
                        foreach (var a in c.Shapes())
                        {
                            if (!Geo.Touch(a, b)) continue;
                            var push = Geo.Push(a, b);
                            body.position += push;
                            var n = push.normalized;
                            // Only the part of the velocity pointing into the surface is removed;
                            // Unity's solver also applies friction and bounciness from physics
                            // materials, which this stub never does.
                            body.linearVelocity -= n * Math.Min(0f, Vector2.Dot(body.linearVelocity, n));
                        }
                }
            }
        }

        static void Contacts()
        {
            var all = Live();
            var bodies = all.ConvertAll(c => c.attachedRigidbody);
            var shapes = new List<Shape2D>[all.Count];
            var box = new (Vector2 lo, Vector2 hi)[all.Count];
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Rigidbody2D ra = bodies[i], rb = bodies[j];
                    if (ra == rb) continue;
                    bool trigger = all[i].isTrigger || all[j].isTrigger;
                    if (!trigger && (ra == null || ra.bodyType != RigidbodyType2D.Dynamic) && (rb == null || rb.bodyType != RigidbodyType2D.Dynamic)) continue;
                    foreach (int k in new[] { i, j }) if (shapes[k] == null) { shapes[k] = all[k].Shapes(); box[k] = Geo.Box(shapes[k]); }
                    if (box[i].lo.x > box[j].hi.x || box[j].lo.x > box[i].hi.x || box[i].lo.y > box[j].hi.y || box[j].lo.y > box[i].hi.y || !Touching(shapes[i], shapes[j])) continue;
                    var pair = (all[i], all[j]);
                    now.Add(pair);
                    // A pair that was already touching in the last step sends nothing more; Unity
                    // also sends Stay messages while a pair keeps touching and Exit messages when
                    // it parts, which this stub never sends.
                    if (s_Touching.Contains(pair)) continue;
                    if (trigger)
                    {
                        Tell(all[i], ra, "OnTriggerEnter2D", all[j]);
                        Tell(all[j], rb, "OnTriggerEnter2D", all[i]);
                        continue;
                    }
                    Vector2 va = ra != null ? ra.linearVelocity : Vector2.zero, vb = rb != null ? rb.linearVelocity : Vector2.zero;
                    Tell(all[i], ra, "OnCollisionEnter2D", new Collision2D { collider = all[j], relativeVelocity = vb - va });
                    Tell(all[j], rb, "OnCollisionEnter2D", new Collision2D { collider = all[i], relativeVelocity = va - vb });
                }
            s_Touching = now;
        }

        static bool Touching(List<Shape2D> a, List<Shape2D> b)
        {
            foreach (var x in a) foreach (var y in b) if (Geo.Touch(x, y)) return true;
            return false;
        }

        // Unity tells the collider's object and, when different, its body's object.
        static void Tell(Collider2D to, Rigidbody2D body, string method, object arg)
        {
            PlayerLoop.Message(to.gameObject, method, arg);
            if (body != null && body.gameObject != to.gameObject) PlayerLoop.Message(body.gameObject, method, arg);
        }
    }
}
