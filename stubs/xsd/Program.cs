// Stand-in for the Windows SDK's xsd.exe: hands the work to Mono's xsd, which lies beside Mono's
// mscorlib. Mono's xsd takes only /l:CS or /l:VB, so the language is passed in upper case.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Xsd
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("/l:", StringComparison.OrdinalIgnoreCase) || args[i].StartsWith("/language:", StringComparison.OrdinalIgnoreCase))
                {
                    int colon = args[i].IndexOf(':');
                    args[i] = args[i].Substring(0, colon + 1) + args[i].Substring(colon + 1).ToUpperInvariant();
                }
            }
            string monoXsd = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "xsd.exe");
            // A process of its own: loaded here, Mono's xsd would resolve to this assembly, which
            // has the same name.
            ProcessStartInfo startInfo = new ProcessStartInfo(monoXsd, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            startInfo.UseShellExecute = false;
            Process process = Process.Start(startInfo);
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
