/*
 * Registers one named command with the Visual Studio automation model and, when the host executes
 * it, opens the XML schema wizard on the host's open solution. OnConnection must come first,
 * because it stores the DTE2 and AddIn objects that command registration and Exec use. QueryStatus
 * and Exec act only on the full command name, which is this class's full type name, a dot and
 * CommandName, and leave any other command to the host.
 */
using System;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace XmlSchemaAddon
{
    /// <summary>
    /// The add-in's entry point: Visual Studio creates it through the .AddIn file, and its one
    /// command opens the XML schema wizard on the open solution.
    /// </summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        private const String CommandName = "XmlSchemaWizard";

        private DTE2 m_applicationObject;
        private AddIn m_addInInstance;

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            m_applicationObject = (DTE2)application;
            m_addInInstance = (AddIn)addInInst;

            // The command is added only in UI-setup mode; in every other connect mode the method
            // just keeps the host objects.
            if (connectMode == ext_ConnectMode.ext_cm_UISetup)
            {
                object[] contextGuids = new object[] { };
                Commands2 commands = (Commands2)m_applicationObject.Commands;

                // The status argument adds the Supported and Enabled flags; since they are
                // separate bits, their sum equals their bitwise OR.
                commands.AddNamedCommand2(m_addInInstance, CommandName, "XML Schema objects...",
                    "Generates COM compatible XML schema objects", true, 59, ref contextGuids,
                    (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled,
                    (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
            }
        }

        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Requests that want status text get no answer, so status stays as the host passed it.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone &&
                commandName == this.GetType().FullName + "." + CommandName)
            {
                status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
        }

        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            // Stays false for any other command, so the host can route that command elsewhere.
            handled = false;

            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault &&
                commandName == this.GetType().FullName + "." + CommandName)
            {
                // ShowDialog blocks until the wizard closes, and then the using block disposes it.
                using (XmlSchemaWizard wizard = new XmlSchemaWizard(m_applicationObject.Solution))
                {
                    wizard.ShowDialog();
                }

                handled = true;
            }
        }
    }
}
