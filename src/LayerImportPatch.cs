/*
 * Replaces the game's layer blueprint import with a Harmony prefix that, while the plugin is
 * enabled, reads the whole stream itself and skips the game's method. Nodes, frames and shells are
 * read in the exact order the blueprint stores them, and every shell is collected into a list
 * while GeometryCore.BatchImporting is set. Once reading is finished, the node render pool is
 * uploaded, and the shells are then built in windows. Each window runs GeometryCore.Generate, then
 * GenerateModelObjects on the calling thread, then an optional vertex release. The import ends
 * with the same node and rotation recalculations the game performs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DysonShellOptimizer
{
    /// <summary>
    /// DysonSphereLayer.ImportFromBlueprint, reimplemented.
    ///
    /// Nodes, frames and shells are read exactly as the vanilla method reads them.
    /// Only the shell work afterwards is scheduled differently:
    ///   * shells are processed in windows of ProcessorCount * GeometryBatchMultiplier;
    ///     within a window GeometryCore.Generate runs in parallel (or sequentially for
    ///     small layers), then GenerateModelObjects runs for that window on the main
    ///     thread.
    ///   * the node buffer is uploaded once, in one SetData call, after parsing.
    ///
    /// BatchImporting is held while the shells are read.
    /// </summary>
    [HarmonyPatch]
    internal static class LayerImportPatch
    {
        // Private fields of DysonSphereLayer, reached the way the game reaches them.
        private static readonly AccessTools.FieldRef<DysonSphereLayer, int> RefNodeCursor = AccessTools.FieldRefAccess<DysonSphereLayer, int>("nodeCursor");
        private static readonly AccessTools.FieldRef<DysonSphereLayer, int> RefNodeRecycleCursor = AccessTools.FieldRefAccess<DysonSphereLayer, int>("nodeRecycleCursor");
        private static readonly AccessTools.FieldRef<DysonSphereLayer, int> RefFrameCursor = AccessTools.FieldRefAccess<DysonSphereLayer, int>("frameCursor");
        private static readonly AccessTools.FieldRef<DysonSphereLayer, int> RefFrameRecycleCursor = AccessTools.FieldRefAccess<DysonSphereLayer, int>("frameRecycleCursor");
        private static readonly AccessTools.FieldRef<DysonSphereLayer, int> RefShellCursor = AccessTools.FieldRefAccess<DysonSphereLayer, int>("shellCursor");
        private static readonly AccessTools.FieldRef<DysonSphereLayer, int> RefShellRecycleCursor = AccessTools.FieldRefAccess<DysonSphereLayer, int>("shellRecycleCursor");
        /// <summary>
        /// The capacity setters are private, so each is called through reflection with the capacity
        /// boxed into an object array.
        /// </summary>
        private static readonly MethodInfo SetNodeCapacity = AccessTools.Method(typeof(DysonSphereLayer), "SetNodeCapacity");
        private static readonly MethodInfo SetFrameCapacity = AccessTools.Method(typeof(DysonSphereLayer), "SetFrameCapacity");
        private static readonly MethodInfo SetShellCapacity = AccessTools.Method(typeof(DysonSphereLayer), "SetShellCapacity");
        /// <summary>
        /// These two fields are read only by FlushNodeBuffer, which pushes the whole pool to the
        /// buffer in one call.
        /// </summary>
        private static readonly AccessTools.FieldRef<DysonSphere, DysonNodeRData[]> RefPool = AccessTools.FieldRefAccess<DysonSphere, DysonNodeRData[]>("nrdPool");
        private static readonly AccessTools.FieldRef<DysonSphere, ComputeBuffer> RefBuffer = AccessTools.FieldRefAccess<DysonSphere, ComputeBuffer>("nrdBuffer");

        /// <summary>
        /// Returning false skips DysonSphereLayer.ImportFromBlueprint, and returning true lets it
        /// run unchanged.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(DysonSphereLayer), nameof(DysonSphereLayer.ImportFromBlueprint))]
        private static bool ImportFromBlueprint_Prefix(DysonSphereLayer __instance, System.IO.BinaryReader r, DysonSphere sphere)
        {
            if (!DysonShellOptimizerPlugin.Enabled.Value) return true;  // run the vanilla method
            try
            {
                Import(__instance, r, sphere);
                return false;                                           // we did it
            }
            catch (Exception e)
            {
                // Never swallow an error: log it and rethrow so the caller sees it.
                DysonShellOptimizerPlugin.Log.LogError("[Geometry] ImportFromBlueprint failed: " + e);
                // Because the prefix throws, the original method does not run either, and the
                // reader is left at whatever position the failure was hit.
                throw;
            }
        }

        /// <summary>
        /// Reads from r in a fixed order: version, then nodes, frames and shells, each with its
        /// capacity, two cursors, id-checked records and recycle list, then optional painting data.
        /// Any change to this order misaligns every later read.
        /// </summary>
        private static void Import(DysonSphereLayer layer, System.IO.BinaryReader r, DysonSphere sphere)
        {
            var clock = Stopwatch.StartNew();
            // The version is needed only at the end, where it decides whether painting data
            // follows the shell section.
            int dataVersion = r.ReadInt32();

            layer.ResetNew();

            // ---------------- nodes (same as vanilla) ----------------
            PerformanceMonitor.BeginData(ESaveDataEntry.DysonSphere_Nodes);
            int capacity = r.ReadInt32();
            SetNodeCapacity.Invoke(layer, new object[] { capacity });
            // Each cursor is written straight into the private field, so the loop bound
            // layer.nodeCursor below reads the value just stored.
            RefNodeCursor(layer) = r.ReadInt32();
            RefNodeRecycleCursor(layer) = r.ReadInt32();
            // Ids start at 1, so slot 0 is never read. Every slot is preceded by a presence int: 0
            // means the slot is empty, and any other value must equal the index. For example, with
            // a cursor of 4 and presences 1, 0, 3, nodes are stored at 1 and 3, and slot 2 is left
            // untouched.
            for (int i = 1; i < layer.nodeCursor; i++)
            {
                int presence = r.ReadInt32();
                if (presence == 0) continue;
                if (presence != i) throw new Exception("node id doesn't match!");
                DysonNode node = new DysonNode();
                node.ImportAsBlueprint(r, sphere, layer.id);
                // This second check tests the id stored inside the node record itself, not the
                // presence marker.
                if (node.id != i) throw new Exception("node id doesn't match!");
                layer.nodePool[i] = node;
                // Without the batch upload each node is uploaded as it is added.
                sphere.AddDysonNodeRData(layer.nodePool[i], DysonShellOptimizerPlugin.BatchNodeBufferUpload == null || !DysonShellOptimizerPlugin.BatchNodeBufferUpload.Value);
            }
            // The recycle list holds exactly nodeRecycleCursor ints, filled from index 0.
            for (int i = 0; i < layer.nodeRecycleCursor; i++)
                layer.nodeRecycle[i] = r.ReadInt32();
            PerformanceMonitor.EndData(ESaveDataEntry.DysonSphere_Nodes);

            // ---------------- frames (same as vanilla) ----------------
            PerformanceMonitor.BeginData(ESaveDataEntry.DysonSphere_Frames);
            capacity = r.ReadInt32();
            SetFrameCapacity.Invoke(layer, new object[] { capacity });
            RefFrameCursor(layer) = r.ReadInt32();
            RefFrameRecycleCursor(layer) = r.ReadInt32();
            // Frames use the same presence and id scheme as nodes and are read only after every
            // node is in place.
            for (int i = 1; i < layer.frameCursor; i++)
            {
                int presence = r.ReadInt32();
                if (presence == 0) continue;
                if (presence != i) throw new Exception("frame id doesn't match!");
                DysonFrame frame = new DysonFrame();
                frame.ImportFromBlueprint(r, sphere, layer.id);
                if (frame.id != i) throw new Exception("frame id doesn't match!");
                layer.framePool[i] = frame;
            }
            for (int i = 0; i < layer.frameRecycleCursor; i++)
                layer.frameRecycle[i] = r.ReadInt32();
            PerformanceMonitor.EndData(ESaveDataEntry.DysonSphere_Frames);

            // ---------------- shells: the optimised path ----------------
            PerformanceMonitor.BeginData(ESaveDataEntry.DysonSphere_Shells);
            capacity = r.ReadInt32();
            SetShellCapacity.Invoke(layer, new object[] { capacity });
            RefShellCursor(layer) = r.ReadInt32();
            RefShellRecycleCursor(layer) = r.ReadInt32();

            // The list keeps shells in ascending id order, and the window offsets below index into
            // this list, not into shellPool.
            var shells = new List<DysonShell>();

            // BatchImporting is held while every shell is read.
            GeometryCore.BatchImporting = true;
            // The finally block clears the flag even when an id check throws, and that exception
            // then reaches the prefix's catch.
            try
            {
                for (int i = 1; i < layer.shellCursor; i++)
                {
                    int presence = r.ReadInt32();
                    if (presence == 0) continue;
                    if (presence != i) throw new Exception("shell id doesn't match!");
                    DysonShell shell = new DysonShell(layer);
                    shell.ImportFromBlueprint(r, sphere, layer.id);
                    if (shell.id != i) throw new Exception("shell id doesn't match!");
                    layer.shellPool[i] = shell;
                    shells.Add(shell);
                }
            }
            finally
            {
                GeometryCore.BatchImporting = false;
            }
            // The shell recycle list is read after the flag has been cleared.
            for (int i = 0; i < layer.shellRecycleCursor; i++)
                layer.shellRecycle[i] = r.ReadInt32();

            // A version 0 stream ends after the shell recycle list. Later versions add the grid
            // mode, a flag, and then a count followed by that many 4-byte colours.
            if (dataVersion >= 1)
            {
                layer.paintingGridMode = r.ReadInt32();
                if (r.ReadBoolean())
                {
                    int count = r.ReadInt32();
                    var paint = new Color32[count];
                    for (int i = 0; i < count; i++)
                        paint[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                    layer.SetPaintingData(paint);
                }
            }
            PerformanceMonitor.EndData(ESaveDataEntry.DysonSphere_Shells);

            // The parse time covers reading only, not the buffer flush or any geometry work.
            long parseMs = clock.ElapsedMilliseconds;

            // The flush runs after every node has been added, so one upload covers the whole pool.
            FlushNodeBuffer(sphere);

            // Per window: geometry (parallel) -> model (main thread) -> free vertices.
            // CPU time is tracked per phase.
            long geomMs = 0;
            long modelMs = 0;
            long freeMs = 0;
            // An unbound option counts as off, just as in the node upload choice above.
            bool freeGeometry = DysonShellOptimizerPlugin.FreeGeometryAfterPaste != null
                                && DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value;
            if (shells.Count > 0)
            {
                // Defaults to 4 when unbound and is clamped to at least 1. With 8 processors and a
                // multiplier of 4, the window is 32, so 70 shells run as windows 0–32, 32–64 and
                // 64–70.
                int multiplier = DysonShellOptimizerPlugin.GeometryBatchMultiplier == null
                    ? 4
                    : Math.Max(1, DysonShellOptimizerPlugin.GeometryBatchMultiplier.Value);
                int window = Math.Max(1, Environment.ProcessorCount * multiplier);
                // Layers with fewer than 8 shells always take the sequential path.
                bool parallel = DysonShellOptimizerPlugin.ParallelAcrossShells.Value && shells.Count >= 8;
                // Since window is at least ProcessorCount, this caps the workers at
                // ProcessorCount.
                var shellOptions = new ParallelOptions { MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, Math.Max(1, window)) };
                double tickToMs = 1000.0 / Stopwatch.Frequency;

                int start = 0;
                while (start < shells.Count)
                {
                    // The last window is clamped to the list end, so count can be smaller than
                    // window.
                    int end = Math.Min(shells.Count, start + window);
                    int count = end - start;

                    var generateStart = Stopwatch.GetTimestamp();
                    if (parallel)
                    {
                        // Each worker rents its own GeometryCore slot.
                        Parallel.For(0, count, shellOptions, offset =>
                        {
                            var slot = GeometryCore.RentSlot();
                            try { GeometryCore.Generate(shells[start + offset], slot); }
                            finally { GeometryCore.ReturnSlot(slot); }
                        });
                    }
                    else
                    {
                        // The sequential path reuses one slot for the whole window.
                        var slot = GeometryCore.RentSlot();
                        try
                        {
                            for (int offset = 0; offset < count; offset++)
                                GeometryCore.Generate(shells[start + offset], slot);
                        }
                        finally { GeometryCore.ReturnSlot(slot); }
                    }
                    var modelStart = Stopwatch.GetTimestamp();
                    // This is wall-clock time for the window's geometry, not the sum of worker
                    // times.
                    long geomTicks = modelStart - generateStart;
                    geomMs += (long)Math.Round(geomTicks * tickToMs);

                    // Main-thread model assembly for this window.
                    for (int offset = 0; offset < count; offset++)
                        shells[start + offset].GenerateModelObjects();
                    var freeStart = Stopwatch.GetTimestamp();
                    long modelTicks = freeStart - modelStart;
                    modelMs += (long)Math.Round(modelTicks * tickToMs);

                    // Release the CPU-side vertex copies of this window.
                    if (freeGeometry)
                    {
                        for (int offset = 0; offset < count; offset++)
                            FreeGeometry.ReleaseVerticesOnly(shells[start + offset]);
                    }
                    long freeTicks = Stopwatch.GetTimestamp() - freeStart;
                    freeMs += (long)Math.Round(freeTicks * tickToMs);

                    // Logs each window's timings and the managed heap size in megabytes.
                    if (DysonShellOptimizerPlugin.LogTimings.Value)
                        DysonShellOptimizerPlugin.Log.LogInfo($"[Geometry] batch layer={layer.id} done={start + count}/{shells.Count} gen={(long)Math.Round(geomTicks * tickToMs)} model={(long)Math.Round(modelTicks * tickToMs)} heap={GC.GetTotalMemory(false) / (1024 * 1024)} MB");

                    start = end;
                }

                // Called once after all windows, and only when shells exist and freeing is on.
                if (freeGeometry) FreeGeometry.MarkReleased(sphere);
            }

            // Same recalculations the vanilla method does at the end.
            for (int i = 1; i < layer.nodeCursor; i++)
            {
                if (layer.nodePool[i] != null && layer.nodePool[i].id == i)
                {
                    layer.nodePool[i].RecalcSpReq();
                    layer.nodePool[i].RecalcCpReq();
                }
            }
            layer.currentRotation = layer.orbitRotation * Quaternion.Euler(0f, -layer.currentAngle, 0f);
            // The next rotation is advanced by orbitAngularSpeed over 1/60 of a second.
            layer.nextRotation = layer.orbitRotation * Quaternion.Euler(0f, -layer.currentAngle - layer.orbitAngularSpeed * 0.016666668f, 0f);

            // A failed count check is logged but does not throw, so the imported layer is kept.
            if (!layer.CheckLayerNodeCount()) Debug.LogError("Blueprint data corrupted");

            if (DysonShellOptimizerPlugin.LogTimings.Value)
                DysonShellOptimizerPlugin.Log.LogInfo($"[Geometry] paste layer={layer.id} shells={shells.Count} parallel={DysonShellOptimizerPlugin.ParallelAcrossShells.Value && shells.Count >= 8} parse={parseMs} geom={geomMs} model={modelMs} free={freeMs} cpu={CpuShare(geomMs, modelMs)} total={clock.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Treats geometry time as if it used every core and model time as using one. With geometry
        /// at 100 ms, model at 300 ms and 8 cores, useful is 800 + 300 = 1100 and available is 400
        /// × 8 = 3200, giving "34.4%". Returns "n/a" when both times are zero.
        /// </summary>
        private static string CpuShare(long geometryMs, long modelMs)
        {
            long attributed = geometryMs + modelMs;
            if (attributed <= 0) return "n/a";
            double useful = (geometryMs * Environment.ProcessorCount) + modelMs;
            double available = attributed * Environment.ProcessorCount;
            return (useful / available).ToString("0.0%");
        }

        private static void FlushNodeBuffer(DysonSphere sphere)
        {
            // When disabled or unbound, each node was already uploaded as it was added.
            if (DysonShellOptimizerPlugin.BatchNodeBufferUpload == null ||
                !DysonShellOptimizerPlugin.BatchNodeBufferUpload.Value)
            {
                return;
            }

            // A failed upload is logged as a warning and not rethrown, so the import still
            // finishes.
            try
            {
                var buffer = RefBuffer(sphere);
                var pool = RefPool(sphere);
                // The upload is skipped when either the buffer or the pool is null.
                if (buffer != null && pool != null) buffer.SetData(pool);
            }
            catch (Exception ex)
            {
                DysonShellOptimizerPlugin.Log.LogWarning("[Geometry] node buffer flush failed: " + ex.Message);
            }
        }
    }
}
