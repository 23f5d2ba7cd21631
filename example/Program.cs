// Does the host's part: loads the plug-in as BepInEx does, pastes a blueprint of N shells into a
// one-layer sphere, draws the sphere, and prints what happened.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace DysonShellOptimizer.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int shellCount = 40;
            double radius = 4000.0;
            if ((args.Length > 0 && (!int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out shellCount) || shellCount <= 0))
                || (args.Length > 1 && (!double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius) || !(radius > 0.0))))
            {
                Console.Error.WriteLine("usage: DysonShellOptimizer.Example [shell count, default 40] [layer radius, default 4000]");
                return 2;
            }

            DysonShellOptimizerPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<DysonShellOptimizerPlugin>();
            try
            {
                DysonSphere sphere = new DysonSphere();
                DysonSphereLayer layer = sphere.AddLayer((float)radius, Quaternion.identity, 0.01f);
                new DysonBlueprintData(layer.id, BlueprintWriter.Write(shellCount, radius)).Import(sphere);
                Report("after paste", sphere, layer);

                // The game sets the layer's bit while the sphere is in view.
                sphere.inGameRenderMaskL = 1 << layer.id;
                new DysonSphereSegmentRenderer(sphere).DrawModels();
                Report("after draw", sphere, layer);
            }
            finally
            {
                UnityEngine.Object.Destroy(plugin);
            }

            return 0;
        }

        private static void Report(string when, DysonSphere sphere, DysonSphereLayer layer)
        {
            int shells = 0, withVerts = 0, vertices = 0, withMesh = 0;
            for (int i = 1; i < layer.shellCursor; i++)
            {
                DysonShell shell = layer.shellPool[i];
                if (shell == null || shell.id != i)
                {
                    continue;
                }

                shells++;
                withVerts += shell.verts == null ? 0 : 1;
                vertices += shell.verts == null ? 0 : shell.verts.Length;
                withMesh += shell.mesh == null ? 0 : 1;
            }

            Console.WriteLine(when + ": shells=" + shells + " with verts=" + withVerts + " vertices=" + vertices
                + " with mesh=" + withMesh + " released=" + FreeGeometry.IsReleased(sphere));
        }
    }

    // Writes one layer's blueprint in the layout the layer import reads: the data version, then
    // the node, frame and shell sections, each as capacity, cursor, recycle cursor, the slots'
    // presence ids with their data, and the recycle list; from data version 1 the painting part.
    public static class BlueprintWriter
    {
        // Shell s is a closed polygon of six nodes around its own direction on the sphere, with a
        // frame between each pair of neighbouring nodes; ids count from 1. Without shells, only
        // the nodes and frames are written.
        public static byte[] Write(int shellCount, double radius, int dataVersion = 1, bool withShells = true)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            int count = shellCount * 6;
            w.Write(dataVersion);

            WriteHeader(w, count);
            for (int s = 0; s < shellCount; s++)
            {
                // Directions spread over the sphere along a golden-angle spiral.
                double y = 1.0 - (2.0 * s + 1.0) / shellCount;
                double ring = Math.Sqrt(1.0 - y * y);
                VectorLF3 direction = new VectorLF3(ring * Math.Cos(s * 2.399963), y, ring * Math.Sin(s * 2.399963));
                VectorLF3 u = VectorLF3.Cross(direction, Math.Abs(y) < 0.9 ? new VectorLF3(0.0, 1.0, 0.0) : new VectorLF3(1.0, 0.0, 0.0)).normalized;
                VectorLF3 v = VectorLF3.Cross(direction, u);
                for (int k = 0; k < 6; k++)
                {
                    Vector3 pos = (direction + (u * Math.Cos(k * Math.PI / 3.0) + v * Math.Sin(k * Math.PI / 3.0)) * 0.15).normalized * radius;
                    w.Write(s * 6 + k + 1);
                    w.Write(s * 6 + k + 1);
                    w.Write(pos.x);
                    w.Write(pos.y);
                    w.Write(pos.z);
                }
            }

            WriteHeader(w, count);
            for (int id = 1; id <= count; id++)
            {
                w.Write(id);
                w.Write(id);
                w.Write(id);
                w.Write(id % 6 == 0 ? id - 5 : id + 1);
            }

            int shells = withShells ? shellCount : 0;
            WriteHeader(w, shells);
            for (int id = 1; id <= shells; id++)
            {
                w.Write(id);
                w.Write(id);
                w.Write(0);
                w.Write(id * 7919);
                w.Write(new byte[] { (byte)(id * 37), 128, 200, 255 });
                for (int list = 0; list < 2; list++)
                {
                    w.Write(6);
                    for (int k = 1; k <= 6; k++)
                    {
                        w.Write(id * 6 - 6 + k);
                    }
                }
            }

            if (dataVersion >= 1)
            {
                // Painting grid mode, then one colour per shell.
                w.Write(0);
                w.Write(true);
                w.Write(shells);
                for (int id = 1; id <= shells; id++)
                {
                    w.Write(new byte[] { (byte)(id * 37), 128, 200, 255 });
                }
            }

            return stream.ToArray();
        }

        // Capacity, cursor and recycle cursor for a section whose ids run from 1 to count, with no
        // slots to recycle.
        private static void WriteHeader(BinaryWriter w, int count)
        {
            w.Write(count + 1);
            w.Write(count + 1);
            w.Write(0);
        }
    }
}
