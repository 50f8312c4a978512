// Stand-in for the engine's navigation path search: a walkable cell grid over the declared floor
// rectangles, searched with A* (8 neighbours, binary heap).
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    internal sealed class NavMeshGrid
    {
        private const float CellSize = 0.1f;
        // Step costs in whole units (a thousandth of a cell), so equal routes tie exactly and the
        // tie-break below can follow one of them instead of widening over all.
        private const int Straight = 1000;
        private const int Diagonal = 1414;
        // A point looks this many cells around its own for a walkable cell at its height.
        private const int NearCells = 3;
        // Landmark distances sharpen the heuristic where doorways force detours (see Landmarks).
        private const int LandmarkCount = 4;

        private float m_OriginX, m_OriginZ;
        private int m_Width, m_Depth;
        private bool[] m_Walkable;
        private float[] m_Height;
        private readonly List<int[]> m_Landmarks = new List<int[]>();

        // Search state, reused between queries; a stamp marks which entries belong to this query.
        private int[] m_Cost;
        private int[] m_Parent;
        private int[] m_Seen;
        private int[] m_Closed;
        private int m_Stamp;
        private int m_GoalI, m_GoalJ;
        private float m_GoalX, m_GoalZ;
        private bool m_Guided;
        private readonly int[] m_GoalLandmark = new int[LandmarkCount];
        private int[] m_HeapCell = new int[256];
        private int[] m_HeapF = new int[256];
        private int[] m_HeapG = new int[256];
        private int m_HeapCount;

        internal static NavMeshGrid Build(List<NavMesh.Surface> surfaces)
        {
            var grid = new NavMeshGrid();
            float minX = float.PositiveInfinity, minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;
            foreach (NavMesh.Surface s in surfaces)
            {
                minX = Math.Min(minX, s.MinX);
                minZ = Math.Min(minZ, s.MinZ);
                maxX = Math.Max(maxX, s.MaxX);
                maxZ = Math.Max(maxZ, s.MaxZ);
            }
            if (surfaces.Count == 0) minX = minZ = maxX = maxZ = 0f;
            // A ring of closed cells around the covered area spares the search its bounds checks.
            grid.m_OriginX = minX - CellSize;
            grid.m_OriginZ = minZ - CellSize;
            grid.m_Width = (int)MathF.Ceiling((maxX - minX) / CellSize) + 2;
            grid.m_Depth = (int)MathF.Ceiling((maxZ - minZ) / CellSize) + 2;
            int count = grid.m_Width * grid.m_Depth;
            grid.m_Walkable = new bool[count];
            grid.m_Height = new float[count];
            grid.m_Cost = new int[count];
            grid.m_Parent = new int[count];
            grid.m_Seen = new int[count];
            grid.m_Closed = new int[count];
            // A cell is walkable when its centre lies on a rectangle; the first rectangle sets its height.
            foreach (NavMesh.Surface s in surfaces)
            {
                int i0 = Math.Max(1, (int)MathF.Ceiling((s.MinX - grid.m_OriginX) / CellSize - 0.5f));
                int i1 = Math.Min(grid.m_Width - 2, (int)MathF.Floor((s.MaxX - grid.m_OriginX) / CellSize - 0.5f));
                int j0 = Math.Max(1, (int)MathF.Ceiling((s.MinZ - grid.m_OriginZ) / CellSize - 0.5f));
                int j1 = Math.Min(grid.m_Depth - 2, (int)MathF.Floor((s.MaxZ - grid.m_OriginZ) / CellSize - 0.5f));
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                    {
                        int c = j * grid.m_Width + i;
                        if (grid.m_Walkable[c]) continue;
                        grid.m_Walkable[c] = true;
                        grid.m_Height[c] = s.Y;
                    }
            }
            grid.Landmarks();
            return grid;
        }

        /// <summary>
        /// Picks landmarks far apart (each the cell farthest from those before) and keeps every
        /// cell's walking distance to them. By the triangle inequality |d(L, n) - d(L, goal)|
        /// never overestimates, and unlike a straight line it knows about the doorways, so a
        /// search across rooms stays near its route instead of flooding every room.
        /// </summary>
        private void Landmarks()
        {
            // They go in the largest connected part; at first spread is the distance to any cell of
            // it, then the distance to the nearest landmark chosen so far.
            int[] spread = null;
            int largest = 0;
            var labelled = new bool[m_Walkable.Length];
            for (int seed = 0; seed < m_Walkable.Length; seed++)
            {
                if (!m_Walkable[seed] || labelled[seed]) continue;
                int[] reach = Explore(seed);
                int size = 0;
                for (int c = 0; c < reach.Length; c++)
                    if (reach[c] != Unreached) { labelled[c] = true; size++; }
                if (size > largest) { largest = size; spread = reach; }
            }
            if (spread == null) return;
            for (int k = 0; k < LandmarkCount; k++)
            {
                int farthest = -1;
                int far = 0;
                for (int c = 0; c < spread.Length; c++)
                    if (spread[c] != Unreached && spread[c] > far) { far = spread[c]; farthest = c; }
                if (farthest < 0) break;
                int[] distances = Explore(farthest);
                m_Landmarks.Add(distances);
                if (k == 0) spread = (int[])distances.Clone();
                else for (int c = 0; c < spread.Length; c++) spread[c] = Math.Min(spread[c], distances[c]);
            }
        }

        private const int Unreached = int.MaxValue;

        // Walking distance from a cell to every cell it reaches (Unreached elsewhere).
        private int[] Explore(int from)
        {
            Run(from, -1, false, out _);
            var distances = new int[m_Cost.Length];
            for (int c = 0; c < distances.Length; c++)
                distances[c] = m_Closed[c] == m_Stamp ? m_Cost[c] : Unreached;
            return distances;
        }

        private Vector3 Center(int c) =>
            new Vector3(m_OriginX + (c % m_Width + 0.5f) * CellSize, m_Height[c], m_OriginZ + (c / m_Width + 0.5f) * CellSize);

        // The walkable cell at p's height whose centre is nearest p, or -1.
        private int CellNear(Vector3 p)
        {
            int ci = (int)MathF.Floor((p.x - m_OriginX) / CellSize);
            int cj = (int)MathF.Floor((p.z - m_OriginZ) / CellSize);
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            for (int j = cj - NearCells; j <= cj + NearCells; j++)
                for (int i = ci - NearCells; i <= ci + NearCells; i++)
                {
                    if (i < 0 || j < 0 || i >= m_Width || j >= m_Depth) continue;
                    int c = j * m_Width + i;
                    if (!m_Walkable[c] || Math.Abs(m_Height[c] - p.y) > NavMesh.HeightTolerance) continue;
                    Vector3 center = Center(c);
                    float dx = center.x - p.x, dz = center.z - p.z;
                    float d = dx * dx + dz * dz;
                    if (d < bestDistance) { bestDistance = d; best = c; }
                }
            return best;
        }

        /// <summary>
        /// Grid points from start to goal (the exact ends replace their cells' centres), or to
        /// the reachable cell nearest the goal when the goal cannot be reached; null when the
        /// start has no cell.
        /// </summary>
        internal List<Vector3> Search(Vector3 start, Vector3 goal, bool goalOnSurface, out bool complete)
        {
            complete = false;
            int from = CellNear(start);
            if (from < 0) return null;
            int to = goalOnSurface ? CellNear(goal) : -1;
            // The goal in cell units, for the nearest-cell fallback and the heuristic.
            m_GoalX = (goal.x - m_OriginX) / CellSize - 0.5f;
            m_GoalZ = (goal.z - m_OriginZ) / CellSize - 0.5f;
            m_GoalI = to >= 0 ? to % m_Width : (int)MathF.Round(m_GoalX);
            m_GoalJ = to >= 0 ? to / m_Width : (int)MathF.Round(m_GoalZ);
            int nearest = Run(from, to, true, out complete);

            var cells = new List<int>();
            for (int c = nearest; c >= 0; c = m_Parent[c]) cells.Add(c);
            cells.Reverse();
            var points = new List<Vector3>(cells.Count + 1) { start };
            for (int k = 1; k < cells.Count - 1; k++) points.Add(Center(cells[k]));
            Vector3 end = complete ? goal : Center(nearest);
            if (complete || cells.Count > 1) points.Add(end);
            return points;
        }

        // A* from a cell toward the goal cell (or over everything reachable when there is none);
        // returns the goal, or the reached cell nearest the goal. A landmark exploration is no
        // query: no heuristic, no nearest cell.
        private int Run(int from, int to, bool query, out bool complete)
        {
            complete = false;
            // Without a goal cell everything reachable gets searched anyway: plain Dijkstra is cheaper.
            m_Guided = query && to >= 0;
            for (int k = 0; k < m_Landmarks.Count; k++) m_GoalLandmark[k] = to >= 0 ? m_Landmarks[k][to] : Unreached;
            m_Stamp++;
            m_HeapCount = 0;
            m_Cost[from] = 0;
            m_Parent[from] = -1;
            m_Seen[from] = m_Stamp;
            int w = m_Width;
            Push(from, Heuristic(from, from % w, from / w), 0);
            int nearest = from;
            float nearestDistance = float.PositiveInfinity;
            while (m_HeapCount > 0)
            {
                int c = Pop();
                if (m_Closed[c] == m_Stamp) continue;
                m_Closed[c] = m_Stamp;
                if (c == to) { complete = true; return c; }
                int ci = c % w, cj = c / w;
                if (query)
                {
                    float gi = ci - m_GoalX, gj = cj - m_GoalZ;
                    float goalDistance = gi * gi + gj * gj;
                    if (goalDistance < nearestDistance) { nearestDistance = goalDistance; nearest = c; }
                }

                int g = m_Cost[c];
                float y = m_Height[c];
                bool east = Open(c + 1, y), west = Open(c - 1, y), north = Open(c + w, y), south = Open(c - w, y);
                if (east) Relax(c, c + 1, ci + 1, cj, g + Straight);
                if (west) Relax(c, c - 1, ci - 1, cj, g + Straight);
                if (north) Relax(c, c + w, ci, cj + 1, g + Straight);
                if (south) Relax(c, c - w, ci, cj - 1, g + Straight);
                // No cutting past a corner: a diagonal step needs both side cells open too.
                if (east && north && Open(c + w + 1, y)) Relax(c, c + w + 1, ci + 1, cj + 1, g + Diagonal);
                if (west && north && Open(c + w - 1, y)) Relax(c, c + w - 1, ci - 1, cj + 1, g + Diagonal);
                if (east && south && Open(c - w + 1, y)) Relax(c, c - w + 1, ci + 1, cj - 1, g + Diagonal);
                if (west && south && Open(c - w - 1, y)) Relax(c, c - w - 1, ci - 1, cj - 1, g + Diagonal);
            }
            return nearest;
        }

        private bool Open(int c, float fromHeight) =>
            m_Walkable[c] && Math.Abs(m_Height[c] - fromHeight) <= NavMesh.HeightTolerance;

        private void Relax(int from, int n, int ni, int nj, int cost)
        {
            if (m_Closed[n] == m_Stamp) return;
            if (m_Seen[n] == m_Stamp && cost >= m_Cost[n]) return;
            m_Seen[n] = m_Stamp;
            m_Cost[n] = cost;
            m_Parent[n] = from;
            Push(n, cost + Heuristic(n, ni, nj), cost);
        }

        // The larger of the octile distance (exact on an open 8-neighbour grid) and the landmark
        // bounds; both never overestimate, so the path stays a shortest one.
        private int Heuristic(int c, int i, int j)
        {
            if (!m_Guided) return 0;
            int ai = Math.Abs(i - m_GoalI), aj = Math.Abs(j - m_GoalJ);
            int h = ai < aj ? ai * Diagonal + (aj - ai) * Straight : aj * Diagonal + (ai - aj) * Straight;
            for (int k = 0; k < m_Landmarks.Count; k++)
            {
                int a = m_Landmarks[k][c], b = m_GoalLandmark[k];
                if (a == Unreached || b == Unreached) continue;
                int d = Math.Abs(a - b);
                if (d > h) h = d;
            }
            return h;
        }

        // ---- binary heap ordered by f, then by larger g (deeper first breaks the many ties) ----

        private bool Before(int a, int b) =>
            m_HeapF[a] < m_HeapF[b] || (m_HeapF[a] == m_HeapF[b] && m_HeapG[a] > m_HeapG[b]);

        private void Push(int cell, int f, int g)
        {
            if (m_HeapCount == m_HeapCell.Length)
            {
                Array.Resize(ref m_HeapCell, m_HeapCount * 2);
                Array.Resize(ref m_HeapF, m_HeapCount * 2);
                Array.Resize(ref m_HeapG, m_HeapCount * 2);
            }
            int i = m_HeapCount++;
            m_HeapCell[i] = cell;
            m_HeapF[i] = f;
            m_HeapG[i] = g;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (!Before(i, parent)) break;
                Swap(i, parent);
                i = parent;
            }
        }

        private int Pop()
        {
            int top = m_HeapCell[0];
            m_HeapCount--;
            if (m_HeapCount > 0)
            {
                m_HeapCell[0] = m_HeapCell[m_HeapCount];
                m_HeapF[0] = m_HeapF[m_HeapCount];
                m_HeapG[0] = m_HeapG[m_HeapCount];
                int i = 0;
                while (true)
                {
                    int l = i * 2 + 1, r = l + 1, m = i;
                    if (l < m_HeapCount && Before(l, m)) m = l;
                    if (r < m_HeapCount && Before(r, m)) m = r;
                    if (m == i) break;
                    Swap(i, m);
                    i = m;
                }
            }
            return top;
        }

        private void Swap(int a, int b)
        {
            (m_HeapCell[a], m_HeapCell[b]) = (m_HeapCell[b], m_HeapCell[a]);
            (m_HeapF[a], m_HeapF[b]) = (m_HeapF[b], m_HeapF[a]);
            (m_HeapG[a], m_HeapG[b]) = (m_HeapG[b], m_HeapG[a]);
        }
    }
}
