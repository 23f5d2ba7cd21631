using HarmonyLib;

namespace DysonShellOptimizer
{
    [HarmonyPatch]
    internal static class GenerateGeometryPatch
    {
        // Returning false skips the original method, which is how the data
        // generation is replaced.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(DysonShell), nameof(DysonShell.GenerateGeometry))]
        private static bool GenerateGeometry_Prefix(DysonShell __instance)
        {
            // With the setting off or not yet bound, returning true lets the game's own method
            // run.
            if (DysonShellOptimizerPlugin.Enabled == null || !DysonShellOptimizerPlugin.Enabled.Value)
            {
                return true;
            }

            // While a batch import is running, the batch generates the data
            // itself, so the single-shell call is skipped.
            if (GeometryCore.BatchImporting)
            {
                return false;
            }

            try
            {
                // The slot goes back in finally, even when Generate throws.
                GeometryCore.Slot slot = GeometryCore.RentSlot();
                try
                {
                    GeometryCore.Generate(__instance, slot);
                }
                finally
                {
                    GeometryCore.ReturnSlot(slot);
                }
            }
            catch (System.Exception exception)
            {
                DysonShellOptimizerPlugin.Log.LogError("[Geometry] shell=" + (__instance == null ? -1 : __instance.id) + " failed: " + exception);
                // Rethrown after logging, so the caller still sees the failure.
                throw;
            }

            return false;
        }

        // Half-imported shells only hold data. Letting the mesh path run here
        // would build mesh and material for shells that have not been
        // generated yet.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(DysonShell), nameof(DysonShell.GenerateModelObjects))]
        private static bool GenerateModelObjects_Prefix(DysonShell __instance)
        {
            // Outside a batch import, or for a shell that already has verts, the game's method
            // runs as usual.
            return !(GeometryCore.BatchImporting && __instance != null && __instance.verts == null);
        }
    }
}
