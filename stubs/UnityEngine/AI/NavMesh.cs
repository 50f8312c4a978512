// Stand-in for the engine's navigation queries (NavMesh, NavMeshPath, NavMeshHit): the walkable
// surface is a set of floor rectangles the host declares, and paths come from a grid search.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid,
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public bool hit { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = Array.Empty<Vector3>();
        // A path nobody computed yet is not a usable one.
        internal NavMeshPathStatus m_Status = NavMeshPathStatus.PathInvalid;

        public NavMeshPath() { }

        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status => m_Status;

        public void ClearCorners()
        {
            m_Corners = Array.Empty<Vector3>();
            m_Status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // A point stands on a rectangle when it is this close to the rectangle's height.
        internal const float HeightTolerance = 0.5f;
        // Path ends, warps and agent placement look this far for the surface.
        internal const float SnapDistance = 1f;

        internal struct Surface
        {
            public float MinX, MaxX, MinZ, MaxZ, Y;
        }

        private static readonly List<Surface> s_Surfaces = new List<Surface>();
        // Built on the first path query after the surfaces change.
        private static NavMeshGrid s_Grid;

        internal static void AddSurface(Vector3 center, float sizeX, float sizeZ)
        {
            float hx = Math.Abs(sizeX) * 0.5f, hz = Math.Abs(sizeZ) * 0.5f;
            s_Surfaces.Add(new Surface { MinX = center.x - hx, MaxX = center.x + hx, MinZ = center.z - hz, MaxZ = center.z + hz, Y = center.y });
            s_Grid = null;
        }

        public static void RemoveAllNavMeshData()
        {
            s_Surfaces.Clear();
            s_Grid = null;
        }

        internal static void Reset() => RemoveAllNavMeshData();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            Vector3 bestPoint = default;
            foreach (Surface s in s_Surfaces)
            {
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, s.MinX, s.MaxX), s.Y, Mathf.Clamp(sourcePosition.z, s.MinZ, s.MaxZ));
                float d = (p - sourcePosition).sqrMagnitude;
                if (d < best) { best = d; bestPoint = p; }
            }
            if (best > maxDistance * maxDistance) return false;
            hit = new NavMeshHit { position = bestPoint, normal = Vector3.up, distance = MathF.Sqrt(best), hit = true };
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            if (!TryStandOn(sourcePosition, out float y))
            {
                hit = new NavMeshHit { position = sourcePosition, normal = Vector3.zero, distance = 0f, hit = true };
                return true;
            }
            float reach = Walk(sourcePosition, y, targetPosition, out float endY, out Vector3 edgeNormal);
            var start = new Vector3(sourcePosition.x, y, sourcePosition.z);
            if (reach >= 1f)
            {
                hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Distance2D(start, targetPosition), hit = false };
                return false;
            }
            var stop = new Vector3(Mathf.LerpUnclamped(sourcePosition.x, targetPosition.x, reach), endY,
                Mathf.LerpUnclamped(sourcePosition.z, targetPosition.z, reach));
            hit = new NavMeshHit { position = stop, normal = edgeNormal, distance = Distance2D(start, stop), hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) =>
            FindPath(sourcePosition, targetPosition, path);

        internal static bool FindPath(Vector3 source, Vector3 target, NavMeshPath path)
        {
            path.ClearCorners();
            if (!SamplePosition(source, out NavMeshHit start, SnapDistance, AllAreas)) return false;
            // A target far from the surface is never reached; the search still heads toward it.
            bool targetOnSurface = SamplePosition(target, out NavMeshHit end, SnapDistance, AllAreas);
            Vector3 goal = targetOnSurface ? end.position : target;
            s_Grid ??= NavMeshGrid.Build(s_Surfaces);
            List<Vector3> points = s_Grid.Search(start.position, goal, targetOnSurface, out bool complete);
            if (points == null) return false;
            path.m_Corners = Pull(points);
            path.m_Status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        // String pulling: from each corner, jump to the furthest later grid point in straight sight.
        private static Vector3[] Pull(List<Vector3> points)
        {
            var corners = new List<Vector3> { points[0] };
            int a = 0;
            while (a < points.Count - 1)
            {
                int next = a + 1;
                for (int j = points.Count - 1; j > a + 1; j--)
                    if (Clear(points[a], points[j])) { next = j; break; }
                corners.Add(points[next]);
                a = next;
            }
            return corners.ToArray();
        }

        private static bool Clear(Vector3 from, Vector3 to) => Walk(from, from.y, to, out _, out _) >= 1f;

        /// <summary>Moves from a point toward another along the surface, stopping at its edge.</summary>
        internal static Vector3 MoveAlongSurface(Vector3 from, Vector3 to)
        {
            if (!TryStandOn(from, out float y))
                return SamplePosition(to, out NavMeshHit near, SnapDistance, AllAreas) ? near.position : from;
            float reach = Walk(from, y, to, out float endY, out _);
            return new Vector3(Mathf.LerpUnclamped(from.x, to.x, reach), endY, Mathf.LerpUnclamped(from.z, to.z, reach));
        }

        internal static bool OnSurface(Vector3 p) => TryStandOn(p, out _);

        // The height of the rectangle under p that is nearest p's own height, within the tolerance.
        private static bool TryStandOn(Vector3 p, out float y)
        {
            y = p.y;
            float best = float.PositiveInfinity;
            const float edge = 1e-4f;
            foreach (Surface s in s_Surfaces)
            {
                if (p.x < s.MinX - edge || p.x > s.MaxX + edge || p.z < s.MinZ - edge || p.z > s.MaxZ + edge) continue;
                float d = Math.Abs(p.y - s.Y);
                if (d <= HeightTolerance && d < best) { best = d; y = s.Y; }
            }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// Follows the ground-plane line from a point standing at height startY toward the
        /// target and returns the fraction of the line that stays on the surface (1 when all
        /// of it does), with the height where it ends and the normal of the edge it left by
        /// (facing back across the edge, as a wall faces a ray).
        /// </summary>
        private static float Walk(Vector3 from, float startY, Vector3 to, out float endY, out Vector3 edgeNormal)
        {
            endY = startY;
            edgeNormal = Vector3.zero;
            float dx = to.x - from.x, dz = to.z - from.z;
            float length = MathF.Sqrt(dx * dx + dz * dz);
            if (length < 1e-6f) return 1f;
            // Neighbouring rectangles that only touch still join: allow a 0.1 mm seam.
            float seam = 1e-4f / length;
            float reach = 0f;
            bool advanced = true;
            while (advanced && reach < 1f)
            {
                advanced = false;
                foreach (Surface s in s_Surfaces)
                {
                    if (Math.Abs(s.Y - endY) > HeightTolerance) continue;
                    if (!Clip(s, from, dx, dz, out float t0, out float t1, out Vector3 exit)) continue;
                    if (t0 > reach + seam || t1 <= reach) continue;
                    reach = t1;
                    endY = s.Y;
                    edgeNormal = -exit;
                    advanced = true;
                }
            }
            if (reach >= 1f - seam) { edgeNormal = Vector3.zero; return 1f; }
            return reach;
        }

        // Liang-Barsky clip of the segment from + t*(dx, dz), t in [0, 1], against a rectangle.
        private static bool Clip(Surface s, Vector3 from, float dx, float dz, out float t0, out float t1, out Vector3 exit)
        {
            t0 = 0f;
            t1 = 1f;
            exit = Vector3.zero;
            if (!ClipAxis(from.x, dx, s.MinX, s.MaxX, ref t0, ref t1, out bool xExit)) return false;
            if (xExit) exit = new Vector3(Math.Sign(dx), 0f, 0f);
            if (!ClipAxis(from.z, dz, s.MinZ, s.MaxZ, ref t0, ref t1, out bool zExit)) return false;
            if (zExit) exit = new Vector3(0f, 0f, Math.Sign(dz));
            return t0 <= t1;
        }

        private static bool ClipAxis(float origin, float delta, float min, float max, ref float t0, ref float t1, out bool exitHere)
        {
            exitHere = false;
            if (Math.Abs(delta) < 1e-9f) return origin >= min - 1e-4f && origin <= max + 1e-4f;
            float a = (min - origin) / delta, b = (max - origin) / delta;
            if (a > b) (a, b) = (b, a);
            if (a > t0) t0 = a;
            if (b < t1) { t1 = b; exitHere = true; }
            return t0 <= t1;
        }

        private static float Distance2D(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return MathF.Sqrt(dx * dx + dz * dz);
        }
    }
}
