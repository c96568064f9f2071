using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share Mono's registry and the display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Paths of the built toolset, scratch folders and the registry values the tests set.</summary>
    internal static class Sandbox
    {
        internal static readonly string Root = FindRoot();
        internal static readonly string AddinFolder = Path.Combine(Root, "build", "addin");
        internal static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        internal const string Vs8 = @"HKEY_CURRENT_USER\Software\Microsoft\VisualStudio\8.0";
        internal const string Vs9 = @"HKEY_CURRENT_USER\Software\Microsoft\VisualStudio\9.0";
        internal const string Sdk = @"HKEY_CURRENT_USER\Software\Microsoft\Microsoft SDKs\Windows";
        internal const string Framework = @"HKEY_LOCAL_MACHINE\Software\Microsoft\.NETFramework";

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "XmlSchemaAddon.slnx")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        internal static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "xsa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Sets a registry value, or with null removes the whole key.</summary>
        internal static void SetValue(string key, string name, string value)
        {
            if (value != null)
            {
                Registry.SetValue(key, name, value);
                return;
            }
            int hive = key.IndexOf('\\');
            RegistryKey root = key.StartsWith("HKEY_CURRENT_USER") ? Registry.CurrentUser : Registry.LocalMachine;
            root.DeleteSubKeyTree(key.Substring(hive + 1), false);
        }

        /// <summary>Runs a program of the toolset as its users do, under mono; returns exit code and output.</summary>
        internal static Tuple<int, string> Run(string exe, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        /// <summary>Runs an action with what it writes to the console captured.</summary>
        internal static string Console(Action action)
        {
            TextWriter old = System.Console.Out;
            StringWriter capture = new StringWriter();
            System.Console.SetOut(capture);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(old);
            }
            return capture.ToString();
        }

        /// <summary>Reads a member of an object of a generated library through the interface that declares it.</summary>
        internal static object Call(object target, string member, params object[] args)
        {
            foreach (Type iface in target.GetType().GetInterfaces())
            {
                PropertyInfo property = iface.GetProperty(member);
                if (property != null)
                {
                    if (args.Length == 0)
                    {
                        return property.GetValue(target);
                    }
                    property.SetValue(target, args[0]);
                    return null;
                }
                MethodInfo method = iface.GetMethods().FirstOrDefault(m => m.Name == member && m.GetParameters().Length == args.Length);
                if (method != null)
                {
                    return method.Invoke(target, args);
                }
            }
            throw new MissingMemberException(member);
        }
    }

    /// <summary>
    /// Plays a user at the wizard: on each timer tick it closes an open message box, keeping its
    /// text, or else runs the next step on the open wizard; with no steps left it cancels the wizard.
    /// </summary>
    internal class User : IDisposable
    {
        private readonly Timer m_timer = new Timer();
        private readonly Queue<Action<Form>> m_steps;
        private bool m_busy;

        internal readonly List<string> Messages = new List<string>();

        /// <summary>What a step threw; the wizard is closed then.</summary>
        internal Exception Error;

        internal User(params Action<Form>[] steps)
        {
            m_steps = new Queue<Action<Form>>(steps);
            m_timer.Interval = 100;
            m_timer.Tick += this.OnTick;
            m_timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            Form[] forms = Application.OpenForms.Cast<Form>().ToArray();
            Form box = forms.FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            if (box != null)
            {
                FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Messages.Add(text != null ? (string)text.GetValue(box) : box.Text);
                box.Close();
                return;
            }
            Form wizard = forms.FirstOrDefault(f => f.GetType().Name == "XmlSchemaWizard" && f.Visible);
            if (m_busy || wizard == null)
            {
                return;
            }
            m_busy = true;
            Action<Form> step = m_steps.Count == 0 ? (w => Click(w, "buttonCancel")) : m_steps.Dequeue();
            // Posted, not run here: Mono's timer does not tick again while a tick runs, and a step
            // may wait on a message box that a later tick closes.
            wizard.BeginInvoke((Action)(() =>
            {
                try
                {
                    step(wizard);
                }
                catch (Exception error)
                {
                    Error = error;
                    wizard.Close();
                }
                finally
                {
                    m_busy = false;
                }
            }));
        }

        internal static T Control<T>(Form wizard, string name) where T : Control
        {
            return (T)wizard.Controls[name];
        }

        internal static void Select(Form wizard, string comboBox, string item)
        {
            ComboBox combo = Control<ComboBox>(wizard, comboBox);
            combo.SelectedIndex = combo.Items.Cast<object>().Select(o => o.ToString()).ToList().IndexOf(item);
        }

        internal static void Click(Form wizard, string button)
        {
            Control<Button>(wizard, button).PerformClick();
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }

    /// <summary>An object of an interface, which records each call made to it and answers from a delegate.</summary>
    internal class Recorder : RealProxy
    {
        private readonly Func<string, object> m_answer;

        internal readonly List<object[]> Calls = new List<object[]>();

        internal Recorder(Type type, Func<string, object> answer = null)
            : base(type)
        {
            m_answer = answer ?? (name => null);
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            Calls.Add(call.Args);
            return new ReturnMessage(m_answer(call.MethodName), null, 0, call.LogicalCallContext, call);
        }
    }
}
