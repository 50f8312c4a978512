// Stand-in for the engine's NavMeshAgent: a simulated position that follows its path over the
// declared walkable surface each frame and keeps the transform in step.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        // Settings (copied by Instantiate).
        private float m_Speed = 3.5f;
        private float m_Acceleration = 8f;
        private float m_AngularSpeed = 120f;
        private float m_StoppingDistance;
        private bool m_AutoBraking = true;
        private bool m_AutoRepath = true;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;

        // Runtime state.
        [NonSerialized] private bool m_UpdatePosition = true;
        [NonSerialized] private bool m_UpdateRotation = true;
        [NonSerialized] private bool m_IsStopped;
        [NonSerialized] private Vector3 m_Position;
        // The transform position the agent last wrote or adopted; anything else was moved by someone else.
        [NonSerialized] private Vector3 m_SeenTransform;
        [NonSerialized] private List<Vector3> m_Corners;
        [NonSerialized] private int m_Next;
        [NonSerialized] private NavMeshPathStatus m_PathStatus = NavMeshPathStatus.PathInvalid;
        [NonSerialized] private float m_CurrentSpeed;
        [NonSerialized] private Vector3 m_Velocity;

        // The end counts as reached this much beyond stoppingDistance (float slack).
        private const float ArriveEpsilon = 1e-3f;

        public float speed { get => m_Speed; set => m_Speed = value; }
        public float acceleration { get => m_Acceleration; set => m_Acceleration = value; }
        public float angularSpeed { get => m_AngularSpeed; set => m_AngularSpeed = value; }
        public float stoppingDistance { get => m_StoppingDistance; set => m_StoppingDistance = value; }
        public bool autoBraking { get => m_AutoBraking; set => m_AutoBraking = value; }
        // Paths never go stale here (the surface only changes between levels), so this is only kept.
        public bool autoRepath { get => m_AutoRepath; set => m_AutoRepath = value; }
        /// <summary>
        /// Radius and height are only stored in this stub and never affect movement, while Unity
        /// uses the radius to keep agents apart when they avoid one another.
        /// </summary>
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public bool updateRotation { get => m_UpdateRotation; set => m_UpdateRotation = value; }
        public bool isStopped { get => m_IsStopped; set => m_IsStopped = value; }

        public bool updatePosition
        {
            get => m_UpdatePosition;
            set
            {
                bool enabling = value && !m_UpdatePosition;
                m_UpdatePosition = value;
                // Coupling again moves the transform to the simulated position.
                if (enabling && isActiveAndEnabled) WriteTransform();
            }
        }

        public bool isOnNavMesh
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                Sync();
                return NavMesh.OnSurface(m_Position);
            }
        }

        public Vector3 nextPosition
        {
            get
            {
                if (isActiveAndEnabled) Sync();
                return m_Position;
            }
            set
            {
                if (!isActiveAndEnabled) return;
                Sync();
                m_Position = NavMesh.MoveAlongSurface(m_Position, value);
                if (m_UpdatePosition) WriteTransform();
            }
        }

        // Paths are computed at once.
        public bool pathPending => false;
        public bool hasPath => m_Corners != null;
        public NavMeshPathStatus pathStatus => m_Corners != null ? m_PathStatus : NavMeshPathStatus.PathInvalid;

        public float remainingDistance
        {
            get
            {
                if (m_Corners == null) return 0f;
                if (isActiveAndEnabled) Sync();
                return Remaining();
            }
        }

        public Vector3 desiredVelocity
        {
            get
            {
                if (!isActiveAndEnabled) return Vector3.zero;
                Sync();
                float remaining = Remaining();
                if (!Moving(remaining)) return Vector3.zero;
                Vector3 toward = m_Corners[NextCorner()] - m_Position;
                return toward.sqrMagnitude < 1e-10f ? Vector3.zero : toward.normalized * WantedSpeed(remaining);
            }
        }

        public Vector3 velocity => m_Velocity;

        public bool Warp(Vector3 newPosition)
        {
            if (!isActiveAndEnabled || !NavMesh.SamplePosition(newPosition, out NavMeshHit hit, NavMesh.SnapDistance, NavMesh.AllAreas))
                return false;
            m_Position = hit.position;
            ResetPath();
            m_CurrentSpeed = 0f;
            m_Velocity = Vector3.zero;
            if (m_UpdatePosition) WriteTransform();
            return true;
        }

        public bool SetDestination(Vector3 target)
        {
            // Off the surface this stub returns false without any message, while Unity also logs
            // an error that the agent has not been placed on a NavMesh.
            if (!isOnNavMesh) return false;
            var path = new NavMeshPath();
            if (!NavMesh.FindPath(m_Position, target, path)) return false;
            TakePath(path);
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (!isOnNavMesh)
            {
                path.ClearCorners();
                return false;
            }
            return NavMesh.FindPath(m_Position, targetPosition, path);
        }

        public bool SetPath(NavMeshPath path)
        {
            // A path that cannot be taken clears the current one.
            if (path == null || path.m_Status == NavMeshPathStatus.PathInvalid || path.m_Corners.Length == 0 || !isOnNavMesh)
            {
                ResetPath();
                return false;
            }
            TakePath(path);
            return true;
        }

        public void ResetPath()
        {
            m_Corners = null;
            m_Next = 0;
        }

        private void TakePath(NavMeshPath path)
        {
            m_Corners = new List<Vector3>(path.m_Corners);
            m_PathStatus = path.m_Status;
            // The first corner is where the path starts; the agent heads for the one after it.
            m_Next = m_Corners.Count > 1 ? 1 : 0;
        }

        // ---- simulation ----

        internal override void OnEngineEnable()
        {
            m_Velocity = Vector3.zero;
            m_CurrentSpeed = 0f;
            Place(transform.position);
        }

        internal override void OnEngineDisable()
        {
            ResetPath();
            m_Velocity = Vector3.zero;
            m_CurrentSpeed = 0f;
        }

        // Takes a transform position as the simulated one, on the surface when it is near.
        private void Place(Vector3 position)
        {
            m_Position = NavMesh.SamplePosition(position, out NavMeshHit hit, NavMesh.SnapDistance, NavMesh.AllAreas) ? hit.position : position;
            m_SeenTransform = position;
        }

        // Adopts a transform position someone else set since the agent last wrote it.
        private void Sync()
        {
            if (!m_UpdatePosition) return;
            Vector3 current = transform.position;
            if ((current - m_SeenTransform).sqrMagnitude > 1e-10f) Place(current);
        }

        private void WriteTransform()
        {
            transform.position = m_Position;
            m_SeenTransform = transform.position;
        }

        private int NextCorner()
        {
            int i = m_Next;
            while (i < m_Corners.Count - 1 && (m_Corners[i] - m_Position).sqrMagnitude < 1e-8f) i++;
            return i;
        }

        private float Remaining()
        {
            if (m_Corners == null || m_Corners.Count == 0) return 0f;
            float total = Vector3.Distance(m_Position, m_Corners[m_Next]);
            for (int i = m_Next + 1; i < m_Corners.Count; i++) total += Vector3.Distance(m_Corners[i - 1], m_Corners[i]);
            return total;
        }

        private bool Moving(float remaining) =>
            !m_IsStopped && m_Corners != null && m_Corners.Count > 0 &&
            remaining > m_StoppingDistance + ArriveEpsilon && NavMesh.OnSurface(m_Position);

        // Full speed, or with auto braking the speed from which it can still stop at stoppingDistance.
        private float WantedSpeed(float remaining)
        {
            if (!m_AutoBraking) return m_Speed;
            float brake = MathF.Sqrt(2f * Math.Max(m_Acceleration, 0.01f) * Math.Max(0f, remaining - m_StoppingDistance));
            return Math.Min(m_Speed, brake);
        }

        /// <summary>
        /// Each agent follows its own corners with no avoidance of other agents, unlike Unity,
        /// whose agents steer around one another.
        /// </summary>
        private void Tick(float deltaTime)
        {
            Sync();
            Vector3 before = m_Position;
            float remaining = Remaining();
            if (!Moving(remaining)) m_CurrentSpeed = 0f;
            else
            {
                m_CurrentSpeed = Mathf.MoveTowards(m_CurrentSpeed, m_Speed, m_Acceleration * deltaTime);
                if (m_AutoBraking) m_CurrentSpeed = Math.Min(m_CurrentSpeed, WantedSpeed(remaining));
                // It never runs past the point stoppingDistance short of the end.
                float budget = Math.Min(m_CurrentSpeed * deltaTime, remaining - m_StoppingDistance);
                while (budget > 1e-6f)
                {
                    Vector3 corner = m_Corners[m_Next];
                    float d = Vector3.Distance(m_Position, corner);
                    if (d > budget)
                    {
                        m_Position += (corner - m_Position) * (budget / d);
                        break;
                    }
                    m_Position = corner;
                    budget -= d;
                    if (m_Next == m_Corners.Count - 1) break;
                    m_Next++;
                }
            }
            m_Velocity = (m_Position - before) / deltaTime;
            if (m_UpdatePosition && (transform.position - m_Position).sqrMagnitude > 1e-10f) WriteTransform();
            var flat = new Vector3(m_Velocity.x, 0f, m_Velocity.z);
            if (m_UpdateRotation && flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), m_AngularSpeed * deltaTime);
        }

        internal static void UpdateAgents(float deltaTime)
        {
            if (deltaTime <= 0f) return;
            foreach (NavMeshAgent agent in EngineCore.LiveComponents<NavMeshAgent>())
                if (agent.isActiveAndEnabled) agent.Tick(deltaTime);
        }
    }
}
