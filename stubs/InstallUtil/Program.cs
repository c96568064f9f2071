// Stand-in for InstallUtil (or Windows Installer) running the installers of PostInstaller.dll. Mono's
// installutil never sets Context and calls Install even for /u, and Mono's base Installer raises no
// BeforeUninstall, so this host does for the assembly what .NET's InstallUtil does, and no more.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    public static class Program
    {
        /// <summary>Usage: InstallUtil.exe install|uninstall folder</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.WriteLine("Usage: InstallUtil.exe install|uninstall <folder with PostInstaller.dll>");
                return 1;
            }
            string assemblyPath = Path.Combine(Path.GetFullPath(args[1]), "PostInstaller.dll");
            try
            {
                foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t) &&
                    t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller)))
                {
                    Installer installer = (Installer)Activator.CreateInstance(type);
                    // Mono's InstallContext lowercases its arguments, values included: the path is set as it is.
                    installer.Context = new InstallContext();
                    installer.Context.Parameters["assemblypath"] = assemblyPath;
                    IDictionary savedState = new Hashtable();
                    if (args[0] == "install")
                    {
                        installer.Install(savedState);
                        installer.Commit(savedState);
                        continue;
                    }
                    // As .NET's Installer.Uninstall: BeforeUninstall, the uninstall, AfterUninstall.
                    Raise(installer, "OnBeforeUninstall", savedState);
                    installer.Uninstall(savedState);
                    Raise(installer, "OnAfterUninstall", savedState);
                }
            }
            catch (InstallException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("The {0} completed.", args[0]);
            return 0;
        }

        private static void Raise(Installer installer, string method, IDictionary savedState)
        {
            typeof(Installer).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { savedState });
        }
    }
}
