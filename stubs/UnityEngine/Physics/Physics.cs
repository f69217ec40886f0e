// Stands in for UnityEngine.Physics: queries (ray, line, box, capsule) against the scene's box colliders,
// and the fixed step that moves rigid bodies, pushes them out of what they run into and sends OnCollisionEnter.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        /// <summary>
        /// Fixed at (0, -9.81, 0) with no setter, where Unity's Physics.gravity can also be set.
        /// </summary>
        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

        private static HashSet<(int, int)> touching = new HashSet<(int, int)>();
        private const float ContactMargin = 0.02f;
        /// <summary>
        /// One friction coefficient for every contact; Unity takes friction from the colliders'
        /// physic materials.
        /// </summary>
        private const float Friction = 0.5f;

        // ------------------------------------------------------------ queries

        // Colliders a query sees: enabled, on active scene objects, in the mask, triggers unless ignored
        // (UseGlobal: Unity's default, queries hit triggers).
        private static IEnumerable<(Collider, OBox)> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers != QueryTriggerInteraction.Ignore;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !withTriggers) continue;
                if (c.GetBox(out OBox box)) yield return (c, box);
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f) return false;
            Vector3 dir = direction / len;
            bool found = false;
            foreach ((Collider c, OBox box) in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!box.Ray(origin, dir, maxDistance, out float d, out Vector3 n)) continue;
                if (found && d >= hitInfo.distance) continue;
                found = true;
                hitInfo = new RaycastHit { hitCollider = c, distance = d, point = origin + dir * d, normal = n };
            }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider _ in BoxHits(center, halfExtents, orientation, layerMask, queryTriggerInteraction)) return true;
            return false;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider c in BoxHits(center, halfExtents, orientation, layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                results[count++] = c;
            }
            return count;
        }

        private static IEnumerable<Collider> BoxHits(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers)
        {
            OBox query = OBox.Make(center, halfExtents, orientation);
            foreach ((Collider c, OBox box) in Candidates(layerMask, triggers))
            {
                if (query.AabbNear(box, 0f) && query.Overlap(box, 0f, out float depth, out _) && depth > 0f) yield return c;
            }
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach ((Collider _, OBox box) in Candidates(layerMask, queryTriggerInteraction))
            {
                if (box.SegmentDistance(start, end) < radius) return true;
            }
            return false;
        }

        // ------------------------------------------------------------ the fixed step

        private struct Solid
        {
            public Collider Collider;
            public Rigidbody Body;      // attached body, if any
            public bool Dynamic;        // a non-kinematic body that moves and gets pushed
            public OBox Box;
        }

        private struct Contact
        {
            public Collider A, B;       // A is the body's collider; B the other one
            public Vector3 Normal;      // from B to A
            public Vector3 Point, RelativeVelocity;
            public float Impulse;
        }

        // Frames.Reset: a fresh world, nothing touching.
        static partial void OnReset() => touching = new HashSet<(int, int)>();

        // Called by the frame loop every fixed step (after FixedUpdate).
        static partial void OnFixedStep(float dt)
        {
            if (dt <= 0f) return;
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>()) body.Step(dt, gravity);

            List<Solid> solids = new List<Solid>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || c.isTrigger || !c.GetBox(out OBox box)) continue;
                Rigidbody body = c.attachedRigidbody;
                solids.Add(new Solid { Collider = c, Body = body, Dynamic = body != null && !body.isKinematic, Box = box });
            }

            // A few passes, so stacked contacts settle; each pair sends OnCollisionEnter only on the step it starts.
            HashSet<(int, int)> now = new HashSet<(int, int)>();
            List<Contact> entered = new List<Contact>();
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                for (int i = 0; i < solids.Count; i++)
                {
                    if (!solids[i].Dynamic) continue;
                    for (int k = 0; k < solids.Count; k++)
                    {
                        Solid a = solids[i], b = solids[k];
                        if (k == i || (b.Dynamic && k < i) || !CanTouch(a, b)) continue;
                        a.Box = Fresh(a); b.Box = Fresh(b);
                        if (!a.Box.AabbNear(b.Box, ContactMargin) || !a.Box.Overlap(b.Box, ContactMargin, out float depth, out Vector3 n)) continue;
                        (int, int) key = Key(a.Collider, b.Collider);
                        bool before = touching.Contains(key);
                        if (depth <= 1e-5f)
                        {
                            if (before) now.Add(key);   // still resting against it
                            continue;
                        }
                        Contact contact = Resolve(a, b, depth, n);
                        moved = true;
                        if (now.Add(key) && !before) entered.Add(contact);
                    }
                }
                if (!moved) break;
            }
            touching = now;

            // Only OnCollisionEnter is ever sent: trigger colliders were skipped above, and no
            // OnCollisionStay, OnCollisionExit or trigger messages are raised, all of which Unity
            // sends.
            foreach (Contact c in entered)
            {
                Send(c.A, c.B, c.Normal, c.Point, c.RelativeVelocity, c.Impulse);
                Send(c.B, c.A, -c.Normal, c.Point, -c.RelativeVelocity, c.Impulse);
            }
        }

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // Box of a dynamic collider recomputed, as earlier contacts may have moved it.
        private static OBox Fresh(Solid s) => s.Dynamic && s.Collider.GetBox(out OBox box) ? box : s.Box;

        private static bool CanTouch(Solid a, Solid b)
        {
            int la = a.Collider.gameObject.layer, lb = b.Collider.gameObject.layer;
            if ((a.Collider.excludeLayers & (1 << lb)) != 0 || (b.Collider.excludeLayers & (1 << la)) != 0) return false;
            // Nothing collides with its own body's hierarchy.
            if (a.Body != null && b.Collider.transform.IsChildOf(a.Body.transform)) return false;
            if (b.Body != null && a.Collider.transform.IsChildOf(b.Body.transform)) return false;
            return true;
        }

        // Pushes A (and B if it moves too) out along the normal, stops the closing speed, applies friction.
        private static Contact Resolve(Solid a, Solid b, float depth, Vector3 n)
        {
            Rigidbody ra = a.Body, rb = b.Dynamic ? b.Body : null;
            float wa = 1f / ra.mass, wb = rb != null ? 1f / rb.mass : 0f;
            Vector3 push = n * depth;
            ra.transform.position += push * (wa / (wa + wb));
            if (rb != null) rb.transform.position -= push * (wb / (wa + wb));

            // Where they touch now, and whether a whole face rests on the other box (then no turning from it).
            Vector3 point = Fresh(a).ContactWith(Fresh(b), out int corners, out float spread);
            bool face = corners >= 3;

            Vector3 vb = b.Body != null ? b.Body.ContactVelocity(point, face) : Vector3.zero;
            Vector3 rel = ra.ContactVelocity(point, face) - vb;
            float closing = Vector3.Dot(rel, n);
            float j = 0f;
            // Only the closing speed along the normal is taken away, so nothing bounces; the
            // physic material bounciness that Unity applies has no effect here.
            if (closing < 0f)
            {
                j = -closing / (ra.Compliance(point, n, face) + (rb != null ? rb.Compliance(point, n, face) : 0f));
                ra.ApplyImpulse(n * j, point, face);
                rb?.ApplyImpulse(-n * j, point, face);
                if (face)
                {
                    ra.RestFace(n, Friction * j * spread);
                    rb?.RestFace(n, Friction * j * spread);
                }

                // Friction on the centres of mass, at most Friction * j.
                Vector3 after = ra.velocity - (rb != null ? rb.velocity : b.Body != null ? b.Body.kinematicVelocity : Vector3.zero);
                Vector3 slip = after - n * Vector3.Dot(after, n);
                float slipSpeed = slip.magnitude;
                if (slipSpeed > 1e-5f)
                {
                    float jt = Math.Min(slipSpeed / (wa + wb), Friction * j);
                    Vector3 f = slip * (-jt / slipSpeed);
                    ra.ApplyImpulse(f, point, true);
                    rb?.ApplyImpulse(-f, point, true);
                }
            }
            return new Contact { A = a.Collider, B = b.Collider, Normal = n, Point = point, RelativeVelocity = -rel, Impulse = j };
        }

        // OnCollisionEnter to the collider's object, and to its body's object if that is another one.
        private static void Send(Collider self, Collider other, Vector3 normal, Vector3 point, Vector3 relativeVelocity, float impulse)
        {
            // A single contact point is reported, where Unity lists every contact point of the
            // pair.
            Collision collision = new Collision
            {
                otherCollider = other,
                relVelocity = relativeVelocity,
                totalImpulse = normal * impulse,
                contactPoints = new[] { new ContactPoint { contactPoint = point, contactNormal = normal } },
            };
            GameObject own = self.gameObject;
            Object.SendMessageToScripts(own, "OnCollisionEnter", collision);
            Rigidbody body = self.attachedRigidbody;
            if (body != null && body.gameObject != own) Object.SendMessageToScripts(body.gameObject, "OnCollisionEnter", collision);
        }
    }
}
