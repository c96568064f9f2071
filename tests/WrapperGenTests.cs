/*
 * Tests InterfaceGenerator and ImplementationGenerator on the orders proxy from Sandbox.Data, in
 * C# and VB. Each generator returns a CodeNamespace, or also writes code when given a path. The
 * tests check the two languages give the same shape. Compile chains the proxy, both generators and
 * CompileCSharpCode into a library, which is then loaded and driven by reflection to read,
 * validate and write documents. Fixed GUIDs let the tests find what the generators put on the
 * generated types.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ICSharpCode.NRefactory;
using XmlSchemaWrapperGen;
using Xunit;

namespace Tests
{
    public class WrapperGenTests
    {
        /// <summary>
        /// GuidOf compares against the attribute's string, so the generator must write
        /// Guid.ToString() form: hyphenated, without braces.
        /// </summary>
        private static readonly Guid InterfaceGuid = new Guid("0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0");
        private static readonly Guid ClassGuid = new Guid("1A2B3C4D-5E6F-7081-92A3-B4C5D6E7F809");

        /// <summary>
        /// AssertOrder checks exactly these values: Id 7, customer Ada, two items with B-2 and 5
        /// second, status Shipped.
        /// </summary>
        private const string Document = "<Order Id=\"7\"><Customer><Name>Ada</Name></Customer>" +
            "<Item><Sku>A-1</Sku><Quantity>2</Quantity></Item><Item><Sku>B-2</Sku><Quantity>5</Quantity></Item>" +
            "<Status>Shipped</Status></Order>";

        private static string Proxy(string language)
        {
            return File.ReadAllText(Path.Combine(Sandbox.Data, "orders." + language));
        }

        /// <summary>The C# proxy as xsd.exe writes it without a namespace option.</summary>
        private static string GlobalProxy()
        {
            // TrimEnd() first drops trailing whitespace, and then TrimEnd('}') removes only the
            // namespace's closing brace, because a line break still stands between it and the last
            // class's brace.
            return Proxy("cs").Replace("namespace Acme.Orders {", "").TrimEnd().TrimEnd('}');
        }

        private static string Schema()
        {
            return File.ReadAllText(Path.Combine(Sandbox.Data, "orders.xsd"));
        }

        /// <summary>Each type's name with its members' names, to compare a C# run with a VB run.</summary>
        private static string[] Shape(CodeNamespace ns)
        {
            // The form is "Name:member,member"; equal arrays mean the same types and members in
            // the same order.
            return ns.Types.Cast<CodeTypeDeclaration>()
                .Select(t => t.Name + ":" + string.Join(",", t.Members.Cast<CodeTypeMember>().Select(m => m.Name))).ToArray();
        }

        private static string GuidOf(CodeTypeDeclaration type)
        {
            // EndsWith matches both the short and the qualified attribute name; First throws if
            // the type has no GuidAttribute.
            CodeAttributeDeclaration guid = type.CustomAttributes.Cast<CodeAttributeDeclaration>().First(a => a.Name.EndsWith("GuidAttribute"));
            return (string)((CodePrimitiveExpression)guid.Arguments[0].Value).Value;
        }

        [Fact]
        public void InterfacesFromCSharpAndVbProxies()
        {
            CodeNamespace cs = new InterfaceGenerator().CreateComWrapperInterface(new StringReader(Proxy("cs")), SupportedLanguage.CSharp, InterfaceGuid);
            CodeNamespace vb = new InterfaceGenerator().CreateComWrapperInterface(new StringReader(Proxy("vb")), SupportedLanguage.VBNet, InterfaceGuid);

            // The proxy's namespace Acme.Orders gets ComXml.Interfaces appended; without a
            // namespace only ComXml.Interfaces remains.
            Assert.Equal("Acme.Orders.ComXml.Interfaces", cs.Name);
            Assert.Equal(new[] { "ValidationSeverity", "IXmlValidator", "IXmlFactory", "IXmlReader", "IXmlWriter", "IOrder", "ICustomer", "IItem", "Status" },
                cs.Types.Cast<CodeTypeDeclaration>().Select(t => t.Name));
            // The interface GUID goes on IXmlFactory.
            Assert.Equal(InterfaceGuid.ToString(), GuidOf(cs.Types.Cast<CodeTypeDeclaration>().Single(t => t.Name == "IXmlFactory")));
            // The repeated Item element becomes a one-dimensional array of the IItem interface.
            CodeMemberProperty items = cs.Types.Cast<CodeTypeDeclaration>().Single(t => t.Name == "IOrder").Members.Cast<CodeMemberProperty>().Single(p => p.Name == "Item");
            Assert.Equal("IItem", items.Type.BaseType);
            Assert.Equal(1, items.Type.ArrayRank);
            Assert.Equal(Shape(cs), Shape(vb));

            string folder = Sandbox.NewFolder();
            // Given a path, the generator also writes the code, in the VB syntax of the input
            // language.
            new InterfaceGenerator().CreateComWrapperInterface(new StringReader(Proxy("vb")), SupportedLanguage.VBNet, InterfaceGuid, Path.Combine(folder, "i.vb"));
            Assert.Contains("Public Interface IOrder", File.ReadAllText(Path.Combine(folder, "i.vb")));

            // Proxy code made without a namespace option has its types in the global namespace.
            Assert.Equal("ComXml.Interfaces", new InterfaceGenerator().CreateComWrapperInterface(new StringReader(GlobalProxy()), SupportedLanguage.CSharp, InterfaceGuid).Name);
        }

        [Fact]
        public void WrappersFromCSharpAndVbProxies()
        {
            CodeNamespace cs = new ImplementationGenerator().CreateComWrapper(new StringReader(Proxy("cs")), SupportedLanguage.CSharp, ClassGuid, Schema());
            CodeNamespace vb = new ImplementationGenerator().CreateComWrapper(new StringReader(Proxy("vb")), SupportedLanguage.VBNet, ClassGuid, Schema());

            Assert.Equal("Acme.Orders.ComXml", cs.Name);
            Assert.Equal(new[] { "XmlFactory", "XmlReader", "XmlWriter", "OrderWrapper", "CustomerWrapper", "ItemWrapper" },
                cs.Types.Cast<CodeTypeDeclaration>().Select(t => t.Name));
            // The class GUID is on the first type, XmlFactory.
            Assert.Equal(ClassGuid.ToString(), GuidOf(cs.Types[0]));
            Assert.Equal(Shape(cs), Shape(vb));

            string folder = Sandbox.NewFolder();
            new ImplementationGenerator().CreateComWrapper(new StringReader(Proxy("vb")), SupportedLanguage.VBNet, ClassGuid, Path.Combine(folder, "w.vb"), Schema());
            string code = File.ReadAllText(Path.Combine(folder, "w.vb"));
            Assert.Contains("Public Class XmlFactory", code);
            // Only the factory is public; the wrapper classes come out as Friend.
            Assert.Contains("Friend Class OrderWrapper", code);
        }

        [Fact]
        public void CompiledLibraryReadsValidatesAndWrites()
        {
            string folder = Sandbox.NewFolder();
            // Compile passes true as the last argument, and a library.xml then appears beside the
            // library.
            Assembly assembly = Assembly.LoadFrom(Compile(folder, Proxy("cs"), "library"));
            Assert.True(File.Exists(Path.Combine(folder, "library.xml")));
            Type factoryType = assembly.GetType("Acme.Orders.ComXml.XmlFactory");
            Assert.Equal(ClassGuid, factoryType.GUID);
            Assert.Equal(InterfaceGuid, assembly.GetType("Acme.Orders.ComXml.Interfaces.IXmlFactory").GUID);
            object factory = Activator.CreateInstance(factoryType);

            // Read from a file and from a string: every value arrives in the wrappers.
            string file = Path.Combine(folder, "order.xml");
            File.WriteAllText(file, Document);
            object reader = Sandbox.Call(factory, "CreateReader");
            AssertOrder(Sandbox.Call(reader, "ReadFromFile", file));
            object order = Sandbox.Call(reader, "ReadFromStream", Document);
            AssertOrder(order);

            // Write to a string and to a file: both read back to the same values.
            object writer = Sandbox.Call(factory, "CreateWriter");
            object[] args = { null, order };
            // WriteToStream gives its text back through its first, by-reference parameter, so it
            // is called through Invoke, which copies that value into args[0]; GetInterfaces()[0]
            // must be the writer interface.
            writer.GetType().GetInterfaces()[0].GetMethod("WriteToStream").Invoke(writer, args);
            // The written text must read back to the same order.
            AssertOrder(Sandbox.Call(reader, "ReadFromStream", (string)args[0]));
            Sandbox.Call(writer, "WriteToFile", file, order);
            AssertOrder(Sandbox.Call(reader, "ReadFromFile", file));

            // Objects made by the factory are written like read ones.
            object customer = Sandbox.Call(factory, "CreateCustomer");
            Sandbox.Call(customer, "Name", "Bob");
            // A customer made by the factory, set on a read order, is written like a read one.
            Sandbox.Call(order, "Customer", customer);
            writer.GetType().GetInterfaces()[0].GetMethod("WriteToStream").Invoke(writer, args);
            Assert.Contains("<Name>Bob</Name>", (string)args[0]);

            // A document without its required Id breaks the schema: only a validating reader tells.
            // Each reader reports to its own validator, even when built before the other.
            string invalid = Document.Replace(" Id=\"7\"", "");
            Type validatorType = assembly.GetType("Acme.Orders.ComXml.Interfaces.IXmlValidator");
            // Recorder implements IXmlValidator and records every call with its arguments; the
            // second argument of the first call must be the Error severity.
            Recorder recorder = new Recorder(validatorType);
            // This CreateReader overload is picked by its validator parameter.
            object validating = factoryType.GetMethod("CreateReader", new[] { validatorType }).Invoke(factory, new[] { recorder.GetTransparentProxy() });
            // The plain reader still returns an order for the invalid document and reports
            // nothing.
            Assert.NotNull(Sandbox.Call(reader, "ReadFromStream", invalid));
            Assert.Empty(recorder.Calls);
            Sandbox.Call(validating, "ReadFromStream", invalid);
            Assert.NotEmpty(recorder.Calls);
            Assert.Equal("Error", recorder.Calls[0][1].ToString());

            // An optional child object left out is read, set and written as null.
            order = Sandbox.Call(reader, "ReadFromStream", "<Order Id=\"8\"><Status>Open</Status></Order>");
            Assert.Null(Sandbox.Call(order, "Customer"));
            // The null is wrapped in an array so it reaches Call as one null argument.
            Sandbox.Call(order, "Customer", new object[] { null });
            // A new order from the factory has no customer, so its text has no Customer element.
            args[1] = Sandbox.Call(factory, "CreateOrder");
            writer.GetType().GetInterfaces()[0].GetMethod("WriteToStream").Invoke(writer, args);
            Assert.DoesNotContain("<Customer", (string)args[0]);

            // Proxy code in the global namespace compiles too; code that fails to compile is refused.
            string global = Sandbox.NewFolder();
            Assert.NotNull(Assembly.LoadFrom(Compile(global, GlobalProxy(), "global")).GetType("ComXml.XmlFactory"));
            // Without interfaces.cs the wrappers cannot compile, and CompileCSharpCode throws
            // InvalidDataException.
            File.Delete(Path.Combine(global, "interfaces.cs"));
            Assert.Throws<InvalidDataException>(() => new ImplementationGenerator().CompileCSharpCode(
                new List<string> { Path.Combine(global, "orders.cs"), Path.Combine(global, "wrappers.cs") }, Path.Combine(global, "broken.dll"), false));
        }

        /// <summary>Writes the proxy, its interfaces and its wrappers into the folder and compiles them to a library there.</summary>
        private static string Compile(string folder, string proxyCode, string name)
        {
            string proxy = Path.Combine(folder, "orders.cs");
            File.WriteAllText(proxy, proxyCode);
            string interfaces = Path.Combine(folder, "interfaces.cs");
            string wrappers = Path.Combine(folder, "wrappers.cs");
            new InterfaceGenerator().CreateComWrapperInterface(new StringReader(proxyCode), SupportedLanguage.CSharp, InterfaceGuid, interfaces);
            ImplementationGenerator generator = new ImplementationGenerator();
            generator.CreateComWrapper(new StringReader(proxyCode), SupportedLanguage.CSharp, ClassGuid, wrappers, Schema());
            string library = Path.Combine(folder, name + ".dll");
            // The proxy, interfaces and wrappers are compiled together, since the wrappers need
            // both other files.
            generator.CompileCSharpCode(new List<string> { proxy, interfaces, wrappers }, library, true);
            return library;
        }

        private static void AssertOrder(object order)
        {
            Assert.Equal(7, Sandbox.Call(order, "Id"));
            Assert.Equal("Ada", Sandbox.Call(Sandbox.Call(order, "Customer"), "Name"));
            Array items = (Array)Sandbox.Call(order, "Item");
            Assert.Equal(2, items.Length);
            Assert.Equal("B-2", Sandbox.Call(items.GetValue(1), "Sku"));
            Assert.Equal(5, Sandbox.Call(items.GetValue(1), "Quantity"));
            Assert.Equal("Shipped", Sandbox.Call(order, "Status").ToString());
        }

        [Fact]
        public void BadProxyCodeIsRefused()
        {
            // A proxy without XmlRootAttribute has no root type, and both generators throw
            // ArgumentException.
            string noRoot = Proxy("cs").Replace("XmlRootAttribute", "XmlTypeAttribute");
            string broken = Proxy("cs").Replace("private Customer customerField;", "private Customer customerField = ;");
            InterfaceGenerator interfaces = new InterfaceGenerator();
            ImplementationGenerator wrappers = new ImplementationGenerator();

            Assert.Throws<ArgumentException>(() => interfaces.CreateComWrapperInterface(new StringReader(noRoot), SupportedLanguage.CSharp, InterfaceGuid));
            Assert.Throws<ArgumentException>(() => wrappers.CreateComWrapper(new StringReader(noRoot), SupportedLanguage.CSharp, ClassGuid, Schema()));

            InvalidDataException error = Assert.Throws<InvalidDataException>(() => interfaces.CreateComWrapperInterface(new StringReader(broken), SupportedLanguage.CSharp, InterfaceGuid));
            Assert.Contains("1 errors", error.Message);
            Assert.Contains("line 26", error.Message);
            Assert.Throws<InvalidDataException>(() => wrappers.CreateComWrapper(new StringReader(broken), SupportedLanguage.CSharp, ClassGuid, Schema()));

            // A null reader gives ArgumentNullException from both generators.
            Assert.Throws<ArgumentNullException>(() => interfaces.CreateComWrapperInterface(null, SupportedLanguage.CSharp, InterfaceGuid));
            Assert.Throws<ArgumentNullException>(() => wrappers.CreateComWrapper(null, SupportedLanguage.CSharp, ClassGuid, Schema()));
        }
    }
}
