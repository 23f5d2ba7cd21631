/*
 * Tests the patched layer paste through PluginTest's Paste helper. Pasted shells must equal a lone
 * regeneration on the parallel, sequential and one-shell-window paths. Timings log per window, and
 * pools hold each piece at its id. A mismatched id is logged and passed on, freeing after paste
 * keeps only the shell outline, and the node buffer gets every node.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DysonShellOptimizer.Tests
{
    public class LayerPasteTests : PluginTest
    {
        [Theory]
        [InlineData(10, 4)] // parallel path
        [InlineData(3, 4)] // sequential path
        [InlineData(10, 1)] // windows of one shell per core
        public void PastedShellsMatchALoneGeneration(int shellCount, int multiplier)
        {
            // Freeing is turned off so the pasted vertex data remains to compare.
            DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value = false;
            DysonShellOptimizerPlugin.GeometryBatchMultiplier.Value = multiplier;
            DysonShell[] shells = Paste(shellCount, out _);

            Assert.Equal(shellCount, shells.Length);
            foreach (DysonShell shell in shells)
            {
                object[] pasted = Geometry(shell);
                Assert.NotNull(shell.mesh);
                // The import builds the polygon from the node positions; generation starts there.
                for (int i = 0; i < shell.nodes.Count; i++)
                {
                    shell.polygon[i] = shell.nodes[i].pos;
                }

                shell.GenerateGeometry();
                // The shell regenerated on its own must give exactly the arrays it got inside the
                // paste.
                Assert.Equal(pasted, Geometry(shell));
            }
        }

        [Fact]
        public void TimingsLogOneLinePerWindowAndOneForThePaste()
        {
            DysonShellOptimizerPlugin.LogTimings.Value = true;
            DysonShellOptimizerPlugin.GeometryBatchMultiplier.Value = 1;
            string log = CaptureConsole(() => Paste(10, out _));

            // Ceiling division with one shell per core per window: 10 shells on 4 cores give (10 +
            // 3) / 4 = 3 windows.
            int windows = (10 + Environment.ProcessorCount - 1) / Environment.ProcessorCount;
            Assert.Equal(windows, log.Split('\n').Count(line => line.Contains("[Geometry] batch layer=1 done=")));
            // The last window reports all ten shells done.
            Assert.Contains("done=10/10 ", log);
            Assert.Contains("[Geometry] paste layer=1 shells=10 parallel=True parse=", log);
        }

        [Fact]
        public void PoolsHoldEachPieceAtItsIdAndPaintingFollowsTheDataVersion()
        {
            DysonSphere sphere = new DysonSphere();
            DysonSphereLayer layer = sphere.AddLayer(4000f, Quaternion.identity, 0.01f);
            DysonShell[] shells = Paste(sphere, layer, 2);

            // Two shells bring 12 nodes with ids 1 to 12, so the next free node slot is 13.
            Assert.Equal(13, layer.nodeCursor);
            Assert.All(Enumerable.Range(1, 12), id => Assert.Equal(id, layer.nodePool[id].id));
            Assert.All(Enumerable.Range(1, 12), id => Assert.Equal(id, layer.framePool[id].id));
            Assert.Equal(new[] { 1, 2 }, shells.Select(shell => shell.id));
            // Painting data comes from the blueprint when the default data version is used.
            Assert.Equal(new byte[] { 37, 74 }, layer.paintingData.Select(color => color.r));

            layer.paintingData = null;
            Paste(sphere, layer, 2, dataVersion: 0);
            // With data version 0 the paste leaves painting data alone, so the cleared value stays
            // null.
            Assert.Null(layer.paintingData);
            // shellCursor - 1 counts the shell slots handed out; 2 means the second paste did not
            // add to the first two shells.
            Assert.Equal(2, layer.shellCursor - 1);
        }

        [Fact]
        public void PresenceIdThatDiffersFromItsSlotIsLoggedAndThrown()
        {
            byte[] data = Example.BlueprintWriter.Write(1, 4000.0);
            // The first node presence id follows the data version and the section header.
            BitConverter.GetBytes(2).CopyTo(data, 16);
            DysonSphere sphere = new DysonSphere();
            DysonSphereLayer layer = sphere.AddLayer(4000f, Quaternion.identity, 0.01f);

            Exception thrown = null;
            string log = CaptureConsole(() => thrown = Record.Exception(() => new DysonBlueprintData(layer.id, data).Import(sphere)));

            // The failure is logged under the plug-in's source and still reaches the caller.
            Assert.Equal("node id doesn't match!", thrown?.Message);
            Assert.Contains("[Error: DysonShellOptimizer] [Geometry] ImportFromBlueprint failed", log);
        }

        [Fact]
        public void FreeGeometryAfterPasteDecidesWhatTheShellsKeep()
        {
            DysonShell[] freed = Paste(3, out DysonSphere freedSphere);
            Assert.All(freed, shell =>
            {
                Assert.Null(shell.verts);
                Assert.Null(shell.mesh);
                Assert.Equal(6, shell.nodes.Count);
                Assert.Equal(6, shell.frames.Count);
                Assert.Equal(6, shell.polygon.Count);
                // polyn survives freeing, while verts and mesh are dropped.
                Assert.NotNull(AccessTools.Field(typeof(DysonShell), "polyn").GetValue(shell));
            });
            Assert.True(FreeGeometry.IsReleased(freedSphere));

            DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value = false;
            DysonShell[] kept = Paste(3, out DysonSphere keptSphere);
            Assert.All(kept, shell => Assert.True(shell.verts.Length > 0 && shell.mesh != null));
            Assert.False(FreeGeometry.IsReleased(keptSphere));
        }

        [Fact]
        public void NodeBufferHoldsThePastedNodesWithOrWithoutBatchUpload()
        {
            Assert.Equal(Enumerable.Range(1, 12), UploadedNodeIds(batchUpload: true));
            Assert.Equal(Enumerable.Range(1, 12), UploadedNodeIds(batchUpload: false));
        }

        private int[] UploadedNodeIds(bool batchUpload)
        {
            DysonShellOptimizerPlugin.BatchNodeBufferUpload.Value = batchUpload;
            Paste(2, out DysonSphere sphere);
            // 64 entries cover the 12 nodes; GetData copies only as many as both arrays hold.
            DysonNodeRData[] uploaded = new DysonNodeRData[64];
            ((ComputeBuffer)AccessTools.Field(typeof(DysonSphere), "nrdBuffer").GetValue(sphere)).GetData(uploaded);
            // Slots never filled hold id 0, which no node has, since ids start at 1.
            return uploaded.Select(data => data.id).Where(id => id != 0).ToArray();
        }
    }
}
