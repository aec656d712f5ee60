using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// All-pairs shortest paths over N×N row-major matrices (entry from*N + to). A distance of
    /// float.MaxValue or +∞ means no edge. next is a predecessor matrix: next[i*N + j] is the
    /// vertex before j on the path from i, and starts as i.
    /// </summary>
    internal static class FloydWarshallPathFinder
    {
        /// <summary>Two path lengths closer than this count as equally long.</summary>
        const float Tolerance = 1e-3f;

        static bool IsEdge(float d) { return d != float.MaxValue && !float.IsInfinity(d); }

        /// <summary>
        /// Floyd–Warshall on dist; turns counts the links of each chosen path. Of two paths of the
        /// same length (within the tolerance), the one with fewer turns is taken.
        /// </summary>
        internal static void CalculateFloydWarshalEqualityCheckParallel(ParallelOptions options, float[] adj, ref int[] next, ref float[] dist, ref float[] turns, int n)
        {
            Run(options, next, dist, turns, n);
        }

        /// <summary>Floyd–Warshall on dist, without turns: only a strictly shorter path is taken.</summary>
        internal static void CalculateFloydWarshalParallel(ParallelOptions options, float[] adj, ref int[] next, ref float[] dist, int n)
        {
            Run(options, next, dist, null, n);
        }

        static void Run(ParallelOptions options, int[] p, float[] d, float[] t, int n)
        {
            float tolerance = t == null ? 0 : Tolerance;
            for (int k = 0; k < n; k++)
            {
                int kk = k;
                Parallel.For(0, n, options, i =>
                {
                    float ik = d[i * n + kk];
                    if (!IsEdge(ik) || i == kk) return;
                    for (int j = 0; j < n; j++)
                    {
                        float kj = d[kk * n + j];
                        if (!IsEdge(kj) || j == kk) continue;
                        float through = ik + kj, current = d[i * n + j];
                        bool shorter = !IsEdge(current) || through < current - tolerance;
                        bool sameButStraighter = t != null && IsEdge(current) && Math.Abs(through - current) <= Tolerance && t[i * n + kk] + t[kk * n + j] < t[i * n + j];
                        if (shorter || sameButStraighter)
                        {
                            d[i * n + j] = shorter ? through : current;
                            if (t != null) t[i * n + j] = t[i * n + kk] + t[kk * n + j];
                            p[i * n + j] = p[kk * n + j];
                        }
                    }
                });
            }
        }

        /// <summary>The vertices from from to to, both included, in walking order.</summary>
        internal static void GetShortestPathIds(int[] next, int n, int from, int to, ref List<int> path)
        {
            path.Clear();
            int current = to;
            path.Add(current);
            while (current != from)
            {
                current = next[from * n + current];
                path.Add(current);
            }
            path.Reverse();
        }

        /// <summary>
        /// Drops each inner vertex of path whose neighbours on the path see each other directly
        /// at the same length as through it. The matrices are not changed.
        /// </summary>
        internal static void Remove(float[] dist, float[] adj, int n, List<int> path)
        {
            int i = 1;
            while (i < path.Count - 1)
            {
                int a = path[i - 1], b = path[i], c = path[i + 1];
                bool direct = IsEdge(adj[a * n + c]) && adj[a * n + c] > 0;
                if (direct && Math.Abs(dist[a * n + c] - (dist[a * n + b] + dist[b * n + c])) <= Tolerance * Math.Max(1f, dist[a * n + c]))
                    path.RemoveAt(i);
                else
                    i++;
            }
        }
    }
}
