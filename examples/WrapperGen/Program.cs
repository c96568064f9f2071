/*
 * Turns one proxy source file and its schema into two generated source files, interfaces and
 * wrappers, in C# or VB. For C#, it also compiles the proxy and both generated files into a DLL in
 * the output folder. Each generator reads the proxy through its own StringReader and gets its own
 * new GUID, and only the wrapper generator is given the schema text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.NRefactory;
using XmlSchemaWrapperGen;

namespace WrapperGenExample
{
    /// <summary>
    /// Makes the COM interfaces and wrappers of an xsd.exe proxy and, for C#, compiles the library.
    /// Usage: WrapperGenExample.exe proxy-file schema-file output-folder cs|vb
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any other argument count or language word prints the usage line and exits with 1.
            if (args.Length != 4 || (args[3] != "cs" && args[3] != "vb"))
            {
                Console.WriteLine("Usage: WrapperGenExample.exe proxy-file schema-file output-folder cs|vb");
                return 1;
            }
            SupportedLanguage language = args[3] == "cs" ? SupportedLanguage.CSharp : SupportedLanguage.VBNet;
            string name = Path.GetFileNameWithoutExtension(args[0]);
            // For example, proxy C:\in\Order.cs, output folder out and cs give
            // out\Order.Interfaces.cs, out\Order.Wrappers.cs and later out\Order.dll.
            string interfaces = Path.Combine(args[2], name + ".Interfaces." + args[3]);
            string wrappers = Path.Combine(args[2], name + ".Wrappers." + args[3]);
            Directory.CreateDirectory(args[2]);

            new InterfaceGenerator().CreateComWrapperInterface(new StringReader(File.ReadAllText(args[0])), language, Guid.NewGuid(), interfaces);
            ImplementationGenerator generator = new ImplementationGenerator();
            generator.CreateComWrapper(new StringReader(File.ReadAllText(args[0])), language, Guid.NewGuid(), wrappers, File.ReadAllText(args[1]));
            Console.WriteLine("Wrote {0} and {1}", interfaces, wrappers);

            if (language == SupportedLanguage.CSharp)
            {
                string library = Path.Combine(args[2], name + ".dll");
                generator.CompileCSharpCode(new List<string> { args[0], interfaces, wrappers }, library, true);
                // Success is judged only by whether the DLL file exists afterwards, and the exit
                // code is 0 either way.
                Console.WriteLine(File.Exists(library) ? "Compiled " + library : "Compiling " + library + " failed");
            }
            return 0;
        }
    }
}
