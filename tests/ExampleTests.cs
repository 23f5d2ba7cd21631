/*
 * Runs the example program for 40 shells and checks from its console output that pasted shells are
 * freed, then rebuilt when first drawn.
 */
using DysonShellOptimizer.Example;
using Xunit;

namespace DysonShellOptimizer.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void StartPastesFreesAndRegeneratesOnDraw()
        {
            PluginTest.DeleteConfig();
            int exitCode = -1;
            string text = PluginTest.CaptureConsole(() => exitCode = Program.Main(new[] { "40" }));

            Assert.Equal(0, exitCode);
            Assert.Contains("after paste: shells=40 with verts=0 vertices=0 with mesh=0 released=True", text);
            Assert.Contains("[Geometry] regenerated 40 shells on demand", text);
            Assert.Matches("after draw: shells=40 with verts=40 vertices=[1-9][0-9]* with mesh=40 released=False", text);
            // A shell count of zero must be refused with exit code 2.
            Assert.Equal(2, Program.Main(new[] { "0" }));
        }
    }
}
