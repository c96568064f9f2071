/*
 * Prints the type library GUID for each assembly path given on the command line, one per line, and
 * exits with 0 only if every file succeeds.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PrintLIBID
{
    class Program
    {
        static void Main(string[] args)
        {
            Environment.ExitCode = 1; // Start conservatively with a failure
            if (args == null || args.Length == 0) return;

            try
            {
                foreach (string file in args)
                {
                    // A load or lookup failure throws into the catch, which skips any remaining
                    // files.
                    Assembly a = Assembly.ReflectionOnlyLoadFrom(file);
                    var libid = Marshal.GetTypeLibGuidForAssembly(a);
                    Console.WriteLine(libid.ToString());
                    Environment.ExitCode = 0;
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // This overrides any earlier success, so output can hold some GUIDs yet still exit
                // with 1.
                Environment.ExitCode = 1;
            }
        }
    }
}
