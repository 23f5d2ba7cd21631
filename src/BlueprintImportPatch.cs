using HarmonyLib;

namespace DysonShellOptimizer
{
    // DysonBlueprintData.Import is where a pasted or loaded blueprint is turned
    // into shell geometry, and the hook for releasing the geometry cache.
    [HarmonyPatch]
    internal static class BlueprintImportPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(DysonBlueprintData), nameof(DysonBlueprintData.Import))]
        private static void Import_Postfix(DysonBlueprintData __instance, DysonSphere sphere)
        {
            // With no sphere there are no shells whose geometry could be released.
            if (sphere == null)
            {
                return;
            }

            // Once the paste is finished the vertex caches can be handed back
            // and rebuilt when the sphere is rendered again.
            if (DysonShellOptimizerPlugin.FreeGeometryAfterPaste == null || !DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value)
            {
                return;
            }

            // A failed release is logged and not rethrown, so the blueprint import itself still
            // completes.
            try
            {
                FreeGeometry.ReleaseAll(sphere);
            }
            catch (System.Exception exception)
            {
                DysonShellOptimizerPlugin.Log.LogWarning(
                    "[Geometry] free after paste failed: " + exception.Message);
            }
        }

        // The dropped geometry is brought back as soon as the sphere is about
        // to be drawn again.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(DysonSphereSegmentRenderer), nameof(DysonSphereSegmentRenderer.DrawModels))]
        private static void DrawModels_Prefix(DysonSphereSegmentRenderer __instance)
        {
            if (DysonShellOptimizerPlugin.FreeGeometryAfterPaste == null || !DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value)
            {
                return;
            }

            try
            {
                DysonSphere sphere = __instance == null ? null : __instance.dysonSphere;
                // The released check comes first, so a sphere that was never released returns
                // after one locked lookup.
                if (sphere == null || !FreeGeometry.IsReleased(sphere))
                {
                    return;
                }

                // With both render masks empty nothing is going to be seen,
                // so the shells are not regenerated yet.
                if (sphere.inEditorRenderMaskL == 0 && sphere.inGameRenderMaskL == 0)
                {
                    return;
                }

                // Regenerate removes the sphere from the released set, so one release leads to at
                // most one rebuild.
                FreeGeometry.Regenerate(sphere);
            }
            catch (System.Exception exception)
            {
                // Logged only, so drawing the sphere carries on after a failed rebuild.
                DysonShellOptimizerPlugin.Log.LogWarning("[Geometry] regenerate on view failed: " + exception.Message);
            }
        }
    }
}
