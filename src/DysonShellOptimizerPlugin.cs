/*
 * Loads as a BepInEx plugin: Awake binds the settings that the Harmony patch classes read through
 * these static fields, stores the logger, and then applies every Harmony patch found in this
 * assembly. OnDestroy removes those patches again. Because the fields are only assigned in Awake,
 * code that reads them checks for null first.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DysonShellOptimizer
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(LossyCompressionGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class DysonShellOptimizerPlugin : BaseUnityPlugin
    {
        public const string Guid = "lanvetia.dsp.dysonshelloptimizer";
        public const string Name = "DysonShellOptimizer";
        public const string Version = "1.0.1";

        public const string LossyCompressionGuid = "starfi5h.plugin.LossyCompression";

        /// <summary>
        /// Static, so the patch classes can read them without a plugin reference; each stays null
        /// until Awake binds it.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxDegreeOfParallelism;
        internal static ConfigEntry<bool> ParallelAcrossShells;
        internal static ConfigEntry<bool> FreeGeometryAfterPaste;
        internal static ConfigEntry<int> GeometryBatchMultiplier;
        internal static ConfigEntry<bool> BatchNodeBufferUpload;
        internal static ConfigEntry<bool> LogTimings;
        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Replace DysonShell.GenerateGeometry with a parallel implementation. Geometry output is unchanged.");

            MaxDegreeOfParallelism = Config.Bind("General", "MaxDegreeOfParallelism", 0,
                "Worker threads for the parallel loops. 0 uses the CPU core count.");

            ParallelAcrossShells = Config.Bind("General", "ParallelAcrossShells", true,
                "Generate geometry for multiple shells in parallel during blueprint paste. Disable to compare.");

            FreeGeometryAfterPaste = Config.Bind("General", "FreeGeometryAfterPaste", true,
                "Drop vertex data after pasting to release RAM. Models are regenerated when the sphere is viewed.");

            GeometryBatchMultiplier = Config.Bind("General", "GeometryBatchMultiplier", 4,
                "Shells per batch = CPU cores * this value. Smaller batches lower peak memory, larger batches reduce scheduling overhead.");

            BatchNodeBufferUpload = Config.Bind("General", "BatchNodeBufferUpload", true,
                "Upload the dyson node compute buffer once per layer import instead of once per node.");

            LogTimings = Config.Bind("General", "LogTimings", false,
                "Log per-shell geometry generation timings so the speedup can be verified.");

            // The Harmony id is the plugin GUID, which lets UnpatchSelf later remove only the
            // patches made under this id.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(DysonShellOptimizerPlugin).Assembly);

            Logger.LogInfo(Name + " " + Version + " loaded. cores=" + System.Environment.ProcessorCount);
        }

        private void OnDestroy()
        {
            if (_harmony != null)
            {
                // Clearing the field makes a second OnDestroy call do nothing.
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}
