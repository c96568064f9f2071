using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Xml;

namespace PostInstaller
{
    [RunInstaller(true)]
    public class PostInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        public PostInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
            BeforeUninstall += new InstallEventHandler(PostInstaller_BeforeUninstall);
        }

        /// <summary>
        /// The file is deleted for each version whose registry location exists. A version that is
        /// missing is skipped silently.
        /// </summary>
        void PostInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            string addInPath = GetVsAddInPath("8.0");
            if (addInPath != null && File.Exists(addInPath))
            {
                File.Delete(addInPath);
            }
            addInPath = GetVsAddInPath("9.0");
            if (addInPath != null && File.Exists(addInPath))
            {
                File.Delete(addInPath);
            }
        }

        public override void Install(IDictionary savedState)
        {
            //check if Visual studio is installed on the machine, and if there is any instances
            // running.
            Process[] proc = Process.GetProcessesByName("devenv");
            // Install is refused while any devenv process is running, before base.Install runs and
            // before any add-in file is written.
            if (proc != null && proc.Length > 0)
            {
                throw new InstallException("Instance of visual studio was detected, "
                    + "all instances must be closed before installation");
            }
            // Install fails only when neither version is found. If one is found, the file is
            // written for that version alone.
            if (GetVsAddInPath("9.0") == null && GetVsAddInPath("8.0") == null)
            {
                throw new InstallException("Visual studio 2005/ 2008 installation wasn't found");
            }

            //Get the installation folder.
            base.Install(savedState);

            string installFolder = Context.Parameters["assemblypath"];
            // Context supplies the path of this assembly, so its folder is the install folder. The
            // trailing separator lets the assembly name be appended directly.
            installFolder = Path.GetDirectoryName(installFolder) + Path.DirectorySeparatorChar;

            // Save the plugin configuration file
            SavePluginCfgFile(installFolder);
        }

        /// <summary>
        /// Gets the Visual 2005/ 2008 plugin installation path.
        /// </summary>
        /// <param name="vsVersion">The visual studio version</param>
        /// <returns>The path to install the plugin, or null if visual studio wasn't found.</returns>
        private static string GetVsAddInPath(string vsVersion)
        {
            string keyName = string.Format("HKEY_CURRENT_USER\\Software\\Microsoft\\VisualStudio\\{0}", vsVersion);
            // A missing key or value gives null, which callers treat as that version not being
            // installed. The null default must stay; a non-string value would make this cast
            // throw.
            string vsPath = (string)Registry.GetValue(keyName, "VisualStudioLocation", null);
            if (vsPath == null)
            {
                return null;
            }

            vsPath = vsPath + Path.DirectorySeparatorChar + "Addins";
            if (!Directory.Exists(vsPath))
            {
                Directory.CreateDirectory(vsPath);
            }
            // Only the caller deletes or writes this file. Creating the Addins folder here means a
            // lookup made for uninstall or for the pre-install check also leaves the folder
            // behind.
            vsPath += Path.DirectorySeparatorChar + "XmlSchemaAddon.AddIn";

            return vsPath;
        }

        /// <summary>
        /// Save the plugin configuration file to the visual studio addins folder
        /// </summary>
        /// <param name="installPath">The installation folder.</param>
        private static void SavePluginCfgFile(string installPath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(new MemoryStream(global::PostInstaller.Properties.Resources.XmlSchemaAddon));

            string assemblyStr = doc.DocumentElement["Addin"]["Assembly"].InnerText;
            // The resource holds a bare assembly file name, so the install folder (ending with a
            // separator) is prefixed. If the folder is C:\Tools\ and the name is X.dll, the result
            // is C:\Tools\X.dll.
            doc.DocumentElement["Addin"]["Assembly"].InnerText = installPath + assemblyStr;

            string vsPath = GetVsAddInPath("9.0");
            if (vsPath != null)
            {
                foreach (XmlElement element in doc.DocumentElement.ChildNodes)
                {
                    // Element names are matched case-insensitively. Each match must have a Version
                    // child, otherwise the indexer returns null and the assignment throws.
                    if (element != null && string.Compare(element.Name, "HostApplication", true) == 0)
                    {
                        //update the HostApp version number
                        element["Version"].InnerText = "9.0";
                    }
                }
                doc.Save(vsPath);
            }

            // The same document is reused after the 9.0 save, so every HostApplication Version
            // must be overwritten again. Leaving this loop out would write 9.0 into the 8.0 file.
            vsPath = GetVsAddInPath("8.0");
            if (vsPath != null)
            {
                foreach (XmlElement element in doc.DocumentElement.ChildNodes)
                {
                    if (element != null && string.Compare(element.Name, "HostApplication", true) == 0)
                    {
                        //update the HostApp version number
                        element["Version"].InnerText = "8.0";
                    }
                }
                doc.Save(vsPath);
            }            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
