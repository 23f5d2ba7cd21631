/*
 * Frees the per-shell vertex data, mesh and material of a whole sphere after a paste, and rebuilds
 * them when the sphere is drawn again. ReleaseAll walks the live shells that still hold vertices,
 * strips each through Release, marks the sphere in a shared set and then forces a full garbage
 * collection. The draw hook asks IsReleased, and Regenerate takes the sphere out of that set
 * before rebuilding each layer's shells with one rented GeometryCore slot and then their model
 * objects. The set is the only shared state and is locked on every access.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DysonShellOptimizer
{
    // The geometry cache that DysonShell.GenerateGeometry produces.
    //
    // The data is rebuilt from the nodes, frames and polygon on the shell,
    // so it can be handed back after a paste and put back the moment the
    // sphere is rendered again.
    internal static class FreeGeometry
    {
        // Swapped in while SetEmpty runs, so that it works on these shared
        // empty instances instead of the shell's own lists.
        private static readonly List<DysonNode> EmptyNodes = new List<DysonNode>(0);
        private static readonly Dictionary<int, int> EmptyNodeIndexMap = new Dictionary<int, int>(0);
        private static readonly List<DysonFrame> EmptyFrames = new List<DysonFrame>(0);
        private static readonly List<VectorLF3> EmptyPolygon = new List<VectorLF3>(0);

        /// <summary>
        /// Harmony field refs reach the fields named polyn and polynu by name, so Release can save
        /// them before SetEmpty and write them back afterwards.
        /// </summary>
        private static readonly AccessTools.FieldRef<DysonShell, VectorLF3[]> RefPolyn =
            AccessTools.FieldRefAccess<DysonShell, VectorLF3[]>("polyn");

        private static readonly AccessTools.FieldRef<DysonShell, double[]> RefPolynu =
            AccessTools.FieldRefAccess<DysonShell, double[]>("polynu");

        /// <summary>
        /// A sphere is in this set while its shells' geometry has been dropped and not yet rebuilt.
        /// </summary>
        private static readonly HashSet<DysonSphere> Released = new HashSet<DysonSphere>();

        internal static bool IsReleased(DysonSphere sphere)
        {
            if (sphere == null)
            {
                return false;
            }

            lock (Released)
            {
                return Released.Contains(sphere);
            }
        }

        internal static void MarkReleased(DysonSphere sphere)
        {
            if (sphere == null)
            {
                return;
            }

            lock (Released)
            {
                Released.Add(sphere);
            }
        }

        internal static void ReleaseAll(DysonSphere sphere)
        {
            if (sphere == null || sphere.layersIdBased == null)
            {
                return;
            }

            // A sphere that is already released is skipped, so a repeated import does not walk the
            // shells again or force another collection.
            if (IsReleased(sphere))
            {
                return;
            }

            int released = 0;
            // Both loops start at 1, so slot 0 is never visited; a layer or shell whose stored id
            // differs from its index is treated as not live.
            for (int layerId = 1; layerId < sphere.layersIdBased.Length; layerId++)
            {
                DysonSphereLayer layer = sphere.layersIdBased[layerId];
                if (layer == null || layer.id != layerId)
                {
                    continue;
                }

                for (int shellId = 1; shellId < layer.shellCursor; shellId++)
                {
                    DysonShell shell = layer.shellPool[shellId];
                    if (shell == null || shell.id != shellId || shell.verts == null)
                    {
                        continue;
                    }

                    Release(shell);
                    released++;
                }
            }

            // When nothing was freed the sphere is not marked, so the draw hook never tries to
            // regenerate it.
            if (released <= 0)
            {
                return;
            }

            lock (Released)
            {
                Released.Add(sphere);
            }

            // The memory figures only feed the log line. Finalizers run between the two
            // collections so that objects they release are also reclaimed, and
            // GetTotalMemory(true) waits for collection before it reports.
            long before = System.GC.GetTotalMemory(false);
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            long after = System.GC.GetTotalMemory(true);

            DysonShellOptimizerPlugin.Log.LogInfo(
                "[Geometry] released " + released + " shells, managed heap "
                + (before / (1024L * 1024L)) + " MB -> " + (after / (1024L * 1024L)) + " MB");
        }

        // Vertex data only, together with the shell's mesh and material.
        internal static void ReleaseVerticesOnly(DysonShell shell)
        {
            // A shell with null verts is treated as already stripped.
            if (shell == null || shell.verts == null)
            {
                return;
            }

            // nodes/frames/nodeIndexMap/polygon/polyn/polynu are left as they
            // are, so the shell can be regenerated from them.
            shell.verts = null;
            shell.uvs = null;
            shell.uv2s = null;
            shell.vkeys = null;
            shell.indices = null;
            shell.vAdjs = null;
            shell.vertAttr = null;
            shell.vertsq = null;

            // Mesh and material are Unity objects whose native resources are not freed by dropping
            // the reference, so they are destroyed explicitly.
            if (shell.mesh != null)
            {
                Object.Destroy(shell.mesh);
                shell.mesh = null;
            }

            if (shell.material != null)
            {
                Object.Destroy(shell.material);
                shell.material = null;
            }
        }

        internal static void Regenerate(DysonSphere sphere)
        {
            if (sphere == null || sphere.layersIdBased == null)
            {
                return;
            }

            // The sphere is removed under the lock before any work starts, so only one caller
            // rebuilds a given sphere. If generation throws, the sphere stays out of the set and
            // is not retried.
            lock (Released)
            {
                if (!Released.Remove(sphere))
                {
                    return;
                }
            }

            int regenerated = 0;
            for (int layerId = 1; layerId < sphere.layersIdBased.Length; layerId++)
            {
                DysonSphereLayer layer = sphere.layersIdBased[layerId];
                if (layer == null || layer.id != layerId)
                {
                    continue;
                }

                List<DysonShell> shells = new List<DysonShell>();
                for (int shellId = 1; shellId < layer.shellCursor; shellId++)
                {
                    DysonShell shell = layer.shellPool[shellId];
                    // Only shells that were stripped and still have a non-empty polygon to rebuild
                    // from are collected.
                    if (shell != null && shell.id == shellId && shell.verts == null
                        && shell.polygon != null && shell.polygon.Count > 0)
                    {
                        shells.Add(shell);
                    }
                }

                if (shells.Count == 0)
                {
                    continue;
                }

                // One slot serves every shell in the layer and is returned even when Generate
                // throws.
                GeometryCore.Slot slot = GeometryCore.RentSlot();
                try
                {
                    for (int i = 0; i < shells.Count; i++)
                    {
                        GeometryCore.Generate(shells[i], slot);
                    }
                }
                finally
                {
                    GeometryCore.ReturnSlot(slot);
                }

                // Model objects are built only after the vertex data of the whole layer exists.
                for (int i = 0; i < shells.Count; i++)
                {
                    shells[i].GenerateModelObjects();
                    regenerated++;
                }
            }

            if (regenerated > 0)
            {
                DysonShellOptimizerPlugin.Log.LogInfo("[Geometry] regenerated " + regenerated + " shells on demand.");
            }
        }

        /// <summary>
        /// Saves the identity, grid and source fields, lets SetEmpty run against the shared empty
        /// lists, and then writes the saved values back, so SetEmpty only takes away what is not
        /// restored here.
        /// </summary>
        private static void Release(DysonShell shell)
        {
            int layerId = shell.layerId;
            int id = shell.id;
            int protoId = shell.protoId;
            int randSeed = shell.randSeed;
            Color32 color = shell.color;

            int[] nodecps = shell.nodecps;
            int[] vertsqOffset = shell.vertsqOffset;
            int vertexCount = shell.vertexCount;
            int cpPerVertex = shell.cpPerVertex;
            float gridSize = shell.gridSize;
            int gridScale = shell.gridScale;

            List<DysonNode> nodes = shell.nodes;
            Dictionary<int, int> nodeIndexMap = shell.nodeIndexMap;
            List<DysonFrame> frames = shell.frames;
            List<VectorLF3> polygon = shell.polygon;
            VectorLF3[] polyn = RefPolyn(shell);
            double[] polynu = RefPolynu(shell);

            shell.nodes = EmptyNodes;
            shell.nodeIndexMap = EmptyNodeIndexMap;
            shell.frames = EmptyFrames;
            shell.polygon = EmptyPolygon;
            shell.SetEmpty();

            // The id fields must be restored so that the id == shellId checks in ReleaseAll and
            // Regenerate still match a released shell.
            shell.layerId = layerId;
            shell.id = id;
            shell.protoId = protoId;
            shell.randSeed = randSeed;
            shell.color = color;

            shell.nodecps = nodecps;
            shell.vertsqOffset = vertsqOffset;
            shell.vertexCount = vertexCount;
            shell.cpPerVertex = cpPerVertex;
            shell.gridSize = gridSize;
            shell.gridScale = gridScale;

            // The shared empty lists are swapped out again right away; because every released
            // shell passes through them, they have to stay empty.
            shell.nodes = nodes;
            shell.nodeIndexMap = nodeIndexMap;
            shell.frames = frames;
            shell.polygon = polygon;
            RefPolyn(shell) = polyn;
            RefPolynu(shell) = polynu;
        }
    }
}
