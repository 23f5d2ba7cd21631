using System;
using System.IO;
using System.Linq;
using DysonShellOptimizer.Example;
using UnityEngine;

namespace DysonShellOptimizer.Tests
{
    // Loads the plug-in with the default settings for each test and unloads it afterwards.
    public abstract class PluginTest : IDisposable
    {
        private readonly DysonShellOptimizerPlugin plugin;

        protected PluginTest()
        {
            DeleteConfig();
            plugin = new GameObject("loader").AddComponent<DysonShellOptimizerPlugin>();
        }

        // Each load starts from the default settings.
        internal static void DeleteConfig()
        {
            if (File.Exists(PluginLoadTests.ConfigPath))
            {
                File.Delete(PluginLoadTests.ConfigPath);
            }
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(plugin);
        }

        // Pastes a blueprint from the example's writer onto the layer, as the game does.
        protected static DysonShell[] Paste(DysonSphere sphere, DysonSphereLayer layer, int shellCount, int dataVersion = 1, bool withShells = true)
        {
            new DysonBlueprintData(layer.id, BlueprintWriter.Write(shellCount, 4000.0, dataVersion, withShells)).Import(sphere);
            return layer.shellPool.Skip(1).Take(layer.shellCursor - 1).ToArray();
        }

        protected static DysonShell[] Paste(int shellCount, out DysonSphere sphere)
        {
            sphere = new DysonSphere();
            return Paste(sphere, sphere.AddLayer(4000f, Quaternion.identity, 0.01f), shellCount);
        }

        // The vertex data a shell's generation produces, for comparing two generations.
        protected static object[] Geometry(DysonShell shell) =>
            new object[] { shell.verts, shell.uvs, shell.uv2s, shell.vertsq, shell.vertAttr, shell.vertsqOffset };

        internal static string CaptureConsole(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }
    }
}
