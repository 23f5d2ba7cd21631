using System.Linq;
using Xunit;

namespace DysonShellOptimizer.Tests
{
    public class GeometryTests : PluginTest
    {
        [Fact]
        public void ShellsGeneratedWithOneSlotKeepTheirOwnNodeAttributes()
        {
            DysonShellOptimizerPlugin.FreeGeometryAfterPaste.Value = false;
            DysonShell[] shells = Paste(2, out _);

            foreach (DysonShell shell in shells)
            {
                Assert.Equal(shell.vertexCount, shell.vertAttr.Length);
                Assert.All(shell.vertAttr, attr => Assert.Contains(attr, shell.nodes.Select(node => node.id)));
            }
        }
    }
}
