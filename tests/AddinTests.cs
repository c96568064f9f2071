using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The add-in as a user meets it: installed, loaded by the Visual Studio stand-in, whose command
    /// opens the wizard on a project with a schema; the wizard is worked through its controls.
    /// </summary>
    public class AddinTests : IDisposable
    {
        /// <summary>
        /// The project's RootNamespace, Acme.Shop, is what the wizard must prefill as the namespace
        /// in Choose.
        /// </summary>
        private readonly string m_project;
        /// <summary>
        /// Folder beside the project, named after the schema, where the tests expect the generated
        /// orders files.
        /// </summary>
        private readonly string m_objects;
        /// <summary>
        /// Class GUID then interface GUID per Choose call, so the class GUID of run n (counting
        /// from 0) is at index 2n: index 2 for the second run, index 4 for the third.
        /// </summary>
        private readonly List<string> m_guids = new List<string>();

        public AddinTests()
        {
            string folder = Sandbox.NewFolder();
            m_project = Path.Combine(folder, "Shop.csproj");
            m_objects = Path.Combine(folder, "orders_Objects");
            File.WriteAllText(m_project, "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><RootNamespace>Acme.Shop</RootNamespace></PropertyGroup></Project>");
            File.Copy(Path.Combine(Sandbox.Data, "orders.xsd"), Path.Combine(folder, "orders.xsd"));
            // bad.xsd is offered in the schema list but is not a schema, for
            // WizardRefusesWhatItCannotUse.
            File.WriteAllText(Path.Combine(folder, "bad.xsd"), "<notASchema/>");

            // A registered Visual Studio 9 location is needed for the install below to succeed;
            // the folder starts empty.
            Sandbox.SetValue(Sandbox.Vs9, "VisualStudioLocation", Sandbox.NewFolder());
            // The tests later swap in empty folders here and for InstallRoot to make the SDK check
            // and the regasm lookup fail; every such value ends with a directory separator.
            Sandbox.SetValue(Sandbox.Sdk, "CurrentInstallFolder", Path.Combine(Sandbox.Root, "build", "sdk") + Path.DirectorySeparatorChar);
            Sandbox.SetValue(Sandbox.Framework, "InstallRoot", Path.Combine(Sandbox.Root, "build", "framework") + Path.DirectorySeparatorChar);
            // Every test starts from a successful install into Sandbox.AddinFolder.
            Assert.Equal(0, InstallUtil.Program.Main(new[] { "install", Sandbox.AddinFolder }));
        }

        public void Dispose()
        {
            // The same null call that PostInstallerTests uses to make a version look absent, so no
            // test class sees these values.
            Sandbox.SetValue(Sandbox.Vs9, null, null);
            Sandbox.SetValue(Sandbox.Sdk, null, null);
            Sandbox.SetValue(Sandbox.Framework, null, null);
        }

        /// <summary>Starts the Visual Studio stand-in on the project while the user works the wizard.</summary>
        private List<string> Start(params Action<Form>[] steps)
        {
            using (User user = new User(steps))
            {
                // Main returns only once the wizard is done; a step that failed shows as
                // user.Error, checked before the exit code.
                int exitCode = VisualStudio.Program.Main(new[] { m_project });
                Assert.Null(user.Error);
                Assert.Equal(0, exitCode);
                return user.Messages;
            }
        }

        /// <summary>Chooses the project and its schema, noting the GUIDs the wizard shows.</summary>
        private void Choose(Form wizard, string schema)
        {
            // Picking the project fills the namespace box, so it is checked before the schema is
            // chosen.
            User.Select(wizard, "comboBoxSelProject", "Shop");
            Assert.Equal("Acme.Shop", User.Control<TextBox>(wizard, "textBoxNamespace").Text);
            User.Select(wizard, "comboBoxSelSchema", schema);
            // The GUIDs appear once a schema is chosen; they are kept to match them against the
            // readme, the built library and the registry.
            m_guids.Add(User.Control<TextBox>(wizard, "textBoxFactoryClassGuid").Text);
            m_guids.Add(User.Control<TextBox>(wizard, "textBoxFactoryInterfaceGuid").Text);
        }

        /// <summary>
        /// orders.xsd must give the assembly name orders.dll; both boxes follow the one flag, so a
        /// run either registers and writes a type library or does neither.
        /// </summary>
        private Action<Form> Execute(bool register)
        {
            return w =>
            {
                Choose(w, "orders.xsd");
                Assert.Equal("orders.dll", User.Control<TextBox>(w, "textBoxAssemblyName").Text);
                User.Control<CheckBox>(w, "checkBoxRegDll").Checked = register;
                User.Control<CheckBox>(w, "checkBoxGenerateTLB").Checked = register;
                User.Click(w, "buttonExecute");
            };
        }

        /// <summary>
        /// OpenSubKey gives null when the CLSID is not registered, which is how unregistration is
        /// checked.
        /// </summary>
        private static RegistryKey Server(string guid)
        {
            return Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + guid + @"}\InprocServer32");
        }

        [Fact]
        public void CommandOpensTheWizardOnTheSolution()
        {
            List<string> projects = null;
            // The step only reads the project combo box; the solution holds one project, listed as
            // Shop.
            Start(w => projects = User.Control<ComboBox>(w, "comboBoxSelProject").Items.Cast<object>().Select(p => p.ToString()).ToList());
            Assert.Equal(new[] { "Shop" }, projects);
        }

        [Fact]
        public void ExecuteAddsTheLibraryToTheProject()
        {
            Assert.Equal(new[] { "Class library created successfully." }, Start(Execute(false)));
            foreach (string file in new[] { "orders.dll", "orders.xml", "orders.txt" })
            {
                // Each of the three outputs must have been added to the project and must have
                // build action 0.
                Assert.Equal(0, VisualStudio.Program.BuildAction(Path.Combine(m_objects, file)));
            }
            string readme = File.ReadAllText(Path.Combine(m_objects, "orders.txt"));
            Assert.Contains("Factory class COM guid: " + m_guids[0], readme);
            Assert.Contains("Factory interface COM guid: " + m_guids[1], readme);

            // The built factory must carry the class GUID shown in the wizard and read a document
            // through its reader, giving the Id as the int 3.
            Assembly library = Assembly.LoadFrom(Path.Combine(m_objects, "orders.dll"));
            Type factoryType = library.GetType("Acme.Shop.ComXml.XmlFactory");
            Assert.Equal(new Guid(m_guids[0]), factoryType.GUID);
            object reader = Sandbox.Call(Activator.CreateInstance(factoryType), "CreateReader");
            object order = Sandbox.Call(reader, "ReadFromStream", "<Order Id=\"3\"><Customer><Name>Ada</Name></Customer><Status>Open</Status></Order>");
            Assert.Equal(3, Sandbox.Call(order, "Id"));

            // Again, with the folder left out of the project and a file of the user's in it: the
            // folder joins the project with that file, and the run's files are replaced.
            File.WriteAllText(m_project, File.ReadAllText(m_project).Replace("</Project>", "<ItemGroup><None Remove=\"orders_Objects\\**\" /></ItemGroup></Project>"));
            File.WriteAllText(Path.Combine(m_objects, "notes.txt"), "mine");
            Assert.Equal(new[] { "Class library created successfully." }, Start(Execute(false)));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(m_objects, "notes.txt")));
            // The None Remove entry is gone, so the folder is part of the project again.
            Assert.DoesNotContain("orders_Objects", File.ReadAllText(m_project));
            // Index 2 is the class GUID of the second run, so the readme was rewritten.
            Assert.Contains("Factory class COM guid: " + m_guids[2], File.ReadAllText(Path.Combine(m_objects, "orders.txt")));
        }

        [Fact]
        public void WizardRefusesWhatItCannotUse()
        {
            // Empty and spaced namespaces are each refused with a message, and bad.xsd leaves no
            // schema selected.
            List<string> messages = Start(
                w => Choose(w, "orders.xsd"),
                w => { User.Control<TextBox>(w, "textBoxNamespace").Text = ""; User.Click(w, "buttonExecute"); },
                w => { User.Control<TextBox>(w, "textBoxNamespace").Text = "Acme Shop"; User.Click(w, "buttonExecute"); },
                w => { User.Select(w, "comboBoxSelSchema", "bad.xsd"); Assert.Equal(-1, User.Control<ComboBox>(w, "comboBoxSelSchema").SelectedIndex); });
            Assert.Equal("Namespace for the generated code must be entered.", messages[0]);
            Assert.Equal("Space characters can't be used for a namespace.", messages[1]);
            Assert.Contains("don't contains valid XML schema", messages[2]);
            // None of the refused attempts created the output folder.
            Assert.False(Directory.Exists(m_objects));

            Sandbox.SetValue(Sandbox.Sdk, "CurrentInstallFolder", Sandbox.NewFolder() + Path.DirectorySeparatorChar);
            // With an empty SDK folder the wizard is refused before any step, leaving that single
            // message.
            Assert.Equal(new[] { "Microsoft Windows SDK 6.0 and above is required" }, Start());

            Type wizardType = Assembly.LoadFrom(Path.Combine(Sandbox.AddinFolder, "XmlSchemaAddon.dll")).GetType("XmlSchemaAddon.XmlSchemaWizard");
            // Recorder stands in for an EnvDTE interface and answers each call by name through the
            // function: Projects.Count is 0, and any solution call other than IsOpen returns that
            // empty Projects.
            Recorder noProjects = new Recorder(typeof(Projects), call => call == "get_Count" ? (object)0 : null);
            Recorder openSolution = new Recorder(typeof(Solution), call => call == "get_IsOpen" ? (object)true : noProjects.GetTransparentProxy());
            foreach (object solution in new[] { null, openSolution.GetTransparentProxy() })
            {
                using (User user = new User())
                using (Form wizard = (Form)Activator.CreateInstance(wizardType, BindingFlags.Instance | BindingFlags.Public, null, new[] { solution }, null))
                {
                    wizard.ShowDialog();
                    Assert.Equal(solution == null ? "Development environment has no active solution" : "The current solution contains no projects", user.Messages.Single());
                }
            }
        }

        [Fact]
        public void ExecuteRegistersTheLibraryForCom()
        {
            Assert.Equal(new[] { "Class library created successfully." }, Start(Execute(true)));
            using (RegistryKey server = Server(m_guids[0]))
            {
                // The registered CodeBase is the library's full path in the project folder.
                Assert.Equal(Path.Combine(m_objects, "orders.dll"), server.GetValue("CodeBase"));
                Assert.Equal("Acme.Shop.ComXml.XmlFactory", server.GetValue("Class"));
            }
            // The type library names the class with its GUID in braces.
            Assert.Contains("{" + m_guids[0] + "}", File.ReadAllText(Path.Combine(m_objects, "orders.tlb")));

            // Again: the copy in the project is unregistered before the new one is registered.
            Assert.Equal(new[] { "Class library created successfully." }, Start(Execute(true)));
            // The first run's GUID is gone and the second run's GUID, at index 2, is registered.
            Assert.Null(Server(m_guids[0]));
            Assert.NotNull(Server(m_guids[2]));

            // Without regasm the library is still made, and the wizard says what failed.
            Sandbox.SetValue(Sandbox.Framework, "InstallRoot", Sandbox.NewFolder() + Path.DirectorySeparatorChar);
            // An empty InstallRoot has no regasm.exe, so registration fails, but the wizard still
            // wrote the library.
            Assert.Equal(new[] { "Cannot locate regasm.exe", "Failed generating class library." }, Start(Execute(true)));
            // Index 4 is the third run's class GUID, so the readme of this run exists.
            Assert.Contains("Factory class COM guid: " + m_guids[4], File.ReadAllText(Path.Combine(m_objects, "orders.txt")));
        }
    }
}
