/*
 * Runs PrintLIBID.exe as its own process through Sandbox.Run, whose result pairs the exit code
 * (Item1) with the printed text (Item2).
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class PrintLIBIDTests
    {
        private static readonly string Exe = Path.Combine(Sandbox.AddinFolder, "PrintLIBID.exe");

        [Fact]
        public void NoArgumentsFails()
        {
            Assert.Equal(1, Sandbox.Run(Exe, "").Item1);
        }

        [Fact]
        public void FileThatIsNoAssemblyPrintsItsMessageAndFails()
        {
            string notAssembly = Path.Combine(Sandbox.Data, "orders.xsd");
            Tuple<int, string> result = Sandbox.Run(Exe, "\"" + notAssembly + "\"");
            Assert.Equal(1, result.Item1);
            // Any non-blank output passes.
            Assert.NotEqual("", result.Item2.Trim());
        }
    }
}
