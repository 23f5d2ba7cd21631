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
    private const double Sqrt3 = 0.8660254037844386;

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
        VectorLF3 vectorLF = VectorLF3.zero;
        double num = 0.0;
        List<DysonFrame> frames = shell.frames;
        for (int i = 0; i < frames.Count; i++)
        {
            DysonFrame dysonFrame = frames[i];
            float num2 = Vector3.Distance(dysonFrame.nodeA.pos, dysonFrame.nodeB.pos);
            VectorLF3 vectorLF2 = (VectorLF3)(dysonFrame.nodeA.pos + dysonFrame.nodeB.pos) * 0.5;
            vectorLF += vectorLF2 * (double)num2;
            num += num2;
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
        VectorLF3 center = vectorLF / num;
        VectorLF3 vectorLF3 = center.normalized;
        center = vectorLF3 * radius;
        float num3 = 0f;
        for (int k = 0; k < polyCount; k++)
        {
            float num4 = Vector3.Distance(center, polygon[k]);
            if (num4 > num3)
            {
                num3 = num4;
            }
        }
        // Grid scale grows with the radius and is never below 1. Radius 4000 gives 1 + 0.5 → 1;
        // radius 16000 gives 2.83 + 0.5 → 3. With scale 3, gridSize is 240 and cpPerVertex is 18.
        int num5 = (int)(Math.Pow(radius / 4000.0, 0.75) + 0.5);
        if (num5 < 1)
        {
            num5 = 1;
        }
        float num6 = (float)num5 * 80f;
        int num7 = num5 * num5 * 2;
        // Lattice half-extent in cells: the farthest polygon vertex divided by Sqrt3 (the
        // sqrt(3)/2 constant) and by the grid size, plus a margin. Distance 1000 at grid size 80
        // gives 1000 / 0.866 / 80 + 2.5 = 16.9 → 16, so side is 33 and cells is 1089.
        int num8 = (int)((double)num3 / Sqrt3 / (double)num6 + 2.5);
        // When the centre direction lies along up, the cross product vanishes and a fixed z axis
        // is used instead.
        VectorLF3 vectorLF4 = VectorLF3.Cross(vectorLF3, Vector3.up).normalized;
        if (vectorLF4.magnitude < 0.1)
        {
            vectorLF4 = new VectorLF3(0f, 0f, 1f);
        }
        VectorLF3 vectorLF5 = VectorLF3.Cross(vectorLF4, vectorLF3).normalized;
        VectorLF3 raydir = vectorLF4 * RayX + vectorLF5 * RayY;
        VectorLF3 w1axis = vectorLF4 * (0.5 * (double)num6) - vectorLF5 * (Sqrt3 * (double)num6);
        VectorLF3 vectorLF8 = vectorLF4 * (0.5 * (double)num6) + vectorLF5 * (Sqrt3 * (double)num6);
        VectorLF3 w0axis = vectorLF4 * (double)num6;
        VectorLF3 vectorLF9 = vectorLF5 * ((double)num6 * InvSqrt3 * 0.5) - vectorLF4 * ((double)num6 * 0.5);
        VectorLF3 vectorLF10 = vectorLF5 * ((double)num6 * InvSqrt3 * 0.5) + vectorLF4 * ((double)num6 * 0.5);
        VectorLF3 t2axis = vectorLF5 * ((double)num6 / Sqrt3 * 0.5);
        VectorLF3[] array = new VectorLF3[polyCount];
        double[] array2 = new double[polyCount];
        for (int l = 0; l < polyCount; l++)
        {
            VectorLF3 vectorLF11 = polygon[l];
            VectorLF3 vectorLF12 = polygon[(l + 1) % polyCount];
            // Normal of the plane through the origin and edge l's two vertices. polynu holds its
            // dot product with raydir, the denominator of every ray-plane test here and in
            // IsPointInShell.
            array[l] = VectorLF3.Cross(vectorLF11, vectorLF12).normalized;
            array2[l] = array[l].x * raydir.x + array[l].y * raydir.y + array[l].z * raydir.z;
        }
        // Writes the results into the shell's private fields through Harmony field refs.
        RefRadius.Invoke(shell) = radius;
        RefCenter.Invoke(shell) = center;
        RefXAxis.Invoke(shell) = vectorLF4;
        RefYAxis.Invoke(shell) = vectorLF5;
        RefW0Axis.Invoke(shell) = w0axis;
        RefW1Axis.Invoke(shell) = w1axis;
        RefW2Axis.Invoke(shell) = vectorLF8;
        RefT0Axis.Invoke(shell) = t2axis;
        RefT1Axis.Invoke(shell) = vectorLF9;
        RefT2Axis.Invoke(shell) = vectorLF10;
        RefRayDir.Invoke(shell) = raydir;
        RefPolyn.Invoke(shell) = array;
        RefPolynu.Invoke(shell) = array2;
        shell.gridScale = num5;
        shell.gridSize = num6;
        shell.cpPerVertex = num7;
        int side = 2 * num8 + 1;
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
        double halfGrid = (double)num6 * 0.5;
        ParallelOptions opts = new ParallelOptions { MaxDegreeOfParallelism = DegreeOfParallelism };

        // Reset the previous Generate's results (clears don't reallocate)
        Array.Clear(kind, 0, cells);
        Array.Clear(rowCount, 0, side + 1);

        // Pass 1: each thread owns whole rows (indexed by mi) and writes kind/rowCount for its own
        // cells.
        Parallel.For(0, side, opts, mi =>
        {
            int i = mi - num8;
            int rowTotal = 0;
            for (int t = 0; t < side; t++)
            {
                int j = t - num8;
                int side2 = i - j;
                // Drops cells with |i - j| > num8, trimming the square of indices to a hexagon of
                // lattice points.
                if (side2 > num8 || side2 < -num8)
                {
                    continue;
                }
                VectorLF3 spot;
                spot.x = center.x + w0axis.x * i - w1axis.x * j;
                spot.y = center.y + w0axis.y * i - w1axis.y * j;
                spot.z = center.z + w0axis.z * i - w1axis.z * j;
                // Scales the flat lattice point back onto the sphere of the shell radius.
                double value = radius / Math.Sqrt(spot.x * spot.x + spot.y * spot.y + spot.z * spot.z);
                spot.x *= value;
                spot.y *= value;
                spot.z *= value;
                int crossings = 0;
                for (int k = 0; k < polyCount; k++)
                {
                    // Distance along raydir from the cell to edge k's plane through the origin,
                    // found by solving polyn·(spot + t·raydir) = 0. Only hits ahead of the cell (t
                    // >= 0) count. The hit is pushed back onto the sphere and counts when it falls
                    // between the edge's two vertices, where their offsets from it point apart
                    // (negative dot product).
                    double value2 = -(array[k].x * spot.x + array[k].y * spot.y + array[k].z * spot.z) / array2[k];
                    if (value2 >= 0.0)
                    {
                        VectorLF3 value3 = default;
                        value3.x = spot.x + value2 * raydir.x;
                        value3.y = spot.y + value2 * raydir.y;
                        value3.z = spot.z + value2 * raydir.z;
                        VectorLF3 vectorLF23 = new VectorLF3(value3.x, value3.y, value3.z).normalized;
                        vectorLF23.x *= radius;
                        vectorLF23.y *= radius;
                        vectorLF23.z *= radius;
                        VectorLF3 value4 = polygon[k] - vectorLF23;
                        VectorLF3 vectorLF24 = polygon[(k + 1) % polyCount] - vectorLF23;
                        double num25 = value4.x * vectorLF24.x + value4.y * vectorLF24.y + value4.z * vectorLF24.z;
                        // A hit exactly on polygon[k] counts. A hit on the next vertex does not,
                        // because there the product is zero without the first vector being zero.
                        // So a ray through a shared corner is counted once, not twice.
                        if (num25 < 0.0 || (num25 == 0.0 && value4.x == 0.0 && value4.y == 0.0 && value4.z == 0.0))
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
                    VectorLF3 vectorLF26 = polygon[l];
                    VectorLF3 vectorLF27 = array[l];
                    VectorLF3 vectorLF28 = spot - vectorLF26;
                    double num26 = vectorLF27.x * vectorLF28.x + vectorLF27.y * vectorLF28.y + vectorLF27.z * vectorLF28.z;
                    double num27 = Math.Abs(num26);
                    if (num27 > halfGrid)
                    {
                        continue;
                    }
                    VectorLF3 vectorLF29 = polygon[(l + 1) % polyCount];
                    VectorLF3 value5 = spot - vectorLF27 * num26;
                    VectorLF3 vectorLF30 = vectorLF29 - vectorLF26;
                    double magnitude = vectorLF30.magnitude;
                    VectorLF3 vectorLF31 = vectorLF30 / magnitude;
                    VectorLF3 vectorLF32 = value5 - vectorLF26;
                    double num28 = vectorLF31.x * vectorLF32.x + vectorLF31.y * vectorLF32.y + vectorLF31.z * vectorLF32.z;
                    double num29;
                    if (num28 < 0.0)
                    {
                        num29 = vectorLF28.magnitude;
                    }
                    else if (num28 > magnitude)
                    {
                        num29 = (spot - vectorLF29).magnitude;
                    }
                    else
                    {
                        num29 = num27;
                    }
                    if (num29 <= halfGrid)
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
                int i = mi - num8;
                // Three floats per kept cell. This row's first cell goes at its prefix-sum index.
                int item = rowCursor[mi] * 3;
                for (int t = 0; t < side; t++)
                {
                    int cell = mi * side + t;
                    if (kind[cell] == 0)
                    {
                        continue;
                    }
                    int j = t - num8;
                    VectorLF3 spot;
                    spot.x = center.x + w0axis.x * i - w1axis.x * j;
                    spot.y = center.y + w0axis.y * i - w1axis.y * j;
                    spot.z = center.z + w0axis.z * i - w1axis.z * j;
                    double num30 = radius / Math.Sqrt(spot.x * spot.x + spot.y * spot.y + spot.z * spot.z);
                    pos[item] = (float)(spot.x * num30);
                    pos[item + 1] = (float)(spot.y * num30);
                    pos[item + 2] = (float)(spot.z * num30);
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
            int num31 = mi - num8;
            for (int t = 0; t < side; t++)
            {
                int cell = mi * side + t;
                byte num32 = kind[cell];
                if (num32 != 0)
                {
                    int num33 = t - num8;
                    // Packs the lattice coordinates into one key: (i + 10000) in the high 16 bits
                    // and (j + 10000) in the low 16. The offset keeps both fields non-negative, so
                    // neighbouring cells differ by plain integer steps. For example, i = 2 and j =
                    // -1 gives (10002 << 16) | 9999.
                    int key = (num31 + 10000 << 16) | (num33 + 10000);
                    Vector3 vector = new Vector3(pos[item2], pos[item2 + 1], pos[item2 + 2]);
                    item2 += 3;
                    vmap[key] = vector;
                    if (num32 == 2)
                    {
                        outvmap[key] = vector;
                    }
                }
            }
        }
        BuildVertices(shell, slot, polygon, array, array2, raydir,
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
        int num5 = 0;
        foreach (KeyValuePair<int, Vector3> pair in vmap)
        {
            // Vertex indices follow vmap's enumeration order, and ivmap maps each key back to its
            // index.
            ivmap[pair.Key] = num5;
            verts[num5] = pair.Value;
            // uv2.x is 0 for edge cells (kind 2) and 1 for cells inside the polygon. uv2.y later
            // holds the nearest edge index.
            uv2[num5].x = outvmap.ContainsKey(pair.Key) ? 0f : 1f;
            vkeys[num5] = pair.Key;
            indices[num5] = num5;
            num5++;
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
            double radius2 = radius * 2.0;
            int num11 = -1;
            VectorLF3 vectorLF2 = verts[i];
            for (int j = 0; j < polyCount; j++)
            {
                VectorLF3 vectorLF3 = polygon[j];
                VectorLF3 vectorLF4 = polygon[(j + 1) % polyCount];
                VectorLF3 vectorLF5 = polyn[j];
                VectorLF3 vectorLF6 = vectorLF2 - vectorLF3;
                double num12 = vectorLF5.x * vectorLF6.x + vectorLF5.y * vectorLF6.y + vectorLF5.z * vectorLF6.z;
                VectorLF3 vectorLF7 = vectorLF2 - vectorLF5 * num12;
                VectorLF3 vectorLF8 = vectorLF2 - vectorLF4;
                double num13 = vectorLF5.x * vectorLF8.x + vectorLF5.y * vectorLF8.y + vectorLF5.z * vectorLF8.z;
                VectorLF3 vectorLF9 = vectorLF4 - vectorLF3;
                double magnitude = vectorLF9.magnitude;
                VectorLF3 vectorLF10 = vectorLF9 / magnitude;
                VectorLF3 vectorLF11 = vectorLF7 - vectorLF3;
                double num14 = vectorLF10.x * vectorLF11.x + vectorLF10.y * vectorLF11.y + vectorLF10.z * vectorLF11.z;
                double num15;
                if (num14 < 0.0)
                {
                    num15 = (vectorLF2 - vectorLF3).magnitude;
                    // Subtracting a thousandth of the plane distance breaks ties. At a corner
                    // shared by two edges, where the vertex distance is equal, the edge whose
                    // plane the point is farther from scores lower and wins.
                    num15 -= Math.Abs(num12) * 0.001;
                }
                else if (num14 > magnitude)
                {
                    num15 = (vectorLF2 - vectorLF4).magnitude;
                    num15 -= Math.Abs(num13) * 0.001;
                }
                else
                {
                    num15 = Math.Abs(num12);
                    num15 -= Math.Abs(num12) * 0.001;
                }
                if (num15 < radius2)
                {
                    radius2 = num15;
                    num11 = j;
                }
            }
            bestEdge[i] = num11;
        });
        int num8 = 0;
        int num9 = 0;
        for (int k = 0; k < vertexCount; k++)
        {
            uv2[k].y = bestEdge[k];

            // Winding sample: for vertices inside the polygon (IsPointInShell), tally on which side
            // of its nearest edge's plane each one lies (num8/num9). If the positive side
            // dominates, the shell is wound clockwise. Sampling stops once num8 + num9 reaches 49.
            if (num8 + num9 >= 49) continue;
            VectorLF3 vectorLF2 = verts[k];
            if (!IsPointInShell(vectorLF2, polygon, polyn, polynu, raydir, radius, polyCount))
                continue;
            int num3 = bestEdge[k];
            if (num3 < 0) continue;
            VectorLF3 vectorLF = vectorLF2 - polygon[num3];
            double num2 = vectorLF.x * polyn[num3].x + vectorLF.y * polyn[num3].y + vectorLF.z * polyn[num3].z;
            // Points within 0.1 of the plane count for neither side.
            if (num2 > 0.1) num8++;
            else if (num2 < -0.1) num9++;
        }
        // A tie counts as not clockwise.
        RefClockwise.Invoke(shell) = num8 > num9;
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
            Vector3 vector2 = verts[i];
            double num6 = double.MaxValue;
            int num51 = 0;
            int num7 = 0;

            // Each node's score adds its cyclic index distance from a fixed per-vertex index.
            int num4 = i + 479001600;

            for (int j = 0; j < nodeCount; j++)
            {
                // With 6 nodes, wrap is 3. If (i + 479001600) % 6 is 1 and j is 5, then |1 - 5| =
                // 4 exceeds 3, so the cyclic distance is 6 - 4 = 2.
                int num10 = num4 % nodeCount - j;
                if (num10 < 0)
                {
                    num10 = -num10;
                }
                if (num10 > wrap)
                {
                    num10 = nodeCount - num10;
                }
                double value = (vector2 - shell.nodes[j].pos).sqrMagnitude + (double)num10;
                if (value < num6)
                {
                    num6 = value;
                    // vertAttr holds the node id, while perNode is indexed by the node's list
                    // position j. The ordering pass relies on both.
                    num51 = shell.nodes[j].id;
                    num7 = j;
                }
            }
            vertAttr[i] = num51;
            // Parallel threads share perNode, hence the atomic increment.
            Interlocked.Increment(ref perNode[num7]);
        });
        int[] array6 = new int[nodeCount + 1];

        for (int i = 0; i <= nodeCount; i++)
        {
            array6[i] = perNode[i];
        }
        int total = 0;
        for (int i = 0; i < array6.Length; i++)
        {
            total += array6[i];
        }
        // Turns per-node counts into start offsets. Afterwards array6[l] is the sum of the counts
        // for the nodes before l, and array6[nodeCount] is vertexCount. The loop runs downward
        // because each step reads array6[l - 1] before that entry is overwritten. Counts 4, 2, 3
        // give 0, 4, 6, 9.
        for (int l = array6.Length - 1; l >= 0; l--)
        {
            array6[l] = total;
            if (l > 0)
            {
                total -= array6[l - 1];
            }
        }
        short[] array7 = new short[vertexCount];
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
            Vector3 vector3 = shell.nodes[mi].pos;
            int num52 = shell.nodes[mi].id;
            float num12 = float.MaxValue;
            int num13 = -1;
            // The seed is the node's own vertex nearest the node that has at least one neighbour.
            for (int i3 = 0; i3 < vertexCount; i3++)
            {
                if (vertAttr[i3] == num52)
                {
                    bool flag4 = vadjs[i3 * 6] >= 0 || vadjs[i3 * 6 + 1] >= 0 || vadjs[i3 * 6 + 2] >= 0 || vadjs[i3 * 6 + 3] >= 0 || vadjs[i3 * 6 + 4] >= 0 || vadjs[i3 * 6 + 5] >= 0;
                    if (flag4)
                    {
                        float sqrMagnitude = (verts[i3] - vector3).sqrMagnitude;
                        if (sqrMagnitude < num12)
                        {
                            num12 = sqrMagnitude;
                            num13 = i3;
                        }
                    }
                }
            }
            if (num13 >= 0 && !opened[num13])
            {
                openList[openCount++] = num13;
                opened[num13] = true;
            }
            int num14 = array6[mi];
            int num15 = array6[mi + 1];
            int num16 = num15 - num14;
            double num17 = 0.0;
            bool flag5 = false;
            // Runs at least once. For a node with no vertices the seed stays -1, the open list is
            // empty, and the first call returns -1.
            do
            {
                int num18 = TraverseRandomVertex(num52, ref startSeed, openList, opened, marked, vertAttr, vadjs, ref openCount);
                if (num18 < 0)
                {
                    flag5 = true;
                    break;
                }
                array7[num14++] = (short)num18;
                num17 += 1.0;
                uv1[num18].x = mi;
                // uv1.y is the running fraction of the node's vertices emitted so far: with 4
                // vertices it is 0.25, 0.5, 0.75, 1.
                uv1[num18].y = (float)(num17 / (double)num16);
            }
            while (num14 != num15);
            if (!flag5)
            {
                openCount = 0;
            }
            // Vertices of this node that can't be reached from the seed through same-node
            // neighbours fill the rest of its run.
            if (num14 < num15)
            {
                for (int i3 = 0; i3 < vertexCount; i3++)
                {
                    if (num14 >= num15)
                    {
                        break;
                    }
                    if (vertAttr[i3] == num52 && !marked[i3])
                    {
                        array7[num14++] = (short)i3;
                        num17 += 1.0;
                        uv1[i3].x = mi;
                        uv1[i3].y = (float)(num17 / (double)num16);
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
        shell.vertsq = array7;
        shell.vertsqOffset = array6;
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
        int value = RandomTable.Integer(ref seed, openCount);
        int num = openList[value];
        opened[num] = false;
        if (value < openCount - 1)
        {
            // Removal shifts the tail down, which keeps the remaining entries in insertion order.
            // A swap-remove would change which vertex a given random draw picks.
            Array.Copy(openList, value + 1, openList, value, openCount - value - 1);
        }
        openCount--;
        marked[num] = true;
        for (int j = 0; j < 6; j++)
        {
            int num2 = vAdjs[num * 6 + j];
            // A vertex enters the open list at most once per node (opened) and never after it is
            // marked, so openList never holds more than vertexCount entries.
            if (num2 >= 0 && !marked[num2] && !opened[num2] && vertAttr[num2] == attr)
            {
                openList[openCount++] = num2;
                opened[num2] = true;
            }
        }
        return num;
    }

    // Returns whether a point (already on the shell's surface) is inside the polygon: ray in the
    // shared direction through the point, test it against every edge plane, count how many the ray
    // crosses in front of the point, and check the parity. Used in BuildVertices to detect
    // winding.
    private static bool IsPointInShell(VectorLF3 vertex, List<VectorLF3> polygon,
        VectorLF3[] polyn, double[] polynu, VectorLF3 raydir, double radius, int count)
    {
        int num3 = 0;
        for (int i = 0; i < count; i++)
        {
            // Same crossing test as Pass 1 in Generate. The two must stay in step, or winding
            // samples and kept cells will disagree.
            double num = -(polyn[i].x * vertex.x + polyn[i].y * vertex.y + polyn[i].z * vertex.z) / polynu[i];
            if (num >= 0.0)
            {
                VectorLF3 vectorLF = default;
                vectorLF.x = vertex.x + num * raydir.x;
                vectorLF.y = vertex.y + num * raydir.y;
                vectorLF.z = vertex.z + num * raydir.z;
                VectorLF3 vectorLF2 = new VectorLF3(vectorLF.x, vectorLF.y, vectorLF.z).normalized;
                vectorLF2.x *= radius;
                vectorLF2.y *= radius;
                vectorLF2.z *= radius;
                VectorLF3 vectorLF3 = polygon[i] - vectorLF2;
                VectorLF3 vectorLF4 = polygon[(i + 1) % count] - vectorLF2;
                double num2 = vectorLF3.x * vectorLF4.x + vectorLF3.y * vectorLF4.y + vectorLF3.z * vectorLF4.z;
                if (num2 < 0.0 || (num2 == 0.0 && vectorLF3.x == 0.0 && vectorLF3.y == 0.0 && vectorLF3.z == 0.0))
                {
                    num3++;
                }
            }
        }
        return (num3 & 1) == 1;
    }
}
}
