// Stand-in for the engine's physics: joints. Configurable joints pull with their linear drives,
// hinge joints keep their pivot and turn only about their axis; PhysicsWorld.Step solves them.
using System;

namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    /// <summary>
    /// Joint carries no RequireComponent here, so adding a joint does not add a Rigidbody, while
    /// Unity's joints require one and add it with the joint; without a body TryGetBodies returns
    /// false and the joint does nothing.
    /// </summary>
    public class Joint : Component
    {
        internal Rigidbody m_ConnectedBody;
        internal Vector3 m_Anchor;
        internal Vector3 m_Axis = Vector3.right;
        internal Vector3 m_ConnectedAnchor;
        internal bool m_AutoConfigureConnectedAnchor = true;
        internal bool m_EnableCollision;
        // The automatic connected anchor is taken once, from the pose when the joint starts.
        [NonSerialized] internal bool m_Configured;

        public Joint() => PhysicsWorld.s_Joints.Add(this);

        public Rigidbody connectedBody
        {
            get => m_ConnectedBody;
            set { m_ConnectedBody = value; m_Configured = false; }
        }

        public Vector3 anchor
        {
            get => m_Anchor;
            set { m_Anchor = value; m_Configured = false; }
        }

        public Vector3 axis { get => m_Axis; set => m_Axis = value; }

        public Vector3 connectedAnchor
        {
            get => m_ConnectedAnchor;
            set => m_ConnectedAnchor = value;
        }

        public bool autoConfigureConnectedAnchor
        {
            get => m_AutoConfigureConnectedAnchor;
            set { m_AutoConfigureConnectedAnchor = value; m_Configured = false; }
        }

        public bool enableCollision { get => m_EnableCollision; set => m_EnableCollision = value; }

        /// <summary>The joint's own body and its connection; false when the joint does nothing
        /// (no body, or a connected body that is gone).</summary>
        internal bool TryGetBodies(out Rigidbody body, out Rigidbody connected)
        {
            body = m_GameObject.GetComponent<Rigidbody>();
            connected = m_ConnectedBody;
            if (body == null) return false;
            if (!ReferenceEquals(connected, null) && connected == null) return false;
            return true;
        }

        internal Vector3 AnchorWorld(Rigidbody body) => body.transform.TransformPoint(m_Anchor);

        internal Vector3 ConnectedAnchorWorld(Rigidbody body, Rigidbody connected)
        {
            if (m_AutoConfigureConnectedAnchor && !m_Configured)
            {
                Vector3 world = AnchorWorld(body);
                m_ConnectedAnchor = connected != null ? connected.transform.InverseTransformPoint(world) : world;
            }
            m_Configured = true;
            return connected != null ? connected.transform.TransformPoint(m_ConnectedAnchor) : m_ConnectedAnchor;
        }

        internal virtual void Solve(Rigidbody body, Rigidbody connected, float dt) { }
    }

    public class HingeJoint : Joint
    {
        internal override void Solve(Rigidbody body, Rigidbody connected, float dt)
        {
            Vector3 pivot = ConnectedAnchorWorld(body, connected);
            if (!body.m_Dynamic) return;
            // The step keeps the body turning about the world axis through the pivot.
            body.m_Hinged = true;
            body.m_HingePivot = pivot;
            body.m_HingeAnchor = m_Anchor;
            body.m_HingeAxis = body.transform.TransformDirection(m_Axis).normalized;
        }
    }

    /// <summary>
    /// Unlike Unity, where a Locked or Limited motion constrains that axis, here a Locked axis
    /// still moves as freely as a Free one and only the drives pull on the body.
    /// </summary>
    public class ConfigurableJoint : Joint
    {
        // Motions are held; only the linear drives act.
        internal ConfigurableJointMotion m_XMotion = ConfigurableJointMotion.Free;
        internal ConfigurableJointMotion m_YMotion = ConfigurableJointMotion.Free;
        internal ConfigurableJointMotion m_ZMotion = ConfigurableJointMotion.Free;
        internal ConfigurableJointMotion m_AngularXMotion = ConfigurableJointMotion.Free;
        internal ConfigurableJointMotion m_AngularYMotion = ConfigurableJointMotion.Free;
        internal ConfigurableJointMotion m_AngularZMotion = ConfigurableJointMotion.Free;
        /// <summary>
        /// Drives start as all-zero structs, so a drive given only a spring exerts nothing until
        /// maximumForce is set too, while Unity's ConfigurableJoint starts its drives with
        /// maximumForce at float.MaxValue.
        /// </summary>
        internal JointDrive m_XDrive, m_YDrive, m_ZDrive;

        public ConfigurableJointMotion xMotion { get => m_XMotion; set => m_XMotion = value; }
        public ConfigurableJointMotion yMotion { get => m_YMotion; set => m_YMotion = value; }
        public ConfigurableJointMotion zMotion { get => m_ZMotion; set => m_ZMotion = value; }
        public ConfigurableJointMotion angularXMotion { get => m_AngularXMotion; set => m_AngularXMotion = value; }
        public ConfigurableJointMotion angularYMotion { get => m_AngularYMotion; set => m_AngularYMotion = value; }
        public ConfigurableJointMotion angularZMotion { get => m_AngularZMotion; set => m_AngularZMotion = value; }
        public JointDrive xDrive { get => m_XDrive; set => m_XDrive = value; }
        public JointDrive yDrive { get => m_YDrive; set => m_YDrive = value; }
        public JointDrive zDrive { get => m_ZDrive; set => m_ZDrive = value; }

        internal override void Solve(Rigidbody body, Rigidbody connected, float dt)
        {
            Vector3 target = ConnectedAnchorWorld(body, connected);
            Vector3 point = AnchorWorld(body);
            // Drive axes: the joint axis, the body's up made orthogonal to it, and their cross.
            Vector3 x = body.transform.TransformDirection(m_Axis).normalized;
            if (x.sqrMagnitude < 0.5f) x = body.transform.right;
            Vector3 y = Vector3.ProjectOnPlane(body.transform.up, x);
            if (y.sqrMagnitude < 1e-6f) y = Vector3.ProjectOnPlane(body.transform.forward, x);
            y.Normalize();
            Vector3 z = Vector3.Cross(x, y);
            Drive(m_XDrive, x, body, connected, point, target, dt);
            Drive(m_YDrive, y, body, connected, point, target, dt);
            Drive(m_ZDrive, z, body, connected, point, target, dt);
        }

        /// <summary>One axis of the spring-damper, solved implicitly so stiff drives stay stable on
        /// light bodies; the impulse is capped by the drive's maximum force.</summary>
        private static void Drive(JointDrive drive, Vector3 u, Rigidbody body, Rigidbody connected, Vector3 point, Vector3 target, float dt)
        {
            float k = drive.positionSpring, c = drive.positionDamper;
            if (k <= 0f && c <= 0f || drive.maximumForce <= 0f) return;
            float inverse = body.InverseMassAt(point, u) + (connected != null ? connected.InverseMassAt(target, u) : 0f);
            if (inverse <= 0f) return;
            float m = 1f / inverse;
            float offset = Vector3.Dot(target - point, u);
            Vector3 relative = body.PointVelocity(point) - (connected != null ? connected.PointVelocity(target) : Vector3.zero);
            float v = Vector3.Dot(relative, u);
            float next = (m * v + dt * k * offset) / (m + dt * c + dt * dt * k);
            float impulse = Mathf.Clamp(m * (next - v), -drive.maximumForce * dt, drive.maximumForce * dt);
            body.ApplyImpulse(u * impulse, point);
            if (connected != null) connected.ApplyImpulse(-u * impulse, target);
        }
    }
}
