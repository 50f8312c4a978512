// Stand-in for the engine's physics: the scene queries (ray, line, box cast, overlaps, penetration,
// ignored pairs) and the world that steps bodies, joints and contacts in each fixed step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every query walks the whole collider registry, culls by enabled state, layer, trigger rule,
    /// liveness and bounds, then tests each collider as the oriented box it yields. The fixed step
    /// in PhysicsWorld rebuilds its per-step lists from the same registries, then runs forces,
    /// joints, integration, hinge contacts and repeated contact passes in that order.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
    }

    public static class Physics
    {
        // Every layer but "Ignore Raycast", as in the engine.
        private const int DefaultRaycastLayers = ~(1 << 2);

        public static Vector3 gravity { get => PhysicsWorld.s_Gravity; set => PhysicsWorld.s_Gravity = value; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (!Unit(direction, out Vector3 dir)) return false;
            RayBounds(origin, dir, maxDistance, out Vector3 min, out Vector3 max);
            bool found = false;
            List<Collider> all = PhysicsWorld.s_Colliders;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                // Whatever its shape, a collider is tested here only as the box TryGetBox gives,
                // and it is skipped when that fails; Unity tests each collider against its own
                // geometry.
                if (!Queryable(c, layerMask, queryTriggerInteraction) || !c.TryGetBox(out Box box) || !box.BoundsOverlap(min, max)) continue;
                if (!box.Ray(origin, dir, found ? hitInfo.m_Distance : maxDistance, out float t, out Vector3 n)) continue;
                hitInfo = Hit(c, origin + dir * t, n, t);
                found = true;
            }
            return found;
        }

        /// <summary>Every hit up to the buffer's size, in no particular order.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || results.Length == 0 || !Unit(direction, out Vector3 dir)) return 0;
            RayBounds(origin, dir, maxDistance, out Vector3 min, out Vector3 max);
            int count = 0;
            List<Collider> all = PhysicsWorld.s_Colliders;
            for (int i = 0; i < all.Count && count < results.Length; i++)
            {
                Collider c = all[i];
                if (!Queryable(c, layerMask, queryTriggerInteraction) || !c.TryGetBox(out Box box) || !box.BoundsOverlap(min, max)) continue;
                if (box.Ray(origin, dir, maxDistance, out float t, out Vector3 n)) results[count++] = Hit(c, origin + dir * t, n, t);
            }
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 delta = end - start;
            float length = delta.magnitude;
            return length > 1e-9f && Raycast(start, delta / length, out _, length, layerMask, queryTriggerInteraction);
        }

        /// <summary>Sweeps an oriented box; a box that starts overlapping reports distance 0, the
        /// start centre as point and the reversed direction as normal.</summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results,
            Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null || results.Length == 0 || !Unit(direction, out Vector3 dir)) return 0;
            Box caster = Box.Make(center, orientation, halfExtents);
            Vector3 min = caster.min, max = caster.max;
            if (float.IsFinite(maxDistance))
            {
                min = Vector3.Min(min, caster.min + dir * maxDistance);
                max = Vector3.Max(max, caster.max + dir * maxDistance);
            }
            else SweepAll(dir, ref min, ref max);
            int count = 0;
            List<Collider> all = PhysicsWorld.s_Colliders;
            for (int i = 0; i < all.Count && count < results.Length; i++)
            {
                Collider c = all[i];
                if (!Queryable(c, layerMask, queryTriggerInteraction) || !c.TryGetBox(out Box box) || !box.BoundsOverlap(min, max)) continue;
                if (!Box.Sweep(caster, dir, maxDistance, box, out float t, out Vector3 n)) continue;
                // For a box that already overlaps at the start, Unity gives the zero vector as the
                // hit point rather than the start centre; the zero distance and reversed-direction
                // normal match.
                results[count++] = t <= 0f
                    ? Hit(c, center, -dir, 0f)
                    : Hit(c, box.ClosestPoint(center + dir * t), n, t);
            }
            return count;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) return 0;
            Box query = Box.Make(center, orientation, halfExtents);
            int count = 0;
            List<Collider> all = PhysicsWorld.s_Colliders;
            for (int i = 0; i < all.Count && count < results.Length; i++)
            {
                Collider c = all[i];
                if (!Queryable(c, layerMask, queryTriggerInteraction) || !c.TryGetBox(out Box box) || !box.BoundsOverlap(query.min, query.max)) continue;
                if (Box.Overlap(query, box)) results[count++] = c;
            }
            return count;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) return 0;
            var reach = new Vector3(radius, radius, radius);
            Vector3 min = position - reach, max = position + reach;
            int count = 0;
            List<Collider> all = PhysicsWorld.s_Colliders;
            for (int i = 0; i < all.Count && count < results.Length; i++)
            {
                Collider c = all[i];
                if (!Queryable(c, layerMask, queryTriggerInteraction) || !c.TryGetBox(out Box box) || !box.BoundsOverlap(min, max)) continue;
                if ((box.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[count++] = c;
            }
            return count;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Box query = Box.Make(center, orientation, halfExtents);
            List<Collider> all = PhysicsWorld.s_Colliders;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (!Queryable(c, layerMask, queryTriggerInteraction) || !c.TryGetBox(out Box box) || !box.BoundsOverlap(query.min, query.max)) continue;
                if (Box.Overlap(query, box)) return true;
            }
            return false;
        }

        /// <summary>The two colliders placed at the given poses: direction moves A out of B along the
        /// least-penetration axis, distance is the depth; false when they do not overlap.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null || colliderA.m_GameObject == null || colliderB.m_GameObject == null) return false;
            if (!colliderA.TryGetBox(positionA, rotationA, out Box a) || !colliderB.TryGetBox(positionB, rotationB, out Box b)) return false;
            return Box.Penetration(a, b, out direction, out distance);
        }

        /// <summary>Affects contacts only; queries still see both colliders.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            long key = PhysicsWorld.PairKey(collider1, collider2);
            if (ignore) PhysicsWorld.s_Ignored.Add(key);
            else PhysicsWorld.s_Ignored.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && PhysicsWorld.s_Ignored.Contains(PhysicsWorld.PairKey(collider1, collider2));

        // ---- helpers ----

        private static bool Queryable(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.m_Enabled || c.m_Destroyed || c.m_GameObject == null) return false;
            if ((layerMask & (1 << c.m_GameObject.layer)) == 0) return false;
            // UseGlobal follows the engine's default setting, which lets queries hit triggers.
            if (c.m_IsTrigger && q == QueryTriggerInteraction.Ignore) return false;
            return c.m_GameObject.IsLive;
        }

        private static bool Unit(Vector3 v, out Vector3 unit)
        {
            float length = v.magnitude;
            unit = length > 1e-9f ? v / length : Vector3.zero;
            return length > 1e-9f;
        }

        private static RaycastHit Hit(Collider c, Vector3 point, Vector3 normal, float distance) =>
            new RaycastHit { m_Collider = c, m_Point = point, m_Normal = normal, m_Distance = distance };

        private static void RayBounds(Vector3 origin, Vector3 dir, float maxDistance, out Vector3 min, out Vector3 max)
        {
            min = max = origin;
            if (float.IsFinite(maxDistance))
            {
                Vector3 end = origin + dir * maxDistance;
                min = Vector3.Min(min, end);
                max = Vector3.Max(max, end);
            }
            else SweepAll(dir, ref min, ref max);
        }

        // An endless sweep opens its bounds on every side it moves toward.
        private static void SweepAll(Vector3 dir, ref Vector3 min, ref Vector3 max)
        {
            if (dir.x > 0f) max.x = float.PositiveInfinity; else if (dir.x < 0f) min.x = float.NegativeInfinity;
            if (dir.y > 0f) max.y = float.PositiveInfinity; else if (dir.y < 0f) min.y = float.NegativeInfinity;
            if (dir.z > 0f) max.z = float.PositiveInfinity; else if (dir.z < 0f) min.z = float.NegativeInfinity;
        }
    }

    /// <summary>The world's registries and the fixed-step dynamics: forces, joints, integration,
    /// then contacts of the non-kinematic bodies against every other collider.</summary>
    internal static class PhysicsWorld
    {
        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        internal static readonly List<Joint> s_Joints = new List<Joint>();
        internal static readonly HashSet<long> s_Ignored = new HashSet<long>();
        internal static Vector3 s_Gravity = DefaultGravity;

        private static Vector3 DefaultGravity => new Vector3(0f, -9.81f, 0f);
        private static readonly List<Collider> s_Active = new List<Collider>();
        private static readonly List<Rigidbody> s_Dynamic = new List<Rigidbody>();
        private static readonly List<(Rigidbody, Rigidbody)> s_JointPairs = new List<(Rigidbody, Rigidbody)>();

        // Floor friction: a body sliding at 2 m/s comes to rest in about a second.
        private const float DefaultFriction = 0.2f;
        // Floor-like contacts shallower than this push vertically, so seams and small lips do not snag.
        private const float StepUp = 0.02f;
        private const float FloorNormal = 0.55f;
        private const int Iterations = 3;
        // How fast a body on a floor turns down onto its nearest face (fraction per second).
        private const float SettleRate = 10f;

        internal static void Reset()
        {
            s_Colliders.Clear();
            s_Bodies.Clear();
            s_Joints.Clear();
            s_Ignored.Clear();
            s_Active.Clear();
            s_Dynamic.Clear();
            s_JointPairs.Clear();
            s_Gravity = DefaultGravity;
        }

        internal static long PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) (x, y) = (y, x);
            return ((long)x << 32) | (uint)y;
        }

        /// <summary>
        /// Every live non-kinematic body is stepped on each call, and none is ever put to sleep,
        /// unlike Unity, where bodies at rest sleep until something disturbs them.
        /// </summary>
        internal static void Step(float dt)
        {
            Gather();
            foreach (Rigidbody body in s_Bodies)
                if (!body.m_Dynamic) body.ClearPending();
            foreach (Rigidbody body in s_Dynamic) ApplyForces(body, dt);
            SolveJoints(dt);
            foreach (Rigidbody body in s_Dynamic) Integrate(body, dt);
            // Hinged bodies settle first, so the others meet them where they stay.
            foreach (Rigidbody body in s_Dynamic)
                if (body.m_Hinged) HingeContacts(body);
            for (int i = 0; i < Iterations; i++)
                foreach (Rigidbody body in s_Dynamic)
                    if (!body.m_Hinged) Contacts(body);
            foreach (Rigidbody body in s_Dynamic)
            {
                if (body.m_OnFloor) Settle(body, dt);
                body.ApplyConstraints();
            }
        }

        private static void Gather()
        {
            s_Colliders.RemoveAll(c => c.m_Destroyed);
            s_Bodies.RemoveAll(b => b.m_Destroyed);
            s_Joints.RemoveAll(j => j.m_Destroyed);
            foreach (Rigidbody body in s_Bodies)
            {
                body.m_Colliders.Clear();
                body.m_Hinged = false;
                body.m_OnFloor = false;
                body.m_Dynamic = !body.m_IsKinematic && body.m_GameObject != null && body.m_GameObject.IsLive;
            }
            s_Active.Clear();
            foreach (Collider c in s_Colliders)
            {
                // Triggers never make contacts.
                if (c.m_IsTrigger || !c.Participates || !c.TryGetBox(out c.m_Box)) continue;
                c.m_StepBody = c.attachedRigidbody;
                s_Active.Add(c);
                c.m_StepBody?.m_Colliders.Add(c);
            }
            s_Dynamic.Clear();
            foreach (Rigidbody body in s_Bodies)
            {
                if (!body.m_Dynamic) continue;
                body.m_Index = s_Dynamic.Count;
                s_Dynamic.Add(body);
                UpdateMass(body);
            }
        }

        /// <summary>Centre of mass at the colliders' combined bounds, and a solid box's inertia.</summary>
        private static void UpdateMass(Rigidbody body)
        {
            Vector3 size = Vector3.one;
            body.m_Com = body.transform.position;
            if (body.m_Colliders.Count > 0)
            {
                Vector3 min = body.m_Colliders[0].m_Box.min, max = body.m_Colliders[0].m_Box.max;
                foreach (Collider c in body.m_Colliders)
                {
                    min = Vector3.Min(min, c.m_Box.min);
                    max = Vector3.Max(max, c.m_Box.max);
                }
                body.m_Com = (min + max) * 0.5f;
                size = Vector3.Max(max - min, Vector3.one * 0.05f);
            }
            body.m_Radius = Mathf.Max(0.1f, size.magnitude * 0.5f);
            float k = body.m_Mass / 12f;
            body.m_InvInertia = new Vector3(
                1f / (k * (size.y * size.y + size.z * size.z)),
                1f / (k * (size.x * size.x + size.z * size.z)),
                1f / (k * (size.x * size.x + size.y * size.y)));
        }

        private static void ApplyForces(Rigidbody body, float dt)
        {
            Vector3 v = body.m_Velocity + body.m_Acceleration * dt + body.m_DeltaVelocity;
            if (body.m_UseGravity) v += s_Gravity * dt;
            body.m_Velocity = v;
            body.m_AngularVelocity += Vector3.Scale(body.m_InvInertia, body.m_Torque * dt + body.m_TorqueImpulse) +
                                      body.m_AngularAcceleration * dt + body.m_DeltaAngular;
            body.ClearPending();
        }

        private static void SolveJoints(float dt)
        {
            s_JointPairs.Clear();
            foreach (Joint joint in s_Joints)
            {
                if (joint.m_GameObject == null || !joint.m_GameObject.IsLive) continue;
                if (!joint.TryGetBodies(out Rigidbody body, out Rigidbody connected)) continue;
                if (!joint.m_EnableCollision && connected != null) s_JointPairs.Add((body, connected));
                joint.Solve(body, connected, dt);
            }
        }

        private static void Integrate(Rigidbody body, float dt)
        {
            body.m_Velocity *= 1f / (1f + dt * body.m_LinearDamping);
            body.m_AngularVelocity *= 1f / (1f + dt * body.m_AngularDamping);
            if (body.m_Hinged) body.m_AngularVelocity = body.m_HingeAxis * Vector3.Dot(body.m_AngularVelocity, body.m_HingeAxis);
            body.ApplyConstraints();
            // A hinged body's centre only circles the pivot.
            if (body.m_Hinged) body.m_Velocity = Vector3.Cross(body.m_AngularVelocity, body.m_Com - body.m_HingePivot);

            Transform t = body.transform;
            Vector3 position = t.position;
            Quaternion rotation = t.rotation;
            body.m_PrevPosition = position;
            body.m_PrevRotation = rotation;
            foreach (Collider c in body.m_Colliders) c.m_PrevBox = c.m_Box;

            Vector3 w = body.m_AngularVelocity;
            float angle = w.magnitude * dt;
            Quaternion turn = angle > 1e-9f ? Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w) : Quaternion.identity;
            Vector3 com = body.m_Com;
            Vector3 nextCom = com + body.m_Velocity * dt;
            t.SetPositionAndRotation(nextCom + turn * (position - com), (turn * rotation).normalized);
            if (body.m_Hinged)
            {
                // Keep the anchor exactly on the pivot.
                Vector3 drift = body.m_HingePivot - t.TransformPoint(body.m_HingeAnchor);
                t.position += drift;
                nextCom += drift;
            }
            body.m_Com = nextCom;
            body.m_Motion = nextCom - com;
            foreach (Collider c in body.m_Colliders) c.TryGetBox(out c.m_Box);
        }

        /// <summary>A hinged body that turned deeper into anything (beyond a shallow dig) goes back and
        /// stops.</summary>
        private static void HingeContacts(Rigidbody body)
        {
            foreach (Collider own in body.m_Colliders)
                foreach (Collider other in s_Active)
                {
                    if (ReferenceEquals(other.m_StepBody, body) || !own.m_Box.BoundsOverlap(other.m_Box.min, other.m_Box.max) ||
                        !Collides(own, other) || !Box.Penetration(own.m_Box, other.m_Box, out _, out float depth)) continue;
                    float before = Box.Penetration(own.m_PrevBox, other.m_Box, out _, out float d) ? d : 0f;
                    // A shallow dig is allowed, so a panel flush with its frame still turns about its edge.
                    float allowed = Math.Min(0.05f, Math.Min(own.m_Box.half.x, Math.Min(own.m_Box.half.y, own.m_Box.half.z)));
                    if (depth <= Math.Max(before, allowed) + 1e-4f) continue;
                    body.transform.SetPositionAndRotation(body.m_PrevPosition, body.m_PrevRotation);
                    body.m_Com -= body.m_Motion;
                    body.m_Velocity = body.m_AngularVelocity = Vector3.zero;
                    foreach (Collider c in body.m_Colliders) c.m_Box = c.m_PrevBox;
                    return;
                }
        }

        private static void Contacts(Rigidbody body)
        {
            List<Collider> own = body.m_Colliders;
            for (int i = 0; i < own.Count; i++)
            {
                Collider a = own[i];
                for (int j = 0; j < s_Active.Count; j++)
                {
                    Collider b = s_Active[j];
                    Rigidbody other = b.m_StepBody;
                    if (ReferenceEquals(other, body)) continue;
                    // Two free bodies share the push; the pair is handled once, from the first.
                    bool shared = other != null && other.m_Dynamic && !other.m_Hinged;
                    if (shared && other.m_Index < body.m_Index) continue;
                    if (!a.m_Box.BoundsOverlap(b.m_Box.min, b.m_Box.max) || !Collides(a, b)) continue;
                    Vector3 motion = body.m_Motion - (shared ? other.m_Motion : Vector3.zero);
                    if (!ContactNormal(a, b, shared, motion, out Vector3 normal, out float depth)) continue;
                    Resolve(body, shared ? other : null, normal, depth, Friction(a, b));
                }
            }
        }

        /// <summary>The least-penetration axis, except that shallow floor contacts push vertically, and a
        /// push along the body's own motion (it went more than halfway through) is replaced by the
        /// axis that separated the pair before the step.</summary>
        private static bool ContactNormal(Collider ca, Collider cb, bool shared, Vector3 motion, out Vector3 normal, out float depth)
        {
            Box a = ca.m_Box, b = cb.m_Box;
            normal = Vector3.zero;
            depth = 0f;
            float bestScore = float.MaxValue;
            Vector3 d = a.center - b.center;
            for (int i = 0; i < 15; i++)
            {
                if (!Box.PairAxis(a, b, i, out Vector3 l)) continue;
                float dist = Vector3.Dot(d, l);
                float overlap = a.Radius(l) + b.Radius(l) - Math.Abs(dist);
                if (overlap <= 0f) return false;
                Vector3 dir = dist > 0f ? l : dist < 0f ? -l : Vector3.Dot(l, motion) <= 0f ? l : -l;
                float score = i < 6 ? overlap : overlap + 1e-3f;
                if (Math.Abs(dir.y) > FloorNormal && overlap < StepUp) score -= 1f;
                if (score >= bestScore) continue;
                bestScore = score;
                normal = dir;
                depth = overlap;
            }
            if (Vector3.Dot(normal, motion) <= 1e-6f) return true;

            Box pa = ca.m_PrevBox, pb = shared ? cb.m_PrevBox : b;
            Vector3 pd = pa.center - pb.center;
            float bestGap = 0f;
            for (int i = 0; i < 15; i++)
            {
                if (!Box.PairAxis(pa, pb, i, out Vector3 l)) continue;
                float dist = Vector3.Dot(pd, l);
                float gap = Math.Abs(dist) - pa.Radius(l) - pb.Radius(l);
                if (gap <= bestGap) continue;
                bestGap = gap;
                normal = dist >= 0f ? l : -l;
            }
            if (bestGap <= 0f) return true;
            depth = a.Radius(normal) + b.Radius(normal) - Vector3.Dot(d, normal);
            return depth > 0f;
        }

        // Colliders without a material use the default floor friction.
        private static float Friction(Collider a, Collider b) =>
            ((a.m_Material != null ? a.m_Material.dynamicFriction : DefaultFriction) +
             (b.m_Material != null ? b.m_Material.dynamicFriction : DefaultFriction)) * 0.5f;

        private static void Resolve(Rigidbody body, Rigidbody other, Vector3 normal, float depth, float friction)
        {
            float wa = 1f / body.m_Mass, wb = other != null ? 1f / other.m_Mass : 0f;
            float share = wa / (wa + wb);
            Move(body, body.FreezeMask(normal * (depth * share), RigidbodyConstraints.FreezePositionX));
            if (other != null) Move(other, other.FreezeMask(-normal * (depth * (1f - share)), RigidbodyConstraints.FreezePositionX));

            Vector3 otherVelocity = other != null ? other.m_Velocity : Vector3.zero;
            float closing = Vector3.Dot(body.m_Velocity - otherVelocity, normal);
            if (closing >= 0f) return;
            // Inelastic: the velocity into the surface is removed.
            float impulse = -closing / (wa + wb);
            body.m_Velocity += normal * (impulse * wa);
            if (other != null) other.m_Velocity -= normal * (impulse * wb);
            if (Math.Abs(normal.y) <= FloorNormal) return;
            if (normal.y > 0f) Floor(body, normal);
            else if (other != null) Floor(other, -normal);

            // Floor friction, proportional to the removed normal speed (gravity's share each step).
            Vector3 relative = body.m_Velocity - (other != null ? other.m_Velocity : Vector3.zero);
            Vector3 tangent = relative - normal * Vector3.Dot(relative, normal);
            float speed = tangent.magnitude;
            // Only dynamicFriction is used, always averaged across the pair. Unity also uses
            // staticFriction, follows the material's friction combine mode and applies bounciness,
            // and its default material has a friction of 0.6 rather than the 0.2 used here.
            float budget = Math.Max(0f, friction) * -closing;
            if (speed > 1e-6f)
            {
                float cut = Math.Min(speed, budget) / (wa + wb);
                body.m_Velocity -= tangent / speed * (cut * wa);
                if (other != null) other.m_Velocity += tangent / speed * (cut * wb);
            }
            Spin(body, normal, budget);
            if (other != null) Spin(other, normal, budget);
        }

        private static void Floor(Rigidbody body, Vector3 normal)
        {
            body.m_OnFloor = true;
            body.m_FloorNormal = normal;
        }

        /// <summary>Contacts do not torque bodies here, so a body on a floor turns down onto the face
        /// nearest the floor instead of resting on an edge.</summary>
        private static void Settle(Rigidbody body, float dt)
        {
            if (body.m_Hinged || (body.m_Constraints & RigidbodyConstraints.FreezeRotation) != 0) return;
            Transform t = body.transform;
            Quaternion rotation = t.rotation;
            Vector3 n = body.m_FloorNormal, face = Vector3.zero;
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
                float dot = Vector3.Dot(axis, n);
                if (Math.Abs(dot) <= best) continue;
                best = Math.Abs(dot);
                face = dot >= 0f ? axis : -axis;
            }
            float angle = Vector3.Angle(face, n);
            if (angle < 1e-3f) return;
            Quaternion fix = Quaternion.FromToRotation(face, n);
            if (angle > 0.5f) fix = Quaternion.Slerp(Quaternion.identity, fix, Math.Min(1f, dt * SettleRate));
            t.SetPositionAndRotation(body.m_Com + fix * (t.position - body.m_Com), (fix * rotation).normalized);
        }

        /// <summary>Spin about the floor normal slows with friction; tumbling (which contacts here do
        /// not turn into rolling) dies down fast, and Settle lays the body on a face.</summary>
        private static void Spin(Rigidbody body, Vector3 normal, float budget)
        {
            Vector3 w = body.m_AngularVelocity;
            Vector3 yaw = normal * Vector3.Dot(w, normal), tumble = w - yaw;
            body.m_AngularVelocity = Shrink(yaw, budget * 2f / body.m_Radius) + Shrink(tumble, budget * 10f / body.m_Radius);
        }

        private static Vector3 Shrink(Vector3 v, float amount)
        {
            float length = v.magnitude;
            return length <= amount ? Vector3.zero : v * ((length - amount) / length);
        }

        private static void Move(Rigidbody body, Vector3 delta)
        {
            if (delta.sqrMagnitude == 0f) return;
            body.transform.position += delta;
            body.m_Com += delta;
            foreach (Collider c in body.m_Colliders) c.m_Box.Shift(delta);
        }

        /// <summary>
        /// No layer-pair collision matrix is checked here, only the per-collider ignore pairs,
        /// exclude and include masks, and joint pairs. In Unity, layers that are set to ignore each
        /// other in the physics settings never collide.
        /// </summary>
        private static bool Collides(Collider a, Collider b)
        {
            if (s_Ignored.Count != 0 && s_Ignored.Contains(PairKey(a, b))) return false;
            int la = a.m_GameObject.layer, lb = b.m_GameObject.layer;
            if (Excludes(a, b, lb, la) || Excludes(b, a, la, lb)) return false;
            Rigidbody ra = a.m_StepBody, rb = b.m_StepBody;
            if (s_JointPairs.Count != 0 && ra != null && rb != null)
                foreach ((Rigidbody x, Rigidbody y) in s_JointPairs)
                    if (ReferenceEquals(x, ra) && ReferenceEquals(y, rb) || ReferenceEquals(x, rb) && ReferenceEquals(y, ra)) return false;
            return true;
        }

        /// <summary>x excludes y's layer, unless y includes x's layer with a higher priority.</summary>
        private static bool Excludes(Collider x, Collider y, int yLayer, int xLayer) =>
            (x.m_ExcludeLayers.value & (1 << yLayer)) != 0 &&
            !((y.m_IncludeLayers.value & (1 << xLayer)) != 0 && y.m_LayerOverridePriority > x.m_LayerOverridePriority);
    }
}
