// Stand-in for the .NET Framework's regasm.exe: registers (or with /u unregisters) the public
// COM-visible classes of an assembly under HKEY_CLASSES_ROOT. No type-library writer runs here, so
// /tlb writes a plain text file that lists the COM-visible interfaces and classes with their GUIDs.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Regasm
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string file = args.LastOrDefault();
            bool unregister = args.Contains("/u");
            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(file);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            // Only public types with both a GuidAttribute and ComVisible(true) are taken; regasm
            // also registers COM-visible public classes that have no GuidAttribute.
            Type[] comTypes = assembly.GetTypes().Where(t => t.IsPublic && t.IsDefined(typeof(GuidAttribute), false) &&
                t.GetCustomAttributes(typeof(ComVisibleAttribute), false).Cast<ComVisibleAttribute>().Any(a => a.Value)).ToArray();
            foreach (Type type in comTypes.Where(t => t.IsClass))
            {
                string clsid = "{" + type.GUID.ToString().ToUpperInvariant() + "}";
                if (unregister)
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + clsid, false);
                    Registry.ClassesRoot.DeleteSubKeyTree(type.FullName, false);
                    continue;
                }
                using (RegistryKey server = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\InprocServer32"))
                {
                    server.SetValue("Class", type.FullName);
                    server.SetValue("Assembly", assembly.FullName);
                    // CodeBase is written on every run here, while regasm writes it only with
                    // /codebase.
                    server.SetValue("CodeBase", Path.GetFullPath(file));
                }
                using (RegistryKey progId = Registry.ClassesRoot.CreateSubKey(type.FullName + @"\CLSID"))
                {
                    progId.SetValue("", clsid);
                }
            }
            if (!unregister && args.Contains("/tlb"))
            {
                File.WriteAllLines(Path.ChangeExtension(file, ".tlb"), comTypes.Select(t =>
                    (t.IsInterface ? "interface " : "coclass ") + t.FullName + " {" + t.GUID.ToString().ToUpperInvariant() + "}"));
            }
            Console.WriteLine("Types {0}istered successfully", unregister ? "unreg" : "reg");
            return 0;
        }
    }
}
