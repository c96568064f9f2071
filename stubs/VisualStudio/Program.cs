// Stand-in for Visual Studio 2005/2008 as the add-in's host: it reads the .AddIn files in the
// Addins folder under its VisualStudioLocation, loads each add-in, lets it register its commands
// and runs them on a solution that holds one project, the project file given on the command line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using EnvDTE;
using Extensibility;
using Microsoft.Win32;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace VisualStudio
{
    public static class Program
    {
        private static Dictionary<string, object> s_buildActions = new Dictionary<string, object>();

        /// <summary>Usage: VisualStudio.exe project-file</summary>
        public static int Main(string[] args)
        {
            string location = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\VisualStudio\9.0", "VisualStudioLocation", null) as string;
            if (args.Length != 1 || location == null || !File.Exists(args[0]))
            {
                Console.WriteLine("Usage: VisualStudio.exe project-file (with VisualStudioLocation registered for 9.0)");
                return 1;
            }
            string addinsFolder = Path.Combine(location, "Addins");
            int handledCount = 0;
            foreach (string addinFile in Directory.Exists(addinsFolder) ? Directory.GetFiles(addinsFolder, "*.AddIn") : new string[0])
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(addinFile);
                XmlElement addinElement = doc.DocumentElement["Addin"];
                string progId = addinElement["FullClassName"].InnerText;
                IDTExtensibility2 addin = (IDTExtensibility2)Assembly.LoadFrom(addinElement["Assembly"].InnerText).CreateInstance(progId);

                List<string> commands = new List<string>();
                AddIn addinObject = Automation.Create<AddIn>(new Members
                {
                    { "get_ProgID", a => progId },
                    { "get_Name", a => addinElement["FriendlyName"].InnerText },
                });
                Members commandMembers = new Members();
                commandMembers["AddNamedCommand"] = commandMembers["AddNamedCommand2"] = a =>
                {
                    commands.Add(((AddIn)a[0]).ProgID + "." + a[1]);
                    return null;
                };
                DTE dte = Automation.Create<DTE>(new Members
                {
                    { "get_Solution", a => CreateSolution(Path.GetFullPath(args[0])) },
                    { "get_Commands", a => Automation.Create<Commands>(commandMembers) },
                });

                Array custom = new object[0];
                // Every run calls OnConnection in UI-setup mode and then in after-startup mode,
                // whereas Visual Studio uses UI-setup mode only on the add-in's first load with
                // command preload.
                addin.OnConnection(dte, ext_ConnectMode.ext_cm_UISetup, addinObject, ref custom);
                addin.OnConnection(dte, ext_ConnectMode.ext_cm_AfterStartup, addinObject, ref custom);
                addin.OnStartupComplete(ref custom);

                IDTCommandTarget target = addin as IDTCommandTarget;
                // Each registered command that reports Enabled runs at once, with no user action,
                // unlike Visual Studio, which runs a command only when it is invoked.
                foreach (string command in target == null ? new List<string>() : commands)
                {
                    vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
                    object text = null;
                    target.QueryStatus(command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
                    if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0)
                    {
                        continue;
                    }
                    object varIn = null;
                    object varOut = null;
                    bool handled = false;
                    target.Exec(command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
                    handledCount += handled ? 1 : 0;
                }
                addin.OnBeginShutdown(ref custom);
                addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            }
            return handledCount > 0 ? 0 : 1;
        }

        private static Solution CreateSolution(string projectFile)
        {
            string name = Path.GetFileNameWithoutExtension(projectFile);
            XmlNode rootNamespace = Load(projectFile).SelectSingleNode("//*[local-name()='RootNamespace']");
            string defaultNamespace = rootNamespace == null ? name : rootNamespace.InnerText;

            Project project = Automation.Create<Project>(new Members
            {
                { "get_Name", a => name },
                { "get_FileName", a => projectFile },
                { "get_FullName", a => projectFile },
                { "get_Properties", a => CreateProperties(new Members { { "DefaultNamespace", v => defaultNamespace } }) },
                { "get_ProjectItems", a => CreateItems(Path.GetDirectoryName(projectFile), projectFile) },
            });
            Projects projects = Automation.Create<Projects>(CreateCollection(() => new object[] { project }));
            return Automation.Create<Solution>(new Members
            {
                { "get_IsOpen", a => true },
                { "get_Projects", a => projects },
            });
        }

        private static Members CreateCollection(Func<IList> items)
        {
            return new Members
            {
                { "get_Count", a => items().Count },
                { "GetEnumerator", a => items().GetEnumerator() },
            };
        }

        /// <summary>Properties whose getter is called with no value and setter with the new value.</summary>
        private static Properties CreateProperties(Members values)
        {
            Func<IList> items = () => values.Select(v => Automation.Create<Property>(new Members
            {
                { "get_Name", a => v.Key },
                { "get_Value", a => v.Value(null) },
                { "set_Value", a => v.Value(a) },
            })).ToList();
            return Automation.Create<Properties>(CreateCollection(items));
        }

        private static XmlDocument Load(string projectFile)
        {
            XmlDocument project = new XmlDocument();
            project.Load(projectFile);
            return project;
        }

        /// <summary>The project's items that leave a folder beside it out of the project, as Remove="folder\**".</summary>
        private static List<XmlElement> Exclusions(XmlDocument project, string path)
        {
            return project.SelectNodes("//*[@Remove]").Cast<XmlElement>()
                .Where(e => e.GetAttribute("Remove").TrimEnd('*', '\\', '/') == Path.GetFileName(path)).ToList();
        }

        /// <summary>
        /// The files and folders in a folder, read from the disk each time; in the project's own
        /// folder, less those that the project file leaves out.
        /// </summary>
        private static ProjectItems CreateItems(string folder, string projectFile)
        {
            // Items come from the files and folders on disk, not from the item entries of the
            // project file as in Visual Studio.
            Members members = CreateCollection(() => (Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder) : new string[0])
                .Where(p => p != projectFile && (projectFile == null || Exclusions(Load(projectFile), p).Count == 0)).Select(CreateItem).ToList());
            members["AddFolder"] = a => CreateItem(Directory.CreateDirectory(Path.Combine(folder, (string)a[0])).FullName);
            // AddFromFile here leaves the project file unchanged, whereas Visual Studio adds the
            // file to the project.
            members["AddFromFile"] = a => CreateItem(Path.GetFullPath((string)a[0]));
            // Takes a folder on disk, with all it holds, into the project.
            members["AddFromDirectory"] = a =>
            {
                XmlDocument project = Load(projectFile);
                Exclusions(project, (string)a[0]).ForEach(e => e.ParentNode.RemoveChild(e));
                project.Save(projectFile);
                return CreateItem(Path.GetFullPath((string)a[0]));
            };
            return Automation.Create<ProjectItems>(members);
        }

        private static ProjectItem CreateItem(string path)
        {
            bool isFolder = Directory.Exists(path);
            return Automation.Create<ProjectItem>(new Members
            {
                { "get_Name", a => Path.GetFileName(path) },
                { "get_Kind", a => isFolder ? Constants.vsProjectItemKindPhysicalFolder : Constants.vsProjectItemKindPhysicalFile },
                { "get_FileCount", a => (short)1 },
                // File names are numbered from 1, as Visual Studio numbers them.
                { "get_FileNames", a => (short)a[0] == 1 ? path : throw new ArgumentException("index") },
                { "get_ProjectItems", a => CreateItems(path, null) },
                { "get_Properties", a => CreateProperties(new Members
                    {
                        { "FullPath", v => path },
                        { "BuildAction", v => v == null ? BuildAction(path) : s_buildActions[path] = v[0] },
                    })
                },
            });
        }

        /// <summary>The item's build action: set by the add-in, else Compile for code and Content for the rest.</summary>
        public static object BuildAction(string path)
        {
            object action;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Every file that is not .cs or .vb gets Content (2) here, while Visual Studio gives a
            // .resx file EmbeddedResource.
            return s_buildActions.TryGetValue(path, out action) ? action : (extension == ".cs" || extension == ".vb" ? 1 : 2);
        }
    }
}
