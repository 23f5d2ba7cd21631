/*
 * Tests the patched GenerateGeometry on shells that PluginTest pastes and frees: grid settings,
 * vertices on the sphere, per-node runs of vertices, the inside flag in uv2s, equal output for one
 * or all worker threads, and no change for empty input or a disabled plug-in.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DysonShellOptimizer.Tests
{
    public class GeometryTests : PluginTest
    {
        // A pasted shell that was freed afterwards: nodes, frames and polygon, no vertex data.
        private static DysonShell FreedShell() => Paste(1, out _)[0];

        [Fact]
        public void GenerateGeometryBuildsTheShellOnItsSphereInOneRunPerNode()
        {
            DysonShell shell = FreedShell();
            shell.GenerateGeometry();

            Assert.Equal((1, 80f, 2), (shell.gridScale, shell.gridSize, shell.cpPerVertex));
            // Vertices must lie within 0.01 of the first polygon point's radius, so every vertex
            // sits on the sphere the shell's nodes lie on.
            double radius = shell.polygon[0].magnitude;
            Assert.All(shell.verts, v => Assert.InRange(((VectorLF3)v).magnitude, radius - 0.01, radius + 0.01));

            int nodeCount = shell.nodes.Count;
            // vertsqOffset holds nodeCount + 1 bounds: run j spans offset[j] up to offset[j + 1],
            // starting at 0 and ending at vertexCount, and vertsq must be a permutation of all
            // vertex indices, each tagged with its run's node id.
            Assert.Equal(0, shell.vertsqOffset[0]);
            Assert.Equal(shell.vertexCount, shell.vertsqOffset[nodeCount]);
            Assert.Equal(Enumerable.Range(0, shell.vertexCount), shell.vertsq.Select(v => (int)v).OrderBy(v => v));
            for (int j = 0; j < nodeCount; j++)
            {
                for (int k = shell.vertsqOffset[j]; k < shell.vertsqOffset[j + 1]; k++)
                {
                    Assert.Equal(shell.nodes[j].id, shell.vertAttr[shell.vertsq[k]]);
                }
            }

            // Inside the (convex) polygon a vertex lies on the centre's side of every edge plane.
            List<VectorLF3> polygon = shell.polygon;
            // The sum, not the mean, is enough: scaling by a positive number does not change the
            // sign of a dot product.
            VectorLF3 centre = polygon.Aggregate(VectorLF3.zero, (sum, p) => sum + p);
            bool Inside(VectorLF3 v) => Enumerable.Range(0, polygon.Count).All(l =>
            {
                VectorLF3 n = VectorLF3.Cross(polygon[l], polygon[(l + 1) % polygon.Count]);
                // A positive product puts v on the centre's side of the plane through the origin
                // and edge l; a vertex on the plane gives 0 and counts as outside.
                return Dot(n, v) * Dot(n, centre) > 0;
            });
            Assert.Contains(0f, shell.uv2s.Select(uv => uv.x));
            Assert.Contains(1f, shell.uv2s.Select(uv => uv.x));
            for (int i = 0; i < shell.vertexCount; i++)
            {
                Assert.Equal(Inside(shell.verts[i]) ? 1f : 0f, shell.uv2s[i].x);
            }
        }

        [Fact]
        public void OneWorkerThreadGivesTheSameGeometryAsAll()
        {
            // Two shells from the same blueprint, generated the same number of times: each
            // generation rescales the polygon in place, so the inputs match only then.
            DysonShell single = FreedShell();
            DysonShell all = FreedShell();
            DysonShellOptimizerPlugin.MaxDegreeOfParallelism.Value = 1;
            single.GenerateGeometry();
            DysonShellOptimizerPlugin.MaxDegreeOfParallelism.Value = 0;
            all.GenerateGeometry();

            Assert.Equal(Geometry(single), Geometry(all));
        }

        [Fact]
        public void DisabledOrEmptyPolygonLeavesTheShellUntouched()
        {
            DysonShell empty = new DysonShell(null);
            empty.GenerateGeometry();
            Assert.Null(empty.verts);
            Assert.Null(AccessTools.Field(typeof(DysonShell), "polyn").GetValue(empty));

            DysonShell shell = FreedShell();
            // The stub's own GenerateGeometry is empty, so with the plug-in off nothing refills
            // the verts the paste freed.
            DysonShellOptimizerPlugin.Enabled.Value = false;
            shell.GenerateGeometry();
            Assert.Null(shell.verts);
        }

        [Fact]
        public void ShellsGeneratedWithOneSlotKeepTheirOwnNodeAttributes()
        {
            DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value = false;
            DysonShell[] shells = Paste(2, out _);

            foreach (DysonShell shell in shells)
            {
                Assert.Equal(shell.vertexCount, shell.vertAttr.Length);
                // Each vertex attribute must be a node id of its own shell, not of the other shell
                // generated alongside it.
                Assert.All(shell.vertAttr, attr => Assert.Contains(attr, shell.nodes.Select(node => node.id)));
            }
        }

        private static double Dot(VectorLF3 a, VectorLF3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    }
}
