/*
 * Loads the plug-in as the host would, through AddComponent, with a config file that presets two
 * settings. It then checks the settings read and written back, that the plug-in's GUID owns
 * patches on the five game methods, and that destroying the plug-in removes them.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DysonShellOptimizer;
using HarmonyLib;
using Xunit;

// The Harmony patches and the config entries are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DysonShellOptimizer.Tests
{
    public class PluginLoadTests
    {
        /// <summary>
        /// The same path the BaseUnityPlugin stub builds from the plug-in's GUID.
        /// </summary>
        internal static readonly string ConfigPath =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", DysonShellOptimizerPlugin.Guid + ".cfg");

        private static readonly MethodBase[] GameMethods =
        {
            AccessTools.Method(typeof(DysonShell), nameof(DysonShell.GenerateGeometry)),
            AccessTools.Method(typeof(DysonShell), nameof(DysonShell.GenerateModelObjects)),
            AccessTools.Method(typeof(DysonSphereLayer), nameof(DysonSphereLayer.ImportFromBlueprint)),
            AccessTools.Method(typeof(DysonBlueprintData), nameof(DysonBlueprintData.Import)),
            AccessTools.Method(typeof(DysonSphereSegmentRenderer), nameof(DysonSphereSegmentRenderer.DrawModels)),
        };

        [Fact]
        public void LoadBindsTheSettingsFromTheFileAndUnloadRemovesThePatches()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // Only these two keys are preset; the other five must take their defaults.
            File.WriteAllText(ConfigPath, "[General]\nMaxDegreeOfParallelism = 3\nLogTimings = true\n");

            // The assertions follow at once, so loading has to finish inside AddComponent, which
            // calls Awake.
            var plugin = new UnityEngine.GameObject("loader").AddComponent<DysonShellOptimizerPlugin>();
            try
            {
                Assert.Equal(3, DysonShellOptimizerPlugin.MaxDegreeOfParallelism.Value);
                Assert.True(DysonShellOptimizerPlugin.LogTimings.Value);
                Assert.True(DysonShellOptimizerPlugin.Enabled.Value);
                Assert.True(DysonShellOptimizerPlugin.ParallelAcrossShells.Value);
                Assert.True(DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value);
                Assert.Equal(4, DysonShellOptimizerPlugin.GeometryBatchMultiplier.Value);
                Assert.True(DysonShellOptimizerPlugin.BatchNodeBufferUpload.Value);

                string written = File.ReadAllText(ConfigPath);
                foreach (string key in new[] { "Enabled = true", "MaxDegreeOfParallelism = 3", "ParallelAcrossShells = true",
                    "FreeGeometryAfterPaste = true", "GeometryBatchMultiplier = 4", "BatchNodeBufferUpload = true", "LogTimings = true" })
                {
                    // Every setting, preset or default, must be written back; case is ignored for
                    // the written true and false.
                    Assert.Contains(key, written, System.StringComparison.OrdinalIgnoreCase);
                }

                Assert.All(GameMethods, method => Assert.Contains(DysonShellOptimizerPlugin.Guid, Harmony.GetPatchInfo(method).Owners));
            }
            finally
            {
                // Destroying calls OnDestroy through the stub; the file is deleted so later tests
                // start from defaults.
                UnityEngine.Object.Destroy(plugin);
                File.Delete(ConfigPath);
            }

            // GetPatchInfo gives null once a method has no patches, hence the empty fallback.
            Assert.All(GameMethods, method => Assert.DoesNotContain(DysonShellOptimizerPlugin.Guid, Harmony.GetPatchInfo(method)?.Owners ?? Enumerable.Empty<string>()));
        }
    }
}
