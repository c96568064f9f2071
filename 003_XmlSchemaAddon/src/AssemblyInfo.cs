using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("XmlSchemaAddon")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Torlavo Corporation")]
[assembly: AssemblyProduct("XmlSchemaAddon")]
[assembly: AssemblyCopyright("")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion("1.0.3391.41719")]
[assembly: AssemblyFileVersion("1.0.3391.41719")]

[assembly: AssemblyDelaySign(false)]
[assembly: AssemblyKeyFile("")]
