// Stand-in for the engine's physics: rigid bodies and their enums. The pose lives in the
// transform; PhysicsWorld.Step moves the non-kinematic bodies.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    // Held only: every body is stepped the same way.
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Rigidbody : Component
    {
        internal bool m_IsKinematic;
        internal bool m_UseGravity = true;
        internal float m_Mass = 1f;
        internal float m_LinearDamping;
        internal float m_AngularDamping = 0.05f;
        internal RigidbodyConstraints m_Constraints;
        internal CollisionDetectionMode m_CollisionDetectionMode;
        internal RigidbodyInterpolation m_Interpolation;
        [NonSerialized] internal Vector3 m_Velocity;
        [NonSerialized] internal Vector3 m_AngularVelocity;
        // Pending until the next step: accelerations (m/s², rad/s²) and velocity changes.
        [NonSerialized] internal Vector3 m_Acceleration, m_DeltaVelocity;
        [NonSerialized] internal Vector3 m_Torque, m_TorqueImpulse, m_AngularAcceleration, m_DeltaAngular;
        // Per-step state of the dynamics step.
        [NonSerialized] internal readonly List<Collider> m_Colliders = new List<Collider>();
        [NonSerialized] internal bool m_Dynamic;
        [NonSerialized] internal int m_Index;
        [NonSerialized] internal Vector3 m_Com, m_InvInertia, m_Motion, m_PrevPosition;
        [NonSerialized] internal float m_Radius = 0.5f;
        [NonSerialized] internal Quaternion m_PrevRotation;
        [NonSerialized] internal bool m_Hinged, m_OnFloor;
        [NonSerialized] internal Vector3 m_FloorNormal;
        [NonSerialized] internal Vector3 m_HingePivot, m_HingeAnchor, m_HingeAxis;

        public Rigidbody() => PhysicsWorld.s_Bodies.Add(this);

        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(value, 1e-7f); }
        public float linearDamping { get => m_LinearDamping; set => m_LinearDamping = Mathf.Max(0f, value); }
        public float angularDamping { get => m_AngularDamping; set => m_AngularDamping = Mathf.Max(0f, value); }
        public RigidbodyConstraints constraints { get => m_Constraints; set => m_Constraints = value; }
        public CollisionDetectionMode collisionDetectionMode { get => m_CollisionDetectionMode; set => m_CollisionDetectionMode = value; }
        public RigidbodyInterpolation interpolation { get => m_Interpolation; set => m_Interpolation = value; }
        public Vector3 linearVelocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>The centre of the body's own colliders' combined world bounds.</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                var own = new List<Collider>();
                foreach (Collider c in GetComponentsInChildren<Collider>())
                    if (c.Participates && !c.m_IsTrigger && ReferenceEquals(c.attachedRigidbody, this)) own.Add(c);
                return MassBounds(own, out Bounds b) ? b.center : transform.position;
            }
        }

        /// <summary>
        /// An empty body here, whereas the engine's WakeUp forces a sleeping body awake.
        /// </summary>
        public void WakeUp() { }

        /// <summary>
        /// Sets the transform at once; the engine's MovePosition moves the body during the next
        /// physics step instead, with interpolation for kinematic bodies.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_Acceleration += force / m_Mass; break;
                case ForceMode.Acceleration: m_Acceleration += force; break;
                case ForceMode.Impulse: m_DeltaVelocity += force / m_Mass; break;
                case ForceMode.VelocityChange: m_DeltaVelocity += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // Torques wait for the step, which knows the inertia.
            switch (mode)
            {
                case ForceMode.Force: m_Torque += torque; break;
                case ForceMode.Acceleration: m_AngularAcceleration += torque; break;
                case ForceMode.Impulse: m_TorqueImpulse += torque; break;
                case ForceMode.VelocityChange: m_DeltaAngular += torque; break;
            }
        }

        internal void ClearPending()
        {
            m_Acceleration = m_DeltaVelocity = Vector3.zero;
            m_Torque = m_TorqueImpulse = m_AngularAcceleration = m_DeltaAngular = Vector3.zero;
        }

        internal static bool MassBounds(List<Collider> colliders, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            foreach (Collider c in colliders)
            {
                if (!c.TryGetBox(out Box box)) continue;
                if (!any) bounds.SetMinMax(box.min, box.max);
                else
                {
                    bounds.Encapsulate(box.min);
                    bounds.Encapsulate(box.max);
                }
                any = true;
            }
            return any;
        }

        /// <summary>Velocity of a world point carried by the body (zero unless it is stepped).</summary>
        internal Vector3 PointVelocity(Vector3 point) =>
            m_Dynamic ? m_Velocity + Vector3.Cross(m_AngularVelocity, point - m_Com) : Vector3.zero;

        /// <summary>Applies an impulse at a world point (linear and angular).</summary>
        internal void ApplyImpulse(Vector3 impulse, Vector3 point)
        {
            if (!m_Dynamic) return;
            m_Velocity += impulse / m_Mass;
            m_AngularVelocity += Vector3.Scale(m_InvInertia, Vector3.Cross(point - m_Com, impulse));
        }

        /// <summary>Inverse effective mass of the body at a point along a unit direction.</summary>
        internal float InverseMassAt(Vector3 point, Vector3 direction)
        {
            if (!m_Dynamic) return 0f;
            Vector3 rn = Vector3.Cross(point - m_Com, direction);
            return 1f / m_Mass + Vector3.Dot(rn, Vector3.Scale(m_InvInertia, rn));
        }

        internal void ApplyConstraints()
        {
            if (m_Constraints == RigidbodyConstraints.None) return;
            m_Velocity = FreezeMask(m_Velocity, RigidbodyConstraints.FreezePositionX);
            m_AngularVelocity = FreezeMask(m_AngularVelocity, RigidbodyConstraints.FreezeRotationX);
        }

        /// <summary>Zeroes the components whose freeze flag (first flag = x, then y, z) is set.</summary>
        internal Vector3 FreezeMask(Vector3 v, RigidbodyConstraints xFlag)
        {
            int x = (int)xFlag, c = (int)m_Constraints;
            if ((c & x) != 0) v.x = 0f;
            if ((c & (x << 1)) != 0) v.y = 0f;
            if ((c & (x << 2)) != 0) v.z = 0f;
            return v;
        }
    }
}
