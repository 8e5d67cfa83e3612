using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HelperLibrary;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

// The actions share static state (the log path, the error dialog's report), as under the host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sytaria.EIOBoard.CustomAction.Tests
{
    /// <summary>
    /// Runs a custom action as the host does, with the stand-ins' state and HKLM in a fresh
    /// temporary folder. The error dialog is answered with <see cref="DialogAnswer"/> without
    /// being shown, and its message is kept in <see cref="Dialogs"/>.
    /// </summary>
    public static class TestHost
    {
        public static readonly string StandInHome = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        public static readonly List<string> Dialogs = new List<string>();

        public static DialogResult DialogAnswer = DialogResult.Cancel;

        static TestHost()
        {
            Directory.CreateDirectory(StandInHome);
            Environment.SetEnvironmentVariable("STANDIN_HOME", StandInHome);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(StandInHome, "registry"));
            AdvMessageBox.BeforeShow += (sender, e) =>
            {
                AdvMessageBox box = (AdvMessageBox)sender;
                Dialogs.Add(string.Join(Environment.NewLine, new[] { box.Text }.Concat(Texts(box)).Where(t => t.Length > 0)));
                box.DlgResult = DialogAnswer;
                e.Cancel = true;
            };
        }

        /// <summary>
        /// Runs before any test, so that no test reaches the machine's own registry.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
        }

        public static (ActionResult Result, Session Session) Run(string action, params string[] properties)
        {
            Session session = RunCustomAction.Program.NewSession(properties);
            Dialogs.Clear();
            return (RunCustomAction.Program.Invoke(session, action), session);
        }

        private static IEnumerable<string> Texts(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => (c is TextBoxBase ? new[] { c.Text } : new string[0]).Concat(Texts(c)));
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
