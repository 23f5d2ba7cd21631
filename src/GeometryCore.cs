using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace DysonShellOptimizer {

internal static class GeometryCore
{
    // Per-call scratch for Generate. One Slot is rented per concurrent Generate call, since two
    // worker threads generating at the same time each need their own copy. Slots are pooled and
    // reused rather than allocated fresh.
    internal sealed class Slot
    {
        public Dictionary<int, Vector3> Vmap = new Dictionary<int, Vector3>(16384);
        public Dictionary<int, Vector3> OutVmap = new Dictionary<int, Vector3>(16384);
        public Dictionary<int, int> Ivmap = new Dictionary<int, int>(16384);

        public byte[] Kind = new byte[0];
        public float[] Pos = new float[0];
        public int[] RowCount = new int[0];
        public int[] RowCursor = new int[0];
        public int[] BestEdge = new int[0];
        public int[] VertAttr = new int[0];
        public int[] PerNode = new int[0];
        public int[] OpenList = new int[0];
        public bool[] Opened = new bool[0];
        public bool[] Marked = new bool[0];
    }

    /// <summary>
    /// Slots added here are reused by later RentSlot calls; ConcurrentBag allows concurrent take
    /// and add.
    /// </summary>
    private static readonly ConcurrentBag<Slot> SlotPool = new ConcurrentBag<Slot>();

    internal static Slot RentSlot()
    {
        Slot slot;
        return SlotPool.TryTake(out slot) ? slot : new Slot();
    }

    internal static void ReturnSlot(Slot slot)
    {
        if (slot != null) SlotPool.Add(slot);
    }

    internal static volatile bool BatchImporting = false;

    // Parallelism used by Generate's parallel loops: the configured maximum, or the machine's
    // processor count when it is unset or not positive (0 restores full parallelism).
    private static int DegreeOfParallelism
    {
        get
        {
            int value = DysonShellOptimizerPlugin.MaxDegreeOfParallelism == null
                ? 0
                : DysonShellOptimizerPlugin.MaxDegreeOfParallelism.Value;
            return value > 0 ? value : Environment.ProcessorCount;
        }
    }

    private static readonly AccessTools.FieldRef<DysonShell, double> RefRadius = AccessTools.FieldRefAccess<DysonShell, double>("radius");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefCenter = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("center");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefXAxis = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("xaxis");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefYAxis = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("yaxis");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefW0Axis = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("w0axis");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefW1Axis = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("w1axis");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefW2Axis = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("w2axis");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefT0Axis = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("t0axis");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefT1Axis = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("t1axis");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefT2Axis = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("t2axis");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3> RefRayDir = AccessTools.FieldRefAccess<DysonShell, VectorLF3>("raydir");
    private static readonly AccessTools.FieldRef<DysonShell, VectorLF3[]> RefPolyn = AccessTools.FieldRefAccess<DysonShell, VectorLF3[]>("polyn");
    private static readonly AccessTools.FieldRef<DysonShell, double[]> RefPolynu = AccessTools.FieldRefAccess<DysonShell, double[]>("polynu");
    private static readonly AccessTools.FieldRef<DysonShell, bool> RefClockwise = AccessTools.FieldRefAccess<DysonShell, bool>("clockwise");

    // sqrt(3)/2
    private const double HalfSqrt3 = 0.8660254037844386;

    private const double RayX = 0.915662593339561;
    private const double RayY = 0.40194777665596015;
    private const double InvSqrt3 = 0.5773502691896258;

    internal static void Generate(DysonShell shell, Slot slot)
    {
        var polygon = shell.polygon;
        int polyCount = polygon == null ? 0 : polygon.Count;
        if (polyCount == 0)
        {
            // With no polygon, the shell is left untouched.
            return;
        }
        if (slot == null)
        {
            // A slot made here is not returned to the pool.
            slot = new Slot();
        }
        // The centre is the length-weighted mean of the frame midpoints, later projected onto the
        // sphere.
        VectorLF3 weightedSum = VectorLF3.zero;
        double totalLength = 0.0;
        List<DysonFrame> frames = shell.frames;
        for (int i = 0; i < frames.Count; i++)
        {
            DysonFrame frame = frames[i];
            float frameLength = Vector3.Distance(frame.nodeA.pos, frame.nodeB.pos);
            VectorLF3 midpoint = (VectorLF3)(frame.nodeA.pos + frame.nodeB.pos) * 0.5;
            weightedSum += midpoint * (double)frameLength;
            totalLength += frameLength;
        }
        double radius = 1.0;
        for (int j = 0; j < polyCount; j++)
        {
            radius = polygon[0].magnitude;
            // Rounds the radius to one decimal and rescales every polygon vertex to it, so all
            // points lie on one sphere; 4000.04 becomes 4000.0.
            radius = Math.Round(radius * 10) / 10;
            polygon[j] = polygon[j].normalized * radius;
        }
        VectorLF3 center = weightedSum / totalLength;
        VectorLF3 centerDir = center.normalized;
        center = centerDir * radius;
        float maxDistance = 0f;
        for (int k = 0; k < polyCount; k++)
        {
            float distance = Vector3.Distance(center, polygon[k]);
            if (distance > maxDistance)
            {
                maxDistance = distance;
            }
        }
        // Grid scale grows with the radius and is never below 1. Radius 4000 gives 1 + 0.5 → 1;
        // radius 16000 gives 2.83 + 0.5 → 3. With scale 3, gridSize is 240 and cpPerVertex is 18.
        int gridScale = (int)(Math.Pow(radius / 4000.0, 0.75) + 0.5);
        if (gridScale < 1)
        {
            gridScale = 1;
        }
        float gridSize = gridScale * 80f;
        int cpPerVertex = gridScale * gridScale * 2;
        // Lattice half-extent in cells: the farthest polygon vertex divided by HalfSqrt3 (the
        // sqrt(3)/2 constant) and by the grid size, plus a margin. Distance 1000 at grid size 80
        // gives 1000 / 0.866 / 80 + 2.5 = 16.9 → 16, so side is 33 and cells is 1089.
        int halfExtent = (int)(maxDistance / HalfSqrt3 / gridSize + 2.5);
        // When the centre direction lies along up, the cross product vanishes and a fixed z axis
        // is used instead.
        VectorLF3 xaxis = VectorLF3.Cross(centerDir, Vector3.up).normalized;
        if (xaxis.magnitude < 0.1)
        {
            xaxis = new VectorLF3(0f, 0f, 1f);
        }
        VectorLF3 yaxis = VectorLF3.Cross(xaxis, centerDir).normalized;
        VectorLF3 raydir = xaxis * RayX + yaxis * RayY;
        VectorLF3 w1axis = xaxis * (0.5 * gridSize) - yaxis * (HalfSqrt3 * gridSize);
        VectorLF3 w2axis = xaxis * (0.5 * gridSize) + yaxis * (HalfSqrt3 * gridSize);
        VectorLF3 w0axis = xaxis * (double)gridSize;
        VectorLF3 t1axis = yaxis * (gridSize * InvSqrt3 * 0.5) - xaxis * (gridSize * 0.5);
        VectorLF3 t2axis = yaxis * (gridSize * InvSqrt3 * 0.5) + xaxis * (gridSize * 0.5);
        VectorLF3 t0axis = yaxis * (gridSize / HalfSqrt3 * 0.5);
        VectorLF3[] polyn = new VectorLF3[polyCount];
        double[] polynu = new double[polyCount];
        for (int l = 0; l < polyCount; l++)
        {
            VectorLF3 edgeStart = polygon[l];
            VectorLF3 edgeEnd = polygon[(l + 1) % polyCount];
            // Normal of the plane through the origin and edge l's two vertices. polynu holds its
            // dot product with raydir, the denominator of every ray-plane test here and in
            // IsPointInShell.
            polyn[l] = VectorLF3.Cross(edgeStart, edgeEnd).normalized;
            polynu[l] = polyn[l].x * raydir.x + polyn[l].y * raydir.y + polyn[l].z * raydir.z;
        }
        // Writes the results into the shell's private fields through Harmony field refs.
        RefRadius(shell) = radius;
        RefCenter(shell) = center;
        RefXAxis(shell) = xaxis;
        RefYAxis(shell) = yaxis;
        RefW0Axis(shell) = w0axis;
        RefW1Axis(shell) = w1axis;
        RefW2Axis(shell) = w2axis;
        RefT0Axis(shell) = t0axis;
        RefT1Axis(shell) = t1axis;
        RefT2Axis(shell) = t2axis;
        RefRayDir(shell) = raydir;
        RefPolyn(shell) = polyn;
        RefPolynu(shell) = polynu;
        shell.gridScale = gridScale;
        shell.gridSize = gridSize;
        shell.cpPerVertex = cpPerVertex;
        int side = 2 * halfExtent + 1;
        int cells = side * side;
        // Buffers only grow. A smaller shell reuses larger arrays and works on the first cells
        // entries.
        EnsureBuffers(slot, cells, side);

        // "Is this cell inside the polygon (1) or within half a grid step of its edge (2)?" for
        // every cell of the lattice, and its surface position if it is either. Filled in parallel:
        // each cell is independent of every other.
        byte[] kind = slot.Kind;
        float[] pos = slot.Pos;
        int[] rowCount = slot.RowCount;
        double halfGrid = gridSize * 0.5;
        ParallelOptions opts = new ParallelOptions { MaxDegreeOfParallelism = DegreeOfParallelism };

        // Reset the previous Generate's results (clears don't reallocate)
        Array.Clear(kind, 0, cells);
        Array.Clear(rowCount, 0, side + 1);

        // Pass 1: each thread owns whole rows (indexed by mi) and writes kind/rowCount for its own
        // cells.
        Parallel.For(0, side, opts, mi =>
        {
            int i = mi - halfExtent;
            int rowTotal = 0;
            for (int t = 0; t < side; t++)
            {
                int j = t - halfExtent;
                int diagonal = i - j;
                // Drops cells with |i - j| > halfExtent, trimming the square of indices to a
                // hexagon of lattice points.
                if (diagonal > halfExtent || diagonal < -halfExtent)
                {
                    continue;
                }
                VectorLF3 spot;
                spot.x = center.x + w0axis.x * i - w1axis.x * j;
                spot.y = center.y + w0axis.y * i - w1axis.y * j;
                spot.z = center.z + w0axis.z * i - w1axis.z * j;
                // Scales the flat lattice point back onto the sphere of the shell radius.
                double scale = radius / Math.Sqrt(spot.x * spot.x + spot.y * spot.y + spot.z * spot.z);
                spot.x *= scale;
                spot.y *= scale;
                spot.z *= scale;
                int crossings = 0;
                for (int k = 0; k < polyCount; k++)
                {
                    // Distance along raydir from the cell to edge k's plane through the origin,
                    // found by solving polyn·(spot + t·raydir) = 0. Only hits ahead of the cell
                    // (t >= 0) count. The hit is pushed back onto the sphere and counts when it falls
                    // between the edge's two vertices, where their offsets from it point apart
                    // (negative dot product).
                    double rayDistance = -(polyn[k].x * spot.x + polyn[k].y * spot.y + polyn[k].z * spot.z) / polynu[k];
                    if (rayDistance >= 0.0)
                    {
                        VectorLF3 hit = default;
                        hit.x = spot.x + rayDistance * raydir.x;
                        hit.y = spot.y + rayDistance * raydir.y;
                        hit.z = spot.z + rayDistance * raydir.z;
                        VectorLF3 hitOnSphere = hit.normalized;
                        hitOnSphere.x *= radius;
                        hitOnSphere.y *= radius;
                        hitOnSphere.z *= radius;
                        VectorLF3 toStart = polygon[k] - hitOnSphere;
                        VectorLF3 toEnd = polygon[(k + 1) % polyCount] - hitOnSphere;
                        double dot = toStart.x * toEnd.x + toStart.y * toEnd.y + toStart.z * toEnd.z;
                        // A hit exactly on polygon[k] counts. A hit on the next vertex does not,
                        // because there the product is zero without the first vector being zero.
                        // So a ray through a shared corner is counted once, not twice.
                        if (dot < 0.0 || (dot == 0.0 && toStart.x == 0.0 && toStart.y == 0.0 && toStart.z == 0.0))
                        {
                            crossings++;
                        }
                    }
                }
                int cell = mi * side + t;
                // An odd crossing count means the cell is inside the polygon.
                if ((crossings & 1) == 1)
                {
                    kind[cell] = 1;
                    rowTotal++;
                    continue;
                }
                // Not inside: keep the cell as an edge cell if its distance to some edge is at
                // most halfGrid. The distance is measured to the nearer vertex when the projection
                // falls outside the edge, and to the edge plane otherwise. Cells farther than
                // halfGrid from a plane are rejected before any square root.
                for (int l = 0; l < polyCount; l++)
                {
                    VectorLF3 edgeStart = polygon[l];
                    VectorLF3 normal = polyn[l];
                    VectorLF3 offset = spot - edgeStart;
                    double planeDistance = normal.x * offset.x + normal.y * offset.y + normal.z * offset.z;
                    double absPlaneDistance = Math.Abs(planeDistance);
                    if (absPlaneDistance > halfGrid)
                    {
                        continue;
                    }
                    VectorLF3 edgeEnd = polygon[(l + 1) % polyCount];
                    VectorLF3 projected = spot - normal * planeDistance;
                    VectorLF3 edge = edgeEnd - edgeStart;
                    double edgeLength = edge.magnitude;
                    VectorLF3 edgeDir = edge / edgeLength;
                    VectorLF3 projectedOffset = projected - edgeStart;
                    double along = edgeDir.x * projectedOffset.x + edgeDir.y * projectedOffset.y + edgeDir.z * projectedOffset.z;
                    double edgeDistance;
                    if (along < 0.0)
                    {
                        edgeDistance = offset.magnitude;
                    }
                    else if (along > edgeLength)
                    {
                        edgeDistance = (spot - edgeEnd).magnitude;
                    }
                    else
                    {
                        edgeDistance = absPlaneDistance;
                    }
                    if (edgeDistance <= halfGrid)
                    {
                        kind[cell] = 2;
                        rowTotal++;
                        break;
                    }
                }
            }
            // Stored one slot up so that, after the prefix sum, rowCount[r] is the number of kept
            // cells in the rows before r; rowCount[0] stays 0 from the clear. Rows counting 3, 0,
            // 5 end as 0, 3, 3, 8.
            rowCount[mi + 1] = rowTotal;
        });
        // Prefix sum of per-row surface-cell counts (serial, O(side)).
        for (int r = 0; r < side; r++)
        {
            rowCount[r + 1] += rowCount[r];
        }
        // Pass 2: each row writes the surface positions of its kept cells at its own offset.
        EnsureRowCursor(slot, side);
        int[] rowCursor = slot.RowCursor;
        Array.Copy(rowCount, rowCursor, side);
        Parallel.For(0, side, opts, mi =>
        {
                int i = mi - halfExtent;
                // Three floats per kept cell. This row's first cell goes at its prefix-sum index.
                int item = rowCursor[mi] * 3;
                for (int t = 0; t < side; t++)
                {
                    int cell = mi * side + t;
                    if (kind[cell] == 0)
                    {
                        continue;
                    }
                    int j = t - halfExtent;
                    VectorLF3 spot;
                    spot.x = center.x + w0axis.x * i - w1axis.x * j;
                    spot.y = center.y + w0axis.y * i - w1axis.y * j;
                    spot.z = center.z + w0axis.z * i - w1axis.z * j;
                    double scale = radius / Math.Sqrt(spot.x * spot.x + spot.y * spot.y + spot.z * spot.z);
                    pos[item] = (float)(spot.x * scale);
                    pos[item + 1] = (float)(spot.y * scale);
                    pos[item + 2] = (float)(spot.z * scale);
                    item += 3;
                }
        });
        Dictionary<int, Vector3> vmap = slot.Vmap;
        Dictionary<int, Vector3> outvmap = slot.OutVmap;
        Dictionary<int, int> ivmap = slot.Ivmap;
        vmap.Clear();
        outvmap.Clear();
        ivmap.Clear();
        // Must walk the cells in the same row-major order as Pass 2, so that item2 meets each
        // cell's position at the offset Pass 2 wrote it to.
        int item2 = 0;
        for (int mi = 0; mi < side; mi++)
        {
            int i = mi - halfExtent;
            for (int t = 0; t < side; t++)
            {
                int cell = mi * side + t;
                byte cellKind = kind[cell];
                if (cellKind != 0)
                {
                    int j = t - halfExtent;
                    // Packs the lattice coordinates into one key: (i + 10000) in the high 16 bits
                    // and (j + 10000) in the low 16. The offset keeps both fields non-negative, so
                    // neighbouring cells differ by plain integer steps. For example, i = 2 and j =
                    // -1 gives (10002 << 16) | 9999.
                    int key = (i + 10000 << 16) | (j + 10000);
                    Vector3 vector = new Vector3(pos[item2], pos[item2 + 1], pos[item2 + 2]);
                    item2 += 3;
                    vmap[key] = vector;
                    if (cellKind == 2)
                    {
                        outvmap[key] = vector;
                    }
                }
            }
        }
        BuildVertices(shell, slot, polygon, polyn, polynu, raydir,
            radius, vmap, outvmap, ivmap, opts);
    }

    // Grows the Generate scratch arrays if a shell of the requested size won't fit. Existing
    // contents are kept; Generate clears Kind and RowCount itself, and Pos is written before it
    // is read.
    private static void EnsureBuffers(Slot slot, int cells, int side)
    {
        if (slot.Kind.Length < cells) slot.Kind = new byte[cells];
        if (slot.Pos.Length < cells * 3) slot.Pos = new float[cells * 3];
        if (slot.RowCount.Length < side + 1) slot.RowCount = new int[side + 1];
    }

    private static void EnsureRowCursor(Slot slot, int side)
    {
        if (slot.RowCursor.Length < side) slot.RowCursor = new int[side];
    }

    // Builds the shell's vertex data from the surface-vertex map Generate produced: indexes the
    // vertices and links each to its six grid neighbours; finds, for each vertex, the polygon edge
    // it lies nearest to; works out which way round the shell is wound; and finally assigns the
    // vertices to nodes and orders them so each node owns a contiguous run of them. Helpers used
    // below: IsPointInShell and TraverseRandomVertex.
    private static void BuildVertices(DysonShell shell, Slot slot, List<VectorLF3> polygon,
        VectorLF3[] polyn, double[] polynu, VectorLF3 raydir, double radius,
        Dictionary<int, Vector3> vmap, Dictionary<int, Vector3> outvmap, Dictionary<int, int> ivmap,
        ParallelOptions options)
    {
        int polyCount = polygon.Count;
        int vertexCount = vmap.Count;
        Vector3[] verts = new Vector3[vertexCount];
        Vector2[] uv1 = new Vector2[vertexCount];
        Vector2[] uv2 = new Vector2[vertexCount];
        int[] vkeys = new int[vertexCount];
        int[] indices = new int[vertexCount];
        short[] vadjs = new short[vertexCount * 6];
        for (int i = 0; i < vadjs.Length; i++)
        {
            vadjs[i] = -1;
        }
        int nextIndex = 0;
        foreach (KeyValuePair<int, Vector3> pair in vmap)
        {
            // Vertex indices follow vmap's enumeration order, and ivmap maps each key back to its
            // index.
            ivmap[pair.Key] = nextIndex;
            verts[nextIndex] = pair.Value;
            // uv2.x is 0 for edge cells (kind 2) and 1 for cells inside the polygon. uv2.y later
            // holds the nearest edge index.
            uv2[nextIndex].x = outvmap.ContainsKey(pair.Key) ? 0f : 1f;
            vkeys[nextIndex] = pair.Key;
            indices[nextIndex] = nextIndex;
            nextIndex++;
        }
        // The six grid neighbours of each vertex, found by key offset (one row is 1 << 16).
        foreach (KeyValuePair<int, int> entry in ivmap)
        {
            int key = entry.Key;
            int index = entry.Value;
            int adj;
            // Neighbour slots in order: 0 is i+1, 1 is j-1, 2 is i-1 and j-1, 3 is i-1, 4 is j+1,
            // 5 is i+1 and j+1. Subtracting 65537 steps both fields down at once. A value of -1
            // marks a missing neighbour.
            vadjs[index * 6] = ivmap.TryGetValue(key + 65536, out adj) ? (short)adj : (short)-1;
            vadjs[index * 6 + 1] = ivmap.TryGetValue(key - 1, out adj) ? (short)adj : (short)-1;
            vadjs[index * 6 + 2] = ivmap.TryGetValue(key - 65537, out adj) ? (short)adj : (short)-1;
            vadjs[index * 6 + 3] = ivmap.TryGetValue(key - 65536, out adj) ? (short)adj : (short)-1;
            vadjs[index * 6 + 4] = ivmap.TryGetValue(key + 1, out adj) ? (short)adj : (short)-1;
            vadjs[index * 6 + 5] = ivmap.TryGetValue(key + 65537, out adj) ? (short)adj : (short)-1;
        }
        // For each vertex: which polygon edge it lies nearest to. Every vertex is independent of
        // every other and the edge list is read-only, so the polygon walk runs in parallel.
        if (slot.BestEdge.Length < vertexCount) slot.BestEdge = new int[vertexCount];
        int[] bestEdge = slot.BestEdge;
        Parallel.For(0, vertexCount, options, i =>
        {
            // Any score below twice the radius replaces the best. bestEdge stays -1 if none does,
            // and the winding pass skips such vertices.
            double bestScore = radius * 2.0;
            int best = -1;
            VectorLF3 vertex = verts[i];
            for (int j = 0; j < polyCount; j++)
            {
                VectorLF3 edgeStart = polygon[j];
                VectorLF3 edgeEnd = polygon[(j + 1) % polyCount];
                VectorLF3 normal = polyn[j];
                VectorLF3 toStart = vertex - edgeStart;
                double planeDistance = normal.x * toStart.x + normal.y * toStart.y + normal.z * toStart.z;
                VectorLF3 projected = vertex - normal * planeDistance;
                VectorLF3 toEnd = vertex - edgeEnd;
                double endPlaneDistance = normal.x * toEnd.x + normal.y * toEnd.y + normal.z * toEnd.z;
                VectorLF3 edge = edgeEnd - edgeStart;
                double edgeLength = edge.magnitude;
                VectorLF3 edgeDir = edge / edgeLength;
                VectorLF3 projectedOffset = projected - edgeStart;
                double along = edgeDir.x * projectedOffset.x + edgeDir.y * projectedOffset.y + edgeDir.z * projectedOffset.z;
                double score;
                if (along < 0.0)
                {
                    score = (vertex - edgeStart).magnitude;
                    // Subtracting a thousandth of the plane distance breaks ties. At a corner
                    // shared by two edges, where the vertex distance is equal, the edge whose
                    // plane the point is farther from scores lower and wins.
                    score -= Math.Abs(planeDistance) * 0.001;
                }
                else if (along > edgeLength)
                {
                    score = (vertex - edgeEnd).magnitude;
                    score -= Math.Abs(endPlaneDistance) * 0.001;
                }
                else
                {
                    score = Math.Abs(planeDistance);
                    score -= Math.Abs(planeDistance) * 0.001;
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    best = j;
                }
            }
            bestEdge[i] = best;
        });
        int positiveSide = 0;
        int negativeSide = 0;
        for (int k = 0; k < vertexCount; k++)
        {
            uv2[k].y = bestEdge[k];

            // Winding sample: for vertices inside the polygon (IsPointInShell), tally on which side
            // of its nearest edge's plane each one lies (positiveSide/negativeSide). If the
            // positive side dominates, the shell is wound clockwise. Sampling stops once
            // positiveSide + negativeSide reaches 49.
            if (positiveSide + negativeSide >= 49) continue;
            VectorLF3 vertex = verts[k];
            if (!IsPointInShell(vertex, polygon, polyn, polynu, raydir, radius, polyCount))
                continue;
            int nearestEdge = bestEdge[k];
            if (nearestEdge < 0) continue;
            VectorLF3 offset = vertex - polygon[nearestEdge];
            double side = offset.x * polyn[nearestEdge].x + offset.y * polyn[nearestEdge].y + offset.z * polyn[nearestEdge].z;
            // Points within 0.1 of the plane count for neither side.
            if (side > 0.1) positiveSide++;
            else if (side < -0.1) negativeSide++;
        }
        // A tie counts as not clockwise.
        RefClockwise(shell) = positiveSide > negativeSide;
        int nodeCount = shell.nodes.Count;
        if (slot.VertAttr.Length < vertexCount) slot.VertAttr = new int[vertexCount];
        if (slot.PerNode.Length < nodeCount + 1) slot.PerNode = new int[nodeCount + 1];
        int[] vertAttr = slot.VertAttr;
        int[] perNode = slot.PerNode;
        Array.Clear(perNode, 0, nodeCount + 1);
        Array.Clear(vertAttr, 0, vertexCount);

        // Assigns each vertex to a node, so a node's mesh is its own contiguous run of vertices in
        // what becomes the final vertsq array. The node lookup is a linear scan over the shell's
        // nodes; per-vertex scans are independent, and perNode is built with atomic increments.
        int wrap = nodeCount / 2;
        Parallel.For(0, vertexCount, options, i =>
        {
            Vector3 vertex = verts[i];
            double bestScore = double.MaxValue;
            int nodeId = 0;
            int nodeIndex = 0;

            // Each node's score adds its cyclic index distance from a fixed per-vertex index.
            int cycleIndex = i + 479001600;

            for (int j = 0; j < nodeCount; j++)
            {
                // With 6 nodes, wrap is 3. If (i + 479001600) % 6 is 1 and j is 5, then |1 - 5| =
                // 4 exceeds 3, so the cyclic distance is 6 - 4 = 2.
                int cyclicDistance = cycleIndex % nodeCount - j;
                if (cyclicDistance < 0)
                {
                    cyclicDistance = -cyclicDistance;
                }
                if (cyclicDistance > wrap)
                {
                    cyclicDistance = nodeCount - cyclicDistance;
                }
                double score = (vertex - shell.nodes[j].pos).sqrMagnitude + cyclicDistance;
                if (score < bestScore)
                {
                    bestScore = score;
                    // vertAttr holds the node id, while perNode is indexed by the node's list
                    // position j. The ordering pass relies on both.
                    nodeId = shell.nodes[j].id;
                    nodeIndex = j;
                }
            }
            vertAttr[i] = nodeId;
            // Parallel threads share perNode, hence the atomic increment.
            Interlocked.Increment(ref perNode[nodeIndex]);
        });
        int[] vertsqOffset = new int[nodeCount + 1];

        for (int i = 0; i <= nodeCount; i++)
        {
            vertsqOffset[i] = perNode[i];
        }
        int total = 0;
        for (int i = 0; i < vertsqOffset.Length; i++)
        {
            total += vertsqOffset[i];
        }
        // Turns per-node counts into start offsets. Afterwards vertsqOffset[l] is the sum of the
        // counts for the nodes before l, and vertsqOffset[nodeCount] is vertexCount. The loop runs
        // downward because each step reads vertsqOffset[l - 1] before that entry is overwritten.
        // Counts 4, 2, 3 give 0, 4, 6, 9.
        for (int l = vertsqOffset.Length - 1; l >= 0; l--)
        {
            vertsqOffset[l] = total;
            if (l > 0)
            {
                total -= vertsqOffset[l - 1];
            }
        }
        short[] vertsq = new short[vertexCount];
        if (slot.OpenList.Length < vertexCount) slot.OpenList = new int[vertexCount];
        if (slot.Opened.Length < vertexCount) slot.Opened = new bool[vertexCount];
        if (slot.Marked.Length < vertexCount) slot.Marked = new bool[vertexCount];
        int[] openList = slot.OpenList;
        bool[] opened = slot.Opened;
        bool[] marked = slot.Marked;
        Array.Clear(opened, 0, vertexCount);
        Array.Clear(marked, 0, vertexCount);
        int openCount = 0;
        // A single seed runs through all nodes in list order, so the vertex order depends on
        // randSeed and on that node order.
        int startSeed = shell.randSeed;

        // The final pass: orders each node's vertices. Walks each node in turn (nodes stay
        // serial - the RandomTable stream is shared state), in two phases per node:
        // 1. Random walk: find the node's connected vertex closest to the node and seed an open
        //    list with it. While the open list is not empty, pop one at random, mark it, emit it
        //    (sequence position = vertsqOffset[node] + emitted), and push its unmarked, unqueued
        //    neighbours that belong to the same node. The vertex's UV records the node index and
        //    the fraction of the node's vertices emitted so far.
        // 2. Fallback: any unmarked vertex of the node left over is appended to fill its run.
        for (int mi = 0; mi < nodeCount; mi++)
        {
            Vector3 nodePos = shell.nodes[mi].pos;
            int nodeId = shell.nodes[mi].id;
            float nearestSqr = float.MaxValue;
            int seedVertex = -1;
            // The seed is the node's own vertex nearest the node that has at least one neighbour.
            for (int i3 = 0; i3 < vertexCount; i3++)
            {
                if (vertAttr[i3] == nodeId)
                {
                    bool hasNeighbour = vadjs[i3 * 6] >= 0 || vadjs[i3 * 6 + 1] >= 0 || vadjs[i3 * 6 + 2] >= 0 || vadjs[i3 * 6 + 3] >= 0 || vadjs[i3 * 6 + 4] >= 0 || vadjs[i3 * 6 + 5] >= 0;
                    if (hasNeighbour)
                    {
                        float sqrMagnitude = (verts[i3] - nodePos).sqrMagnitude;
                        if (sqrMagnitude < nearestSqr)
                        {
                            nearestSqr = sqrMagnitude;
                            seedVertex = i3;
                        }
                    }
                }
            }
            if (seedVertex >= 0 && !opened[seedVertex])
            {
                openList[openCount++] = seedVertex;
                opened[seedVertex] = true;
            }
            int cursor = vertsqOffset[mi];
            int runEnd = vertsqOffset[mi + 1];
            int runLength = runEnd - cursor;
            double emitted = 0.0;
            bool openListEmpty = false;
            // Runs at least once. For a node with no vertices the seed stays -1, the open list is
            // empty, and the first call returns -1.
            do
            {
                int vertex = TraverseRandomVertex(nodeId, ref startSeed, openList, opened, marked, vertAttr, vadjs, ref openCount);
                if (vertex < 0)
                {
                    openListEmpty = true;
                    break;
                }
                vertsq[cursor++] = (short)vertex;
                emitted += 1.0;
                uv1[vertex].x = mi;
                // uv1.y is the running fraction of the node's vertices emitted so far: with 4
                // vertices it is 0.25, 0.5, 0.75, 1.
                uv1[vertex].y = (float)(emitted / runLength);
            }
            while (cursor != runEnd);
            if (!openListEmpty)
            {
                openCount = 0;
            }
            // Vertices of this node that can't be reached from the seed through same-node
            // neighbours fill the rest of its run.
            if (cursor < runEnd)
            {
                for (int i3 = 0; i3 < vertexCount; i3++)
                {
                    if (cursor >= runEnd)
                    {
                        break;
                    }
                    if (vertAttr[i3] == nodeId && !marked[i3])
                    {
                        vertsq[cursor++] = (short)i3;
                        emitted += 1.0;
                        uv1[i3].x = mi;
                        uv1[i3].y = (float)(emitted / runLength);
                    }
                }
            }
            // opened must start empty for the next node. marked is kept, since each vertex belongs
            // to only one node.
            Array.Clear(openList, 0, openList.Length);
            Array.Clear(opened, 0, opened.Length);
            openCount = 0;
        }
        shell.verts = verts;
        shell.uvs = uv1;
        shell.uv2s = uv2;
        shell.vkeys = vkeys;
        shell.indices = indices;
        shell.vAdjs = vadjs;
        // The slot's array is reused by the next shell, so the shell keeps its own copy.
        shell.vertAttr = new int[vertexCount];
        Array.Copy(vertAttr, shell.vertAttr, vertexCount);
        shell.vertsq = vertsq;
        shell.vertsqOffset = vertsqOffset;
        shell.vertexCount = vertexCount;
    }

    // Pops a random vertex off the open list, marks it, and queues its unmarked, not yet queued
    // neighbours that carry the requested attribute. Returns the popped vertex, or -1 when the
    // open list is empty. Used by BuildVertices to order each node's vertices.
    private static int TraverseRandomVertex(int attr, ref int seed, int[] openList, bool[] opened, bool[] marked, int[] vertAttr, short[] vAdjs, ref int openCount)
    {
        if (openCount <= 0)
        {
            return -1;
        }
        int pick = RandomTable.Integer(ref seed, openCount);
        int vertex = openList[pick];
        opened[vertex] = false;
        if (pick < openCount - 1)
        {
            // Removal shifts the tail down, which keeps the remaining entries in insertion order.
            // A swap-remove would change which vertex a given random draw picks.
            Array.Copy(openList, pick + 1, openList, pick, openCount - pick - 1);
        }
        openCount--;
        marked[vertex] = true;
        for (int j = 0; j < 6; j++)
        {
            int neighbour = vAdjs[vertex * 6 + j];
            // A vertex enters the open list at most once per node (opened) and never after it is
            // marked, so openList never holds more than vertexCount entries.
            if (neighbour >= 0 && !marked[neighbour] && !opened[neighbour] && vertAttr[neighbour] == attr)
            {
                openList[openCount++] = neighbour;
                opened[neighbour] = true;
            }
        }
        return vertex;
    }

    // Returns whether a point (already on the shell's surface) is inside the polygon: ray in the
    // shared direction through the point, test it against every edge plane, count how many the ray
    // crosses in front of the point, and check the parity. Used in BuildVertices to detect
    // winding.
    private static bool IsPointInShell(VectorLF3 vertex, List<VectorLF3> polygon,
        VectorLF3[] polyn, double[] polynu, VectorLF3 raydir, double radius, int count)
    {
        int crossings = 0;
        for (int i = 0; i < count; i++)
        {
            // Same crossing test as Pass 1 in Generate. The two must stay in step, or winding
            // samples and kept cells will disagree.
            double rayDistance = -(polyn[i].x * vertex.x + polyn[i].y * vertex.y + polyn[i].z * vertex.z) / polynu[i];
            if (rayDistance >= 0.0)
            {
                VectorLF3 hit = default;
                hit.x = vertex.x + rayDistance * raydir.x;
                hit.y = vertex.y + rayDistance * raydir.y;
                hit.z = vertex.z + rayDistance * raydir.z;
                VectorLF3 hitOnSphere = hit.normalized;
                hitOnSphere.x *= radius;
                hitOnSphere.y *= radius;
                hitOnSphere.z *= radius;
                VectorLF3 toStart = polygon[i] - hitOnSphere;
                VectorLF3 toEnd = polygon[(i + 1) % count] - hitOnSphere;
                double dot = toStart.x * toEnd.x + toStart.y * toEnd.y + toStart.z * toEnd.z;
                if (dot < 0.0 || (dot == 0.0 && toStart.x == 0.0 && toStart.y == 0.0 && toStart.z == 0.0))
                {
                    crossings++;
                }
            }
        }
        return (crossings & 1) == 1;
    }
}
}
