/*
 * Shows a Visual Studio wizard that turns an XML schema file from a project in the open solution
 * into a COM-visible .NET class library. The constructor finds xsd.exe and regasm.exe through the
 * registry, and the Load handler refuses to run without a solution, projects or xsd.exe. Each
 * selection handler fills the next control and calls UpdateUI, which shows or hides the later
 * controls step by step. Execute sends the data through xsd.exe, the wrapper generators and the
 * compiler, puts the results in the selected project and can register the assembly for COM.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using EnvDTE;
using EnvDTE80;
using Microsoft.Win32;
using ICSharpCode.NRefactory;
using Process = System.Diagnostics.Process;
using XmlSchemaWrapperGen;

namespace XmlSchemaAddon
{
    internal class XmlSchemaWizard : Form
    {
        /// <summary>
        /// Owns the tooltip component, so disposing it in Dispose also releases the tooltip.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ComboBox comboBoxSelProject;
        private System.Windows.Forms.Label labelWelcome;
        private System.Windows.Forms.ComboBox comboBoxSelSchema;
        private System.Windows.Forms.CheckBox checkBoxGenDll;
        private System.Windows.Forms.TextBox textBoxNamespace;
        private System.Windows.Forms.Label labelNamespace;
        private System.Windows.Forms.ToolTip toolTipXmlWizard;
        private System.Windows.Forms.CheckBox checkBoxGenCode;
        private System.Windows.Forms.CheckBox checkBoxRegDll;
        private System.Windows.Forms.Label labelFactoryGuid;
        private System.Windows.Forms.TextBox textBoxFactoryClassGuid;
        private System.Windows.Forms.Button buttonGenFactoryGuid;
        private System.Windows.Forms.Button buttonGenFactoryInterfaceGuid;
        private System.Windows.Forms.Label labelFacroryInterfaceGuid;
        private System.Windows.Forms.TextBox textBoxFactoryInterfaceGuid;
        private System.Windows.Forms.TextBox textBoxAssemblyName;
        private System.Windows.Forms.Label labelAssemblyName;
        private System.Windows.Forms.Button buttonExecute;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.ComboBox comboBoxSelCodeLanguage;
        private System.Windows.Forms.CheckBox checkBoxGenerateTLB;

        /// <summary>
        /// The solution passed to the constructor; Load closes the form when it is null or not
        /// open.
        /// </summary>
        private Solution m_vsSolution;
        /// <summary>
        /// Full path of xsd.exe built from the SDK registry value; it stays null when that value is
        /// missing.
        /// </summary>
        private String m_xsdToolPath;
        /// <summary>
        /// Full path of regasm.exe, or null when the file can't be found; RegisterAssembly warns
        /// and UnRegisterAssemblyFile does nothing when it is null.
        /// </summary>
        private String m_regasmPath;

        /// <summary>
        /// Disposes the designer container when disposing is true, then lets the base form release
        /// the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.comboBoxSelProject = new System.Windows.Forms.ComboBox();
            this.labelWelcome = new System.Windows.Forms.Label();
            this.comboBoxSelSchema = new System.Windows.Forms.ComboBox();
            this.checkBoxGenDll = new System.Windows.Forms.CheckBox();
            this.textBoxNamespace = new System.Windows.Forms.TextBox();
            this.labelNamespace = new System.Windows.Forms.Label();
            this.toolTipXmlWizard = new System.Windows.Forms.ToolTip(this.components);
            this.checkBoxRegDll = new System.Windows.Forms.CheckBox();
            this.labelFactoryGuid = new System.Windows.Forms.Label();
            this.textBoxFactoryClassGuid = new System.Windows.Forms.TextBox();
            this.buttonGenFactoryGuid = new System.Windows.Forms.Button();
            this.buttonGenFactoryInterfaceGuid = new System.Windows.Forms.Button();
            this.textBoxFactoryInterfaceGuid = new System.Windows.Forms.TextBox();
            this.textBoxAssemblyName = new System.Windows.Forms.TextBox();
            this.comboBoxSelCodeLanguage = new System.Windows.Forms.ComboBox();
            this.checkBoxGenerateTLB = new System.Windows.Forms.CheckBox();
            this.checkBoxGenCode = new System.Windows.Forms.CheckBox();
            this.labelFacroryInterfaceGuid = new System.Windows.Forms.Label();
            this.labelAssemblyName = new System.Windows.Forms.Label();
            this.buttonExecute = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // comboBoxSelProject
            // 
            this.comboBoxSelProject.FormattingEnabled = true;
            this.comboBoxSelProject.Location = new System.Drawing.Point(27, 84);
            this.comboBoxSelProject.Name = "comboBoxSelProject";
            this.comboBoxSelProject.Size = new System.Drawing.Size(219, 21);
            this.comboBoxSelProject.TabIndex = 0;
            this.comboBoxSelProject.Text = "Select project from the current solution";
            this.toolTipXmlWizard.SetToolTip(this.comboBoxSelProject, "Select project from the current solution to add the XML schema objects to.");
            this.comboBoxSelProject.SelectedIndexChanged += new System.EventHandler(this.comboBoxSelProject_SelectedIndexChanged);
            // 
            // labelWelcome
            // 
            this.labelWelcome.Font = new System.Drawing.Font("Tahoma", 9.0f, System.Drawing.FontStyle.Bold);
            this.labelWelcome.Location = new System.Drawing.Point(24, 6);
            this.labelWelcome.Name = "labelWelcome";
            this.labelWelcome.Size = new System.Drawing.Size(327, 57);
            this.labelWelcome.TabIndex = 2;
            this.labelWelcome.Text = "Welcome to the XML schema objects generator. " +
                "This wizard will help you generate COM compatable XML proxy classes and allow r" +
                "eading writing and validating XML objects.";
            // 
            // comboBoxSelSchema
            // 
            this.comboBoxSelSchema.FormattingEnabled = true;
            this.comboBoxSelSchema.Location = new System.Drawing.Point(27, 112);
            this.comboBoxSelSchema.Name = "comboBoxSelSchema";
            this.comboBoxSelSchema.Size = new System.Drawing.Size(219, 21);
            this.comboBoxSelSchema.TabIndex = 3;
            this.comboBoxSelSchema.Text = "Select XML schema from the project";
            this.toolTipXmlWizard.SetToolTip(this.comboBoxSelSchema, "Select XML schema file from the project.");
            this.comboBoxSelSchema.Visible = false;
            this.comboBoxSelSchema.SelectedIndexChanged += new
                System.EventHandler(this.comboBoxSelSchema_SelectedIndexChanged);
            // 
            // checkBoxGenDll
            // 
            this.checkBoxGenDll.AutoSize = true;
            this.checkBoxGenDll.Checked = true;
            this.checkBoxGenDll.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxGenDll.Location = new System.Drawing.Point(36, 261);
            this.checkBoxGenDll.Name = "checkBoxGenDll";
            this.checkBoxGenDll.Size = new System.Drawing.Size(127, 17);
            this.checkBoxGenDll.TabIndex = 5;
            this.checkBoxGenDll.Text = "Generate class library";
            this.toolTipXmlWizard.SetToolTip(this.checkBoxGenDll, "Generate .NET class library file (DLL).");
            this.checkBoxGenDll.UseVisualStyleBackColor = true;
            this.checkBoxGenDll.Visible = false;
            this.checkBoxGenDll.CheckedChanged += new System.EventHandler(this.checkBoxGenDll_CheckedChanged);
            // 
            // textBoxNamespace
            // 
            this.textBoxNamespace.Location = new System.Drawing.Point(27, 238);
            this.textBoxNamespace.Name = "textBoxNamespace";
            this.textBoxNamespace.Size = new System.Drawing.Size(324, 20);
            this.textBoxNamespace.TabIndex = 6;
            this.toolTipXmlWizard.SetToolTip(this.textBoxNamespace, "The namespace of the generated objects.");
            this.textBoxNamespace.Visible = false;
            // 
            // labelNamespace
            // 
            this.labelNamespace.AutoSize = true;
            this.labelNamespace.Location = new System.Drawing.Point(24, 222);
            this.labelNamespace.Name = "labelNamespace";
            this.labelNamespace.Size = new System.Drawing.Size(124, 13);
            this.labelNamespace.TabIndex = 7;
            this.labelNamespace.Text = "XML objects namespace";
            this.labelNamespace.Visible = false;
            // 
            // checkBoxRegDll
            // 
            this.checkBoxRegDll.AutoSize = true;
            this.checkBoxRegDll.Location = new System.Drawing.Point(51, 302);
            this.checkBoxRegDll.Name = "checkBoxRegDll";
            this.checkBoxRegDll.Size = new System.Drawing.Size(181, 17);
            this.checkBoxRegDll.TabIndex = 9;
            this.checkBoxRegDll.Text = "Register assembly for COM types";
            this.toolTipXmlWizard.SetToolTip(this.checkBoxRegDll, "Exposes the XML objects to COM .");
            this.checkBoxRegDll.UseVisualStyleBackColor = true;
            this.checkBoxRegDll.Visible = false;
            this.checkBoxRegDll.CheckedChanged += new System.EventHandler(this.checkBoxRegDll_CheckedChanged);
            // 
            // labelFactoryGuid
            // 
            this.labelFactoryGuid.AutoSize = true;
            this.labelFactoryGuid.Location = new System.Drawing.Point(24, 142);
            this.labelFactoryGuid.Name = "labelFactoryGuid";
            this.labelFactoryGuid.Size = new System.Drawing.Size(119, 13);
            this.labelFactoryGuid.TabIndex = 11;
            this.labelFactoryGuid.Text = "XML Factory class Guid";
            this.toolTipXmlWizard.SetToolTip(this.labelFactoryGuid, "The COM Guid for the factory class that creates all the XML objects readers and w" +
                    "riters");
            this.labelFactoryGuid.Visible = false;
            // 
            // textBoxFactoryClassGuid
            // 
            this.textBoxFactoryClassGuid.Location = new System.Drawing.Point(27, 158);
            this.textBoxFactoryClassGuid.Name = "textBoxFactoryClassGuid";
            this.textBoxFactoryClassGuid.Size = new System.Drawing.Size(255, 20);
            this.textBoxFactoryClassGuid.TabIndex = 10;
            this.toolTipXmlWizard.SetToolTip(this.textBoxFactoryClassGuid, "The COM Guid for the factory class that creates all the XML objects readers and w" +
                    "riters");
            this.textBoxFactoryClassGuid.Visible = false;
            // 
            // buttonGenFactoryGuid
            // 
            this.buttonGenFactoryGuid.Location = new System.Drawing.Point(289, 156);
            this.buttonGenFactoryGuid.Name = "buttonGenFactoryGuid";
            this.buttonGenFactoryGuid.Size = new System.Drawing.Size(62, 23);
            this.buttonGenFactoryGuid.TabIndex = 12;
            this.buttonGenFactoryGuid.Text = "Generate";
            this.toolTipXmlWizard.SetToolTip(this.buttonGenFactoryGuid, "Generate Guid");
            this.buttonGenFactoryGuid.UseVisualStyleBackColor = true;
            this.buttonGenFactoryGuid.Visible = false;
            this.buttonGenFactoryGuid.Click += new System.EventHandler(this.buttonGenFactoryGuid_Click);
            // 
            // buttonGenFactoryInterfaceGuid
            // 
            this.buttonGenFactoryInterfaceGuid.Location = new System.Drawing.Point(289, 197);
            this.buttonGenFactoryInterfaceGuid.Name = "buttonGenFactoryInterfaceGuid";
            this.buttonGenFactoryInterfaceGuid.Size = new System.Drawing.Size(62, 23);
            this.buttonGenFactoryInterfaceGuid.TabIndex = 15;
            this.buttonGenFactoryInterfaceGuid.Text = "Generate";
            this.toolTipXmlWizard.SetToolTip(this.buttonGenFactoryInterfaceGuid, "Generate Guid");
            this.buttonGenFactoryInterfaceGuid.UseVisualStyleBackColor = true;
            this.buttonGenFactoryInterfaceGuid.Visible = false;
            this.buttonGenFactoryInterfaceGuid.Click += new
                System.EventHandler(this.buttonGenFactoryInterfaceGuid_Click);
            // 
            // textBoxFactoryInterfaceGuid
            // 
            this.textBoxFactoryInterfaceGuid.Location = new System.Drawing.Point(27, 199);
            this.textBoxFactoryInterfaceGuid.Name = "textBoxFactoryInterfaceGuid";
            this.textBoxFactoryInterfaceGuid.Size = new System.Drawing.Size(255, 20);
            this.textBoxFactoryInterfaceGuid.TabIndex = 13;
            this.toolTipXmlWizard.SetToolTip(this.textBoxFactoryInterfaceGuid, "The COM Guid for the factory class that creates all the XML objects readers and w" +
                    "riters");
            this.textBoxFactoryInterfaceGuid.Visible = false;
            // 
            // textBoxAssemblyName
            // 
            this.textBoxAssemblyName.Location = new System.Drawing.Point(187, 277);
            this.textBoxAssemblyName.Name = "textBoxAssemblyName";
            this.textBoxAssemblyName.Size = new System.Drawing.Size(162, 20);
            this.textBoxAssemblyName.TabIndex = 16;
            this.toolTipXmlWizard.SetToolTip(this.textBoxAssemblyName, "The name of the assembly file.");
            this.textBoxAssemblyName.Visible = false;
            // 
            // comboBoxSelCodeLanguage
            // 
            this.comboBoxSelCodeLanguage.Enabled = false;
            this.comboBoxSelCodeLanguage.FormattingEnabled = true;
            this.comboBoxSelCodeLanguage.Location = new System.Drawing.Point(51, 341);
            this.comboBoxSelCodeLanguage.Name = "comboBoxSelCodeLanguage";
            this.comboBoxSelCodeLanguage.Size = new System.Drawing.Size(133, 21);
            this.comboBoxSelCodeLanguage.TabIndex = 20;
            this.comboBoxSelCodeLanguage.Text = "Select .NET language";
            this.toolTipXmlWizard.SetToolTip(this.comboBoxSelCodeLanguage, "Select .NET Language to generate code in.");
            this.comboBoxSelCodeLanguage.Visible = false;
            // 
            // checkBoxGenerateTLB
            // 
            this.checkBoxGenerateTLB.AutoSize = true;
            this.checkBoxGenerateTLB.Location = new System.Drawing.Point(234, 302);
            this.checkBoxGenerateTLB.Name = "checkBoxGenerateTLB";
            this.checkBoxGenerateTLB.Size = new System.Drawing.Size(123, 17);
            this.checkBoxGenerateTLB.TabIndex = 21;
            this.checkBoxGenerateTLB.Text = "Generate type library";
            this.toolTipXmlWizard.SetToolTip(this.checkBoxGenerateTLB, "Generate type library file for usage with non .NET languages.");
            this.checkBoxGenerateTLB.UseVisualStyleBackColor = true;
            this.checkBoxGenerateTLB.Visible = false;
            // 
            // checkBoxGenCode
            // 
            this.checkBoxGenCode.AutoSize = true;
            this.checkBoxGenCode.Enabled = false;
            this.checkBoxGenCode.Location = new System.Drawing.Point(36, 322);
            this.checkBoxGenCode.Name = "checkBoxGenCode";
            this.checkBoxGenCode.Size = new System.Drawing.Size(97, 17);
            this.checkBoxGenCode.TabIndex = 8;
            this.checkBoxGenCode.Text = "Generate code";
            this.checkBoxGenCode.UseVisualStyleBackColor = true;
            this.checkBoxGenCode.Visible = false;
            this.checkBoxGenCode.CheckedChanged += new System.EventHandler(this.checkBoxGenCode_CheckedChanged);
            // 
            // labelFacroryInterfaceGuid
            // 
            this.labelFacroryInterfaceGuid.AutoSize = true;
            this.labelFacroryInterfaceGuid.Location = new System.Drawing.Point(24, 183);
            this.labelFacroryInterfaceGuid.Name = "labelFacroryInterfaceGuid";
            this.labelFacroryInterfaceGuid.Size = new System.Drawing.Size(136, 13);
            this.labelFacroryInterfaceGuid.TabIndex = 14;
            this.labelFacroryInterfaceGuid.Text = "XML Factory interface Guid";
            this.labelFacroryInterfaceGuid.Visible = false;
            // 
            // labelAssemblyName
            // 
            this.labelAssemblyName.AutoSize = true;
            this.labelAssemblyName.Location = new System.Drawing.Point(48, 282);
            this.labelAssemblyName.Name = "labelAssemblyName";
            this.labelAssemblyName.Size = new System.Drawing.Size(83, 13);
            this.labelAssemblyName.TabIndex = 17;
            this.labelAssemblyName.Text = "Assembly name:";
            this.labelAssemblyName.Visible = false;
            // 
            // buttonExecute
            // 
            this.buttonExecute.Enabled = false;
            this.buttonExecute.Location = new System.Drawing.Point(207, 369);
            this.buttonExecute.Name = "buttonExecute";
            this.buttonExecute.Size = new System.Drawing.Size(75, 23);
            this.buttonExecute.TabIndex = 18;
            this.buttonExecute.Text = "Execute";
            this.buttonExecute.UseVisualStyleBackColor = true;
            this.buttonExecute.Click += new System.EventHandler(this.buttonExecute_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(88, 369);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 19;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // XmlSchemaWizard
            // 
            this.AcceptButton = this.buttonExecute;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(369, 401);
            this.ControlBox = false;
            this.Controls.Add(this.checkBoxGenerateTLB);
            this.Controls.Add(this.comboBoxSelCodeLanguage);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonExecute);
            this.Controls.Add(this.labelAssemblyName);
            this.Controls.Add(this.textBoxAssemblyName);
            this.Controls.Add(this.buttonGenFactoryInterfaceGuid);
            this.Controls.Add(this.labelFacroryInterfaceGuid);
            this.Controls.Add(this.textBoxFactoryInterfaceGuid);
            this.Controls.Add(this.buttonGenFactoryGuid);
            this.Controls.Add(this.labelFactoryGuid);
            this.Controls.Add(this.textBoxFactoryClassGuid);
            this.Controls.Add(this.checkBoxRegDll);
            this.Controls.Add(this.checkBoxGenCode);
            this.Controls.Add(this.labelNamespace);
            this.Controls.Add(this.textBoxNamespace);
            this.Controls.Add(this.checkBoxGenDll);
            this.Controls.Add(this.comboBoxSelSchema);
            this.Controls.Add(this.labelWelcome);
            this.Controls.Add(this.comboBoxSelProject);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "XmlSchemaWizard";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "XML Schema objects creation wizard";
            this.Load += new System.EventHandler(this.XmlSchemaWizard_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Helper classes

        /// <summary>
        /// Combo box item for a project: ToString returns the project name, so the list shows names
        /// while the handlers get the Project object back from SelectedItem.
        /// </summary>
        internal class ProjectObject
        {
            private Project m_project;

            internal ProjectObject(Project project)
            {
                m_project = project;
            }

            internal Project Project
            {
                get { return m_project; }
                set { m_project = value; }
            }

            public override string ToString()
            {
                return m_project.Name;
            }
        }

        /// <summary>
        /// Combo box item for a schema file: the list shows only the file name, and the selection
        /// handler uses the FileInfo to check that the file exists and to read it.
        /// </summary>
        internal class SchemaFile
        {
            private FileInfo m_file;

            internal SchemaFile(FileInfo schemaFile)
            {
                m_file = schemaFile;
            }

            internal FileInfo File
            {
                get { return m_file; }
                set { m_file = value; }
            }

            public override string ToString()
            {
                return m_file.Name;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Controls must be created before any other field is used. If the SDK registry value is
        /// missing, the method returns early and both tool paths stay null; Load then reports the
        /// missing xsd.exe and closes.
        /// </summary>
        public XmlSchemaWizard(Solution vsSolution)
        {
            this.InitializeComponent();

            m_vsSolution = vsSolution;

            String sdkPath =  Registry.GetValue(
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Microsoft SDKs\\Windows",
                "CurrentInstallFolder",
                null
                ) as String;

            if (sdkPath == null)
            {
                return;
            }

            // "bin" is appended straight to the registry value, so the value has to end with a
            // directory separator for the path to reach the SDK bin folder.
            this.m_xsdToolPath = sdkPath + @"bin" + Path.DirectorySeparatorChar + @"xsd.exe";

            m_regasmPath = Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\Software\\Microsoft\\.NETFramework",
                "InstallRoot",
                null
                ) as String;

            // The framework version folder is fixed here; Load checks that the resulting file
            // exists and sets the path to null if it doesn't.
            m_regasmPath += @"v2.0.50727" + Path.DirectorySeparatorChar + "regasm.exe";
        }
        #endregion

        #region UI methods

        /// <summary>
        /// Runs the checks from the most basic up: open solution, at least one project, then
        /// xsd.exe on disk. Each failure shows an error and closes the form. A missing regasm.exe
        /// isn't fatal: only registration is disabled.
        /// </summary>
        private void XmlSchemaWizard_Load(object sender, EventArgs e)
        {
            if (m_vsSolution == null || m_vsSolution.IsOpen == false)
            {
                MessageBox.Show(this, 
                    "Development environment has no active solution", 
                    "Can't generate XML schema proxy", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);

                Close();

                return;
            }

            if (m_vsSolution.Projects == null || m_vsSolution.Projects.Count < 1)
            {
                MessageBox.Show(this, 
                    "The current solution contains no projects", 
                    "Can't generate XML schema proxy", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);

                Close();

                return;
            }

            if (m_xsdToolPath == null || File.Exists(m_xsdToolPath) == false)
            {
                MessageBox.Show(this,
                    "Microsoft Windows SDK 6.0 and above is required",
                    "Can't locate Microsoft xsd.exe tool",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                Close();

                return;
            }

            if (m_regasmPath == null || File.Exists(m_regasmPath) == false)
            {
                m_regasmPath = null;
            }

            // Reached only after every check passed, so PopulateUiData can count on an open
            // solution with projects.
            PopulateUiData();
        }

        /// <summary>
        /// The three checkbox handlers only call UpdateUI, because each box controls whether the
        /// controls below it are shown.
        /// </summary>
        private void checkBoxGenDll_CheckedChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        private void checkBoxRegDll_CheckedChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }
        private void checkBoxGenCode_CheckedChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Guid.ToString gives the hyphenated 36-character form, which is upper-cased here; later
        /// it is parsed back with new Guid, so text the user edits into an invalid form makes
        /// generation fail with a message.
        /// </summary>
        private void buttonGenFactoryGuid_Click(object sender, EventArgs e)
        {
            textBoxFactoryClassGuid.Text = Guid.NewGuid().ToString().ToUpper();
        }

        private void buttonGenFactoryInterfaceGuid_Click(object sender, EventArgs e)
        {
            textBoxFactoryInterfaceGuid.Text = Guid.NewGuid().ToString().ToUpper();
        }

        /// <summary>
        /// The namespace must be non-empty and contain no spaces; ExecuteXsdTool also refuses
        /// quotes. After generation runs and its result is shown, the form closes either way.
        /// </summary>
        private void buttonExecute_Click(object sender, EventArgs e)
        {
            if (textBoxNamespace.Text.Length < 1)
            {
                MessageBox.Show(this, 
                    "Namespace for the generated code must be entered.", 
                    "Missing namespace", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);

                return;
            }

            if (textBoxNamespace.Text.Contains(" "))
            {
                MessageBox.Show(this, 
                    "Space characters can't be used for a namespace.", 
                    "Invalid namespace", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);

                return;
            }

            if (checkBoxGenDll.Enabled)
            {
                // The Execute button is enabled only through UpdateUI, which needs a selected
                // schema, so SelectedItem is a SchemaFile here.
                SchemaFile schemaFile = comboBoxSelSchema.SelectedItem as SchemaFile;

                if (GenerateClassLibraryForSchema(textBoxAssemblyName.Text, textBoxNamespace.Text, schemaFile.File) == false)
                {
                    MessageBox.Show(this, 
                        "Failed generating class library.", 
                        "Error", 
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(this, 
                        "Class library created successfully.", 
                        "Done", 
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.None);
                }
            }

            this.Close();
        }

        /// <summary>
        /// A negative index puts back the default tooltip. Otherwise the tooltip shows the project
        /// file, the schema list is rebuilt from the project's .xsd files, and the namespace box
        /// gets the project's default namespace.
        /// </summary>
        private void comboBoxSelProject_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.comboBoxSelProject.SelectedIndex < 0)
            {
                this.toolTipXmlWizard.SetToolTip(this.comboBoxSelProject,
                    "Select project from the current solution to add the XML schema objects to.");

                UpdateUI();

                return;
            }

            ProjectObject projObj = this.comboBoxSelProject.SelectedItem as ProjectObject;

            this.toolTipXmlWizard.SetToolTip(this.comboBoxSelProject,
                projObj.Project.FileName);

            comboBoxSelSchema.Items.Clear();
            
            List<FileInfo> projFiles = IDECodeLibrary.GetProjectFiles(projObj.Project, ".xsd");

            foreach (FileInfo f in projFiles)
            {
                comboBoxSelSchema.Items.Add(new SchemaFile(f));
            }

            String namespaceName = IDECodeLibrary.GetProjectDefaultNamespace(projObj.Project);

            // A project with no default namespace leaves the box empty, so Execute asks the user
            // to enter one.
            if (namespaceName == null)
            {
                namespaceName = string.Empty;
            }

            textBoxNamespace.Text = namespaceName;

            // If the project has no .xsd files, UpdateUI hides the schema combo and clears it.
            UpdateUI();
        }

        /// <summary>
        /// Before a schema is accepted, the file must still exist and must parse as an XML schema.
        /// The assembly name is then set from the schema name, e.g. orders.xsd gives orders.dll.
        /// </summary>
        private void comboBoxSelSchema_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBoxSelSchema.SelectedIndex < 0)
            {
                toolTipXmlWizard.SetToolTip(comboBoxSelSchema, "Select XML schema file from the project.");

                UpdateUI();

                return;
            }

            SchemaFile schemaFile = comboBoxSelSchema.SelectedItem as SchemaFile;

            if (schemaFile.File.Exists == false)
            {
                MessageBox.Show(this, 
                    "Can't locate the file " + schemaFile.File.FullName, 
                    "Schema file not exist", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);

                // Setting the index back to -1 raises this handler again and takes the negative
                // branch, which puts back the tooltip and refreshes the UI.
                comboBoxSelSchema.SelectedIndex = -1;

                return;
            }

            if (ValidateSchemaFile(schemaFile) == false)
            {
                 MessageBox.Show(this, 
                     "The file " + schemaFile.File.FullName + " don't contains valid XML schema", 
                     "Invalid schema file", 
                     MessageBoxButtons.OK, 
                     MessageBoxIcon.Error);

                comboBoxSelSchema.SelectedIndex = -1;
                return;
            }

            toolTipXmlWizard.SetToolTip(comboBoxSelSchema, schemaFile.File.FullName);

            textBoxAssemblyName.Text = Path.GetFileNameWithoutExtension(schemaFile.File.Name) + ".dll";

            UpdateUI();
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// Calls the GUID button handlers directly so both GUID boxes start filled; those handlers
        /// don't use sender or e, so nulls are fine. Then it lists every project in the solution
        /// and the two language choices.
        /// </summary>
        private void PopulateUiData()
        {
            buttonGenFactoryGuid_Click(null, null);
            buttonGenFactoryInterfaceGuid_Click(null, null);

            comboBoxSelProject.Items.Clear();

            foreach (Project p in m_vsSolution.Projects)
            {
                comboBoxSelProject.Items.Add(new ProjectObject(p));
            }

            comboBoxSelCodeLanguage.Items.Clear();

            comboBoxSelCodeLanguage.Items.Add(ProjectLanguage.CS);
            comboBoxSelCodeLanguage.Items.Add(ProjectLanguage.VB);
        }

        /// <summary>
        /// Visibility flows down in steps: the schema combo needs a project and at least one
        /// schema; the GUID, namespace and option controls need a chosen schema; the assembly name
        /// and register box need the library box checked; the type library box needs the register
        /// box checked.
        /// </summary>
        private void UpdateUI()
        {
            if (comboBoxSelProject.SelectedIndex < 0 || comboBoxSelSchema.Items.Count == 0)
            {
                comboBoxSelSchema.Visible = false;
            }
            else
            {
                comboBoxSelSchema.Visible = true;
            }

            // Hiding the schema combo also clears its items and selection, so the selection tests
            // below can't pass on a schema from an earlier project.
            if (comboBoxSelSchema.Visible == false)
            {
                comboBoxSelSchema.Items.Clear();
                comboBoxSelSchema.SelectedIndex = -1;
            }

            labelFactoryGuid.Visible =
                textBoxFactoryClassGuid.Visible =
                buttonGenFactoryGuid.Visible =
                labelFacroryInterfaceGuid.Visible =
                textBoxFactoryInterfaceGuid.Visible =
                buttonGenFactoryInterfaceGuid.Visible =
                labelNamespace.Visible =
                textBoxNamespace.Visible = 
                this.checkBoxGenCode.Visible =
                this.checkBoxGenDll.Visible = (comboBoxSelSchema.SelectedIndex > -1);

            this.checkBoxRegDll.Visible = this.labelAssemblyName.Visible = this.textBoxAssemblyName.Visible = 
                (checkBoxGenDll.Visible && checkBoxGenDll.Checked);

            this.checkBoxGenerateTLB.Visible = (this.checkBoxRegDll.Visible && this.checkBoxRegDll.Checked);

            this.comboBoxSelCodeLanguage.Visible =
                (checkBoxGenCode.Visible && checkBoxGenCode.Checked);

            // Execute can be used when a class library will be built, or when code generation is
            // on and a language is chosen.
            this.buttonExecute.Enabled = ((checkBoxGenDll.Visible && checkBoxGenDll.Checked) ||
                (comboBoxSelCodeLanguage.Visible && comboBoxSelCodeLanguage.SelectedIndex > -1));
        }

        /// <summary>
        /// Returns false if the file can't be opened or doesn't parse. XmlSchema.Read with a null
        /// handler throws on schema errors, which the catch turns into false.
        /// </summary>
        private Boolean ValidateSchemaFile(SchemaFile file)
        {
            StreamReader reader = null;

            try
            {
                reader = file.File.OpenText();
            }
            catch
            {
                return (false);
            }

            try
            {
                XmlTextReader xmlReader = new XmlTextReader(reader);

                // With no resolver, external entities and referenced documents aren't fetched
                // while the schema is parsed.
                xmlReader.XmlResolver = null;

                XmlSchema.Read(xmlReader, null);
            }
            catch
            {
                return (false);
            }
            finally
            {
                // Closing the StreamReader closes the file under the XmlTextReader too; the
                // finally runs on both the success and the failure path.
                reader.Close();
            }

            return (true);
        }

        /// <summary>
        /// Runs regasm on the assembly, adding /tlb when the type library box is checked, so the
        /// arguments are /tlb "&lt;path&gt;" or just "&lt;path&gt;". Waits for it to finish and
        /// succeeds only on exit code 0. A start failure nulls the process and returns false.
        /// </summary>
        private Boolean RegisterAssembly(string assemblyPath)
        {
            if (m_regasmPath == null)
            {
                MessageBox.Show(
                    this,
                    "Cannot locate regasm.exe",
                    "Can't register the generated assembly",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return (false);
            }

            Process registerProcess = null;
            String processArgs = this.checkBoxGenerateTLB.Checked ? "/tlb \"" + assemblyPath + "\"" : "\"" + assemblyPath + "\"";

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(this.m_regasmPath, processArgs);

                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;

                registerProcess = new Process();

                registerProcess.StartInfo = startInfo;
                registerProcess.Start();
                registerProcess.WaitForExit();
            }
            catch
            {
                registerProcess = null;
            }

            return (registerProcess != null && registerProcess.ExitCode == 0);
        }

        /// <summary>
        /// The namespace goes into the command line without quotes, so a quote in it would upset
        /// the argument parsing; such a namespace is refused before anything starts.
        /// </summary>
        private bool ExecuteXsdTool(String namespaceName, FileInfo xsdFile, String outputPath)
        {
            if (namespaceName != null && namespaceName.IndexOf('"') >= 0)
            {
                return (false);
            }

            // For orders.xsd and namespace My.Schemas this becomes "<full path>\orders.xsd" /c
            // /l:cs /n:My.Schemas "/o:<folder>". /c asks for classes, and the language is always
            // C# whatever the language combo shows.
            String xsdArgs = "\"{0}\" /c /l:{1} /n:{2} \"/o:{3}\"";

            xsdArgs = String.Format(
                xsdArgs,
                xsdFile.FullName,
                "cs",
                namespaceName,
                outputPath);

            Process process = null;

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(this.m_xsdToolPath, xsdArgs);

                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;

                process = new Process();

                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
            }
            catch
            {
                process = null;
            }

            // Success means the process started, ended and returned exit code 0; an exception
            // while starting it gives false.
            return (process != null && process.ExitCode == 0);
        }

        /// <summary>
        /// Must only be called while a project is selected; otherwise the cast gives null and
        /// reading Project throws.
        /// </summary>
        private Project GetSelectedProject()
        {
            ProjectObject projObj = this.comboBoxSelProject.SelectedItem as ProjectObject;

            return projObj.Project;
        }

        /// <summary>
        /// Before a new build is moved into the project, every project file whose name matches
        /// (case does not count) is unregistered with regasm /u. Errors from those runs are
        /// ignored, and nothing happens without regasm.
        /// </summary>
        private void UnRegisterAssemblyFile(String fileName)
        {
            if (m_regasmPath == null)
            {
                return;
            }

            List<FileInfo> projFiles = IDECodeLibrary.GetProjectFiles(this.GetSelectedProject(), null);

            foreach (FileInfo fi in projFiles)
            {
                if (string.Compare(fi.Name, fileName, true) == 0)
                {
                    Process unregisterProcess = null;

                    try
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo(this.m_regasmPath, "/u \"" + fi.FullName + "\"");

                        startInfo.CreateNoWindow = true;
                        startInfo.UseShellExecute = false;

                        unregisterProcess = new Process();

                        unregisterProcess.StartInfo = startInfo;
                        unregisterProcess.Start();
                        unregisterProcess.WaitForExit();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Pipeline: xsd.exe writes the proxy classes to the temp folder; the interface and
        /// implementation generators add COM wrapper sources; the three sources are compiled into a
        /// temp assembly; the old registration is removed; then the documentation, assembly and a
        /// readme are moved into the project, and registration can follow. For orders.xsd and
        /// orders.dll the project folder is orders_Objects, and the documentation file is
        /// orders.xml. Any exception is shown and gives false.
        /// </summary>
        private Boolean GenerateClassLibraryForSchema(String assemblyName, String namespaceName, FileInfo xsdFile)
        {
            String outputComInterfaceFilePath = null;
            String outputComWrapperFilePath = null;

            try
            {
                String outputFolder = Path.GetTempPath();

                // The temp path usually ends in a separator. Trimming it keeps the quoted /o:
                // argument from ending in a backslash right before its closing quote, which
                // command-line parsing would read as an escaped quote.
                if (outputFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    outputFolder = outputFolder.Substring(0, outputFolder.Length - 1);
                }

                Trace.TraceInformation("+Executing xsd.exe" + Environment.NewLine);

                if (ExecuteXsdTool(namespaceName, xsdFile, outputFolder) == false)
                {
                    return (false);
                }

                Trace.TraceInformation("-Done executing xsd.exe" + Environment.NewLine);

                Trace.TraceInformation("+Opening proxy classes file" + Environment.NewLine);
                
                // xsd.exe names its output after the schema, so orders.xsd is expected to produce
                // orders.cs in the output folder; if that file is missing, the run fails.
                FileInfo xsdProxyCodeFile = new FileInfo(outputFolder + Path.DirectorySeparatorChar +
                    Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(xsdFile.Name) + ".cs");

                if (xsdProxyCodeFile.Exists == false)
                {
                    return (false);
                }

                StreamReader reader = xsdProxyCodeFile.OpenText();

                String xsdProxyCodeText = reader.ReadToEnd();

                reader.Close();

                Trace.TraceInformation("-Done reading proxy classes file" + Environment.NewLine);

                // GetTempFileName creates empty files and returns their names; the generators
                // write into them, and the finally block deletes them.
                outputComInterfaceFilePath = Path.GetTempFileName();
                outputComWrapperFilePath = Path.GetTempFileName();

                Trace.TraceInformation("+Opennng schema file " + Environment.NewLine);

                // The schema text is read at once and handed to the wrapper generator below, so the
                // reader is closed before either generator runs.
                StreamReader schemaReader = xsdFile.OpenText();

                String schemaText = schemaReader.ReadToEnd();

                schemaReader.Close();

                Trace.TraceInformation("-Done opennng schema file " + Environment.NewLine);

                Trace.TraceInformation("+Creating com wrapper interfaces file" + Environment.NewLine);

                // Both generators parse the same proxy source text, each through its own
                // StringReader. The interface side gets the factory interface GUID, and the
                // implementation side gets the factory class GUID and the full schema text.
                InterfaceGenerator intGen = new InterfaceGenerator();

                intGen.CreateComWrapperInterface(
                    new StringReader(xsdProxyCodeText),
                    SupportedLanguage.CSharp,
                    new Guid(this.textBoxFactoryInterfaceGuid.Text),
                    outputComInterfaceFilePath);

                Trace.TraceInformation("-Done creating com wrapper interfaces file" + Environment.NewLine);

                Trace.TraceInformation("+Creating com wrapper implementation file" + Environment.NewLine);

                ImplementationGenerator impGen = new ImplementationGenerator();

                impGen.CreateComWrapper(
                    new StringReader(xsdProxyCodeText),
                    SupportedLanguage.CSharp,
                    new Guid(this.textBoxFactoryClassGuid.Text),
                    outputComWrapperFilePath,
                    schemaText);

                Trace.TraceInformation("-Done creating com wrapper implementation file" + Environment.NewLine);

                Trace.TraceInformation("+Saving proxy code to file" + Environment.NewLine);
                
                StreamWriter writer = new StreamWriter(xsdProxyCodeFile.FullName, false);

                writer.Write(xsdProxyCodeText);
                writer.Close();

                Trace.TraceInformation("-Done saving proxy code to file" + Environment.NewLine);

                // The compiler gets the proxy classes, the COM interfaces and the COM wrapper
                // implementation.
                List<String> codeFiles = new List<String>();

                codeFiles.Add(xsdProxyCodeFile.FullName);
                codeFiles.Add(outputComInterfaceFilePath);
                codeFiles.Add(outputComWrapperFilePath);

                // The documentation file is expected in the temp folder, named after the assembly
                // without its extension: orders.dll gives orders.xml.
                String xsdDocumentationFile = outputFolder + Path.DirectorySeparatorChar +
                    Path.GetFileNameWithoutExtension(assemblyName) + ".xml";

                String generatedAssemblyPath = outputFolder + Path.DirectorySeparatorChar + assemblyName;

                // A stale assembly from an earlier run is removed before compiling, so it can't be
                // taken for new output.
                if (File.Exists(generatedAssemblyPath))
                {
                    File.Delete(generatedAssemblyPath);
                }

                Trace.TraceInformation("+Starting to compile" + Environment.NewLine);

                impGen.CompileCSharpCode(codeFiles, generatedAssemblyPath, true);

                Trace.TraceInformation("-Done compiling" + Environment.NewLine);

                String schemaName = Path.GetFileNameWithoutExtension(xsdFile.Name);

                Trace.TraceInformation("+Uneregistering assembly" + Environment.NewLine);

                // Runs before the new assembly replaces the old one in the project, while the old
                // file can still be unregistered.
                UnRegisterAssemblyFile(this.textBoxAssemblyName.Text);

                Trace.TraceInformation("-Done uneregistering assembly" + Environment.NewLine);

                Trace.TraceInformation("+Moving xml documentation to project folder" + Environment.NewLine);

                // The documentation, assembly and readme all go to the same schema-named folder,
                // and each gets build action None so the project build ignores them.
                ProjectItem docPrjItem = IDECodeLibrary.MoveFileToProjectFolder(
                    new FileInfo(xsdDocumentationFile), schemaName + "_Objects", GetSelectedProject());

                IDECodeLibrary.SetItemBuildAction(docPrjItem, IDECodeLibrary.BuildAction.None);

                Trace.TraceInformation("-Done moving xml documentation to project folder" + Environment.NewLine);

                Trace.TraceInformation("+Moving class library to project folder" + Environment.NewLine);

                ProjectItem generatedProjectItem = IDECodeLibrary.MoveFileToProjectFolder(
                    new FileInfo(generatedAssemblyPath), schemaName + "_Objects", GetSelectedProject());

                Trace.TraceInformation("-Done moving class library to project folder" + Environment.NewLine);

                // The assembly's path inside the project is read back here, because the readme and
                // registration must point at that copy and not the temp one.
                String generatedAssemblyDestPath = (String)IDECodeLibrary.GetProjectItemProperty(
                    generatedProjectItem, IDECodeLibrary.ProjectItemProperty.FullPath);

                IDECodeLibrary.SetItemBuildAction(generatedProjectItem, IDECodeLibrary.BuildAction.None);

                Trace.TraceInformation("+Moving readme file to project folder" + Environment.NewLine);

                // The readme is created only after the move, because PrintLIBID reads the assembly
                // at its project path.
                ProjectItem readmeProjectItem = IDECodeLibrary.MoveFileToProjectFolder(
                            CreateReadmeFile(Path.GetTempPath() + schemaName + ".txt", generatedAssemblyDestPath), 
                            schemaName + "_Objects", GetSelectedProject());

                Trace.TraceInformation("-Done moving readme file to project folder" + Environment.NewLine);

                IDECodeLibrary.SetItemBuildAction(readmeProjectItem, IDECodeLibrary.BuildAction.None);

                Trace.TraceInformation("+Deleting proxy file" + Environment.NewLine);

                xsdProxyCodeFile.Delete();

                Trace.TraceInformation("-Done deleting proxy file" + Environment.NewLine);

                // If a copy is still at the temp path after the move, it is removed.
                if (File.Exists(generatedAssemblyPath))
                {
                    File.Delete(generatedAssemblyPath);
                }

                // Without the register box the run ends here as a success; otherwise regasm's
                // result decides the return value.
                if (this.checkBoxRegDll.Checked == false)
                {
                    return (true);
                }

                Trace.TraceInformation("+Registering assembly file" + Environment.NewLine);

                return RegisterAssembly(generatedAssemblyDestPath);
            }
            catch (Exception ex)
            {
                // Covers failures from the generators, the compiler, GUID parsing and the project
                // operations.
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return (false);
            }
            finally
            {
                // The interface and wrapper sources are temporary, whether the run succeeded or not.
                if (outputComInterfaceFilePath != null)
                {
                    File.Delete(outputComInterfaceFilePath);
                }

                if (outputComWrapperFilePath != null)
                {
                    File.Delete(outputComWrapperFilePath);
                }
            }
        }

        /// <summary>
        /// Rewrites a text file listing the COM GUIDs and returns its FileInfo for the move into
        /// the project. The type library ID line is added only if PrintLIBID runs, exits with 0 and
        /// prints at least one line.
        /// </summary>
        private FileInfo CreateReadmeFile(String filePath, String generatedAssemblyPath)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }

            StreamWriter writer = fileInfo.CreateText();

            writer.WriteLine("COM guids specification for COM access:");
            writer.WriteLine();

            // Get the path of the add-in which contains PrintLIBID.exe
            String printLibIdPath = Assembly.GetExecutingAssembly().Location;
            
            // PrintLIBID.exe is looked for in the folder of the running add-in assembly.
            printLibIdPath = Path.GetDirectoryName(printLibIdPath) +
                              Path.DirectorySeparatorChar + "PrintLIBID.exe";
            Process process = null;
            String lineFromOutput = null;

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(printLibIdPath, "\"" + generatedAssemblyPath + "\"");

                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;

                process = new Process();

                process.StartInfo = startInfo;
                process.Start();

                // All standard output is read before WaitForExit, so a full output pipe can't keep
                // the child from exiting. Only the last line read is kept as the ID.
                while (process.StandardOutput.EndOfStream == false)
                {
                    lineFromOutput = process.StandardOutput.ReadLine();
                }

                process.WaitForExit();

                if (process.ExitCode == 0 && lineFromOutput != null)
                {
                    writer.WriteLine("\tLIBID: {0}", lineFromOutput);
                    writer.WriteLine();
                }
            }
            catch
            {
            }

            // These come straight from the text boxes, which are the same values parsed into GUIDs
            // for the generators.
            writer.WriteLine("\tFactory interface COM guid: {0}", this.textBoxFactoryInterfaceGuid.Text);
            writer.WriteLine();

            writer.WriteLine("\tFactory class COM guid: {0}", this.textBoxFactoryClassGuid.Text);

            writer.Close();

            // Mono's FileInfo keeps the state read before the file was created, and MoveTo trusts it.
            fileInfo.Refresh();

            return fileInfo;
        }

        #endregion
    }
}
