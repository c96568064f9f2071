using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>PostInstaller, driven by the InstallUtil stand-in as an installer drives it.</summary>
    public class PostInstallerTests : IDisposable
    {
        /// <summary>
        /// New folders for each test, so files written by one test never show in another.
        /// </summary>
        private readonly string m_vs8 = Sandbox.NewFolder();
        private readonly string m_vs9 = Sandbox.NewFolder();

        public PostInstallerTests()
        {
            Sandbox.SetValue(Sandbox.Vs8, "VisualStudioLocation", m_vs8);
            Sandbox.SetValue(Sandbox.Vs9, "VisualStudioLocation", m_vs9);
        }

        public void Dispose()
        {
            Sandbox.SetValue(Sandbox.Vs8, null, null);
            Sandbox.SetValue(Sandbox.Vs9, null, null);
        }

        private static int Run(string command)
        {
            return InstallUtil.Program.Main(new[] { command, Sandbox.AddinFolder });
        }

        private static string AddInFile(string vsFolder)
        {
            // The file the installer writes, under the Addins folder of a version's location.
            return Path.Combine(vsFolder, "Addins", "XmlSchemaAddon.AddIn");
        }

        /// <summary>
        /// The file must name the installed XmlSchemaAddon.dll, the Connect class and the host
        /// version that matches the folder.
        /// </summary>
        private static void AssertAddIn(string vsFolder, string version)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(AddInFile(vsFolder));
            Assert.Equal(Path.Combine(Sandbox.AddinFolder, "XmlSchemaAddon.dll"), doc.DocumentElement["Addin"]["Assembly"].InnerText);
            Assert.Equal("XmlSchemaAddon.Connect", doc.DocumentElement["Addin"]["FullClassName"].InnerText);
            Assert.Equal(version, doc.DocumentElement["HostApplication"]["Version"].InnerText);
        }

        [Fact]
        public void InstallWritesTheAddInForEachRegisteredVersion()
        {
            Assert.Equal(0, Run("install"));
            AssertAddIn(m_vs9, "9.0");
            AssertAddIn(m_vs8, "8.0");

            File.Delete(AddInFile(m_vs9));
            File.Delete(AddInFile(m_vs8));
            // With Visual Studio 8 no longer registered, a second install writes only the 9.0
            // file.
            Sandbox.SetValue(Sandbox.Vs8, null, null);
            Assert.Equal(0, Run("install"));
            AssertAddIn(m_vs9, "9.0");
            Assert.False(File.Exists(AddInFile(m_vs8)));
        }

        [Fact]
        public void UninstallDeletesTheAddIns()
        {
            Assert.Equal(0, Run("install"));
            Assert.Equal(0, Run("uninstall"));
            Assert.False(File.Exists(AddInFile(m_vs8)));
            Assert.False(File.Exists(AddInFile(m_vs9)));

            // A version whose file is already gone is skipped.
            Assert.Equal(0, Run("uninstall"));
        }

        [Fact]
        public void InstallIsRefusedWithoutVisualStudioOrWhileItRuns()
        {
            string devenv = Path.Combine(Sandbox.NewFolder(), "devenv");
            // A copy of /bin/sleep named devenv looks like a running Visual Studio for 60 seconds.
            File.Copy("/bin/sleep", devenv);
            using (Process running = Process.Start(devenv, "60"))
            {
                try
                {
                    string output = Sandbox.Console(() => Assert.Equal(1, Run("install")));
                    Assert.Contains("Instance of visual studio was detected", output);
                }
                finally
                {
                    // Killed in finally, so the process does not outlive a failed assertion;
                    // WaitForExit then makes sure it has ended.
                    running.Kill();
                }
                running.WaitForExit();
            }
            // The refused install wrote nothing.
            Assert.False(File.Exists(AddInFile(m_vs9)));

            Sandbox.SetValue(Sandbox.Vs8, null, null);
            Sandbox.SetValue(Sandbox.Vs9, null, null);
            // With neither version registered, install is refused and writes no files.
            string refused = Sandbox.Console(() => Assert.Equal(1, Run("install")));
            Assert.Contains("Visual studio 2005/ 2008 installation wasn't found", refused);
            Assert.False(File.Exists(AddInFile(m_vs9)));
            Assert.False(File.Exists(AddInFile(m_vs8)));
        }
    }
}
