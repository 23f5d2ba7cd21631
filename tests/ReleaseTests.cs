/*
 * Checks that releasing shell geometry nulls verts and mesh on a sphere's earlier shells while
 * leaving the fields regeneration reads unchanged, and that drawing a seen sphere rebuilds them
 * once. Each test builds its shells with FreeGeometryAfterPaste off, so the setup paste releases
 * nothing, then turns it on for the step under test.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DysonShellOptimizer.Tests
{
    public class ReleaseTests : PluginTest
    {
        /// <summary>
        /// Fields that must survive a release. Kept reads them by reflection and copies each
        /// collection into an array, so Assert.Equal compares contents and catches a list cleared
        /// in place.
        /// </summary>
        private static readonly string[] KeptFields = { "id", "layerId", "nodes", "frames", "polygon", "polyn", "polynu" };

        // The kept fields' values, with each collection's contents copied as they are now.
        private static object[] Kept(DysonShell shell) => KeptFields
            .Select(name => AccessTools.Field(typeof(DysonShell), name).GetValue(shell))
            .Select(value => value is IEnumerable items ? items.Cast<object>().ToArray() : value)
            .ToArray();

        [Fact]
        public void PasteReleasesEarlierShellsOnceKeepingWhatRegenerationNeeds()
        {
            DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value = false;
            DysonShell[] shells = Paste(3, out DysonSphere sphere);
            object[][] before = shells.Select(Kept).ToArray();

            // A later paste of nodes and frames only, onto another layer, marks nothing itself.
            DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value = true;
            // The new layer is the target of the second paste, apart from the shells under test.
            DysonSphereLayer other = sphere.AddLayer(5000f, Quaternion.identity, 0.01f);
            Paste(sphere, other, 2, withShells: false);

            Assert.True(FreeGeometry.IsReleased(sphere));
            for (int i = 0; i < shells.Length; i++)
            {
                Assert.Null(shells[i].verts);
                Assert.Null(shells[i].mesh);
                Assert.Equal(before[i], Kept(shells[i]));
            }

            // Once a shell is regenerated, a further paste leaves its verts alone, so the sphere
            // is released only once.
            shells[0].GenerateGeometry();
            Paste(sphere, other, 2, withShells: false);
            Assert.NotNull(shells[0].verts);
        }

        [Fact]
        public void DrawRegeneratesReleasedShellsOnceWhenTheSphereIsSeen()
        {
            DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value = false;
            DysonShell[] shells = Paste(3, out DysonSphere sphere);
            Vector3[][] verts = shells.Select(shell => shell.verts).ToArray();
            FreeGeometry.ReleaseAll(sphere);
            DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value = true;
            DysonSphereSegmentRenderer renderer = new DysonSphereSegmentRenderer(sphere);

            renderer.DrawModels();
            Assert.True(FreeGeometry.IsReleased(sphere));
            Assert.All(shells, shell => Assert.Null(shell.verts));

            // Until this mask is set, DrawModels leaves the shells released.
            sphere.inEditorRenderMaskL = 1;
            renderer.DrawModels();
            Assert.False(FreeGeometry.IsReleased(sphere));
            Assert.Equal(verts, shells.Select(shell => shell.verts));
            // The rebuilt mesh must carry the regenerated verts.
            Assert.All(shells, shell => Assert.Equal(shell.verts, shell.mesh.vertices));

            // Assert.Same after a third draw shows verts are not rebuilt again.
            Vector3[][] regenerated = shells.Select(shell => shell.verts).ToArray();
            renderer.DrawModels();
            Assert.All(Enumerable.Range(0, shells.Length), i => Assert.Same(regenerated[i], shells[i].verts));
        }
    }
}
