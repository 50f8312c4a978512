// Stand-in for the engine's physics: colliders (box shapes only) and the oriented-box geometry
// that the queries and the dynamics step share.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        internal bool m_Enabled = true;
        internal bool m_IsTrigger;
        internal LayerMask m_ExcludeLayers;
        internal LayerMask m_IncludeLayers;
        internal int m_LayerOverridePriority;
        internal PhysicsMaterial m_Material;
        // Per-step state of the dynamics step.
        [NonSerialized] internal Box m_Box;
        [NonSerialized] internal Box m_PrevBox;
        [NonSerialized] internal Rigidbody m_StepBody;

        public Collider() => PhysicsWorld.s_Colliders.Add(this);

        // Collider is no Behaviour in the engine, so it keeps its own switch.
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public LayerMask excludeLayers { get => m_ExcludeLayers; set => m_ExcludeLayers = value; }
        public LayerMask includeLayers { get => m_IncludeLayers; set => m_IncludeLayers = value; }
        public int layerOverridePriority { get => m_LayerOverridePriority; set => m_LayerOverridePriority = value; }
        public PhysicsMaterial sharedMaterial { get => m_Material; set => m_Material = value; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_Parent)
                {
                    Rigidbody body = t.m_GameObject.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        public Bounds bounds
        {
            get
            {
                if (!TryGetBox(out Box box)) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds();
                b.SetMinMax(box.min, box.max);
                return b;
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => TryGetBox(out Box box) ? box.ClosestPoint(position) : position;

        // Takes part in queries and contacts: enabled, not destroyed, on a live object.
        internal bool Participates => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.IsLive;

        internal bool TryGetBox(out Box box)
        {
            Transform t = transform;
            return TryGetBox(t.position, t.rotation, out box);
        }

        /// <summary>The shape at a given pose of its transform (scale stays the transform's).</summary>
        internal virtual bool TryGetBox(Vector3 position, Quaternion rotation, out Box box)
        {
            // Only box shapes exist in this stand-in.
            box = default;
            return false;
        }
    }

    /// <summary>A surface: only its sliding friction acts (averaged over a contact's two colliders).</summary>
    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
    }

    public class BoxCollider : Collider
    {
        internal Vector3 m_Center;
        internal Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override bool TryGetBox(Vector3 position, Quaternion rotation, out Box box)
        {
            Vector3 scale = transform.lossyScale;
            box = Box.Make(position + rotation * Vector3.Scale(m_Center, scale), rotation, Vector3.Scale(m_Size, scale) * 0.5f);
            return true;
        }
    }

    /// <summary>An oriented box in world space with its axis-aligned bounds.</summary>
    internal struct Box
    {
        internal Vector3 center, axisX, axisY, axisZ, half, min, max;

        internal static Box Make(Vector3 center, Quaternion rotation, Vector3 half)
        {
            var b = new Box
            {
                center = center,
                axisX = rotation * Vector3.right,
                axisY = rotation * Vector3.up,
                axisZ = rotation * Vector3.forward,
                half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)),
            };
            b.UpdateBounds();
            return b;
        }

        private void UpdateBounds()
        {
            var reach = new Vector3(
                Math.Abs(axisX.x) * half.x + Math.Abs(axisY.x) * half.y + Math.Abs(axisZ.x) * half.z,
                Math.Abs(axisX.y) * half.x + Math.Abs(axisY.y) * half.y + Math.Abs(axisZ.y) * half.z,
                Math.Abs(axisX.z) * half.x + Math.Abs(axisY.z) * half.y + Math.Abs(axisZ.z) * half.z);
            min = center - reach;
            max = center + reach;
        }

        internal void Shift(Vector3 delta)
        {
            center += delta;
            min += delta;
            max += delta;
        }

        internal Vector3 Axis(int i) => i == 0 ? axisX : i == 1 ? axisY : axisZ;

        /// <summary>Half the box's extent projected on a unit axis.</summary>
        internal float Radius(Vector3 l) =>
            half.x * Math.Abs(Vector3.Dot(l, axisX)) + half.y * Math.Abs(Vector3.Dot(l, axisY)) + half.z * Math.Abs(Vector3.Dot(l, axisZ));

        internal bool BoundsOverlap(Vector3 otherMin, Vector3 otherMax) =>
            min.x <= otherMax.x && max.x >= otherMin.x && min.y <= otherMax.y && max.y >= otherMin.y &&
            min.z <= otherMax.z && max.z >= otherMin.z;

        internal Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = p - center;
            float x = Mathf.Clamp(Vector3.Dot(d, axisX), -half.x, half.x);
            float y = Mathf.Clamp(Vector3.Dot(d, axisY), -half.y, half.y);
            float z = Mathf.Clamp(Vector3.Dot(d, axisZ), -half.z, half.z);
            return center + axisX * x + axisY * y + axisZ * z;
        }

        /// <summary>Axis i of the 15 separating-axis candidates of a pair (3 + 3 faces, 9 edge
        /// crosses); false for the cross of parallel edges, which the face axes already cover.</summary>
        internal static bool PairAxis(in Box a, in Box b, int i, out Vector3 axis)
        {
            if (i < 3) { axis = a.Axis(i); return true; }
            if (i < 6) { axis = b.Axis(i - 3); return true; }
            axis = Vector3.Cross(a.Axis((i - 6) / 3), b.Axis((i - 6) % 3));
            float length = axis.magnitude;
            if (length < 1e-3f) return false;
            axis /= length;
            return true;
        }

        /// <summary>Touching counts as overlapping.</summary>
        internal static bool Overlap(in Box a, in Box b)
        {
            Vector3 d = b.center - a.center;
            for (int i = 0; i < 15; i++)
            {
                if (!PairAxis(a, b, i, out Vector3 l)) continue;
                if (Math.Abs(Vector3.Dot(d, l)) > a.Radius(l) + b.Radius(l)) return false;
            }
            return true;
        }

        /// <summary>The least-penetration axis: direction moves a out of b; false when they do not
        /// overlap (touching is no penetration).</summary>
        internal static bool Penetration(in Box a, in Box b, out Vector3 direction, out float depth)
        {
            direction = Vector3.zero;
            depth = 0f;
            float bestScore = float.MaxValue;
            Vector3 d = a.center - b.center;
            for (int i = 0; i < 15; i++)
            {
                if (!PairAxis(a, b, i, out Vector3 l)) continue;
                float dist = Vector3.Dot(d, l);
                float overlap = a.Radius(l) + b.Radius(l) - Math.Abs(dist);
                if (overlap <= 0f)
                {
                    direction = Vector3.zero;
                    depth = 0f;
                    return false;
                }
                // Edge axes win only when clearly shallower, so face contacts keep face normals.
                float score = i < 6 ? overlap : overlap + 1e-3f;
                if (score >= bestScore) continue;
                bestScore = score;
                depth = overlap;
                direction = dist >= 0f ? l : -l;
            }
            return true;
        }

        /// <summary>Sweeps caster along unit dir: the latest slab entry over the 15 axes is the
        /// contact distance (negative when the boxes overlap at the start), its axis the normal.</summary>
        internal static bool Sweep(in Box caster, Vector3 dir, float maxDistance, in Box target, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = -dir;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 d = target.center - caster.center;
            for (int i = 0; i < 15; i++)
            {
                if (!PairAxis(caster, target, i, out Vector3 l)) continue;
                float s = Vector3.Dot(d, l);
                float r = caster.Radius(l) + target.Radius(l);
                float speed = Vector3.Dot(dir, l);
                if (Math.Abs(speed) < 1e-7f)
                {
                    // Moving parallel to this slab: it never opens, or it is never left.
                    if (Math.Abs(s) >= r) return false;
                    continue;
                }
                float t0 = (s - r) / speed, t1 = (s + r) / speed;
                if (t0 > t1) (t0, t1) = (t1, t0);
                // Ties keep the earlier (face) axis.
                if (t0 > enter + (i < 6 ? 0f : 1e-5f))
                {
                    enter = t0;
                    normal = speed > 0f ? -l : l;
                }
                if (t1 < exit) exit = t1;
                if (enter > exit || exit < 0f || enter > maxDistance) return false;
            }
            distance = enter;
            return true;
        }

        /// <summary>Slab test; a ray starting inside the box does not hit it.</summary>
        internal bool Ray(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 o = origin - center;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = Axis(i);
                float e = i == 0 ? half.x : i == 1 ? half.y : half.z;
                float p = Vector3.Dot(o, axis), v = Vector3.Dot(dir, axis);
                if (Math.Abs(v) < 1e-9f)
                {
                    if (Math.Abs(p) > e) return false;
                    continue;
                }
                float t0 = (-e - p) / v, t1 = (e - p) / v;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter)
                {
                    enter = t0;
                    normal = v > 0f ? -axis : axis;
                }
                if (t1 < exit) exit = t1;
                if (enter > exit) return false;
            }
            if (enter < 0f || enter > maxDistance) return false;
            distance = enter;
            return true;
        }
    }
}
