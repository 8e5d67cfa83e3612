using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using HelperLibrary;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Sytaria.EIOBoard.CustomAction.Tests
{
    /// <summary>
    /// Job 22: the error dialog, shown for real under Xvfb and answered by clicking its buttons.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void DetailsCopyThenRetryRunsTheActionAgainAndCancelFailsIt()
        {
            string details = null, copied = null;
            var run = RunClicking("UpdateInstallationStatus", new Queue<Action<AdvMessageBox>>(new Action<AdvMessageBox>[]
            {
                box =>
                {
                    Click(box, "btnDetails");
                    details = Find(box, "tbDetails").Text;
                    Click(box, "btnCopytoClipboard");
                    copied = Clipboard.GetText();
                    Click(box, "btnRetry");
                },
                box => Click(box, "btnCancel")
            }), "INSTALLATION_STATUS=unknown");

            Assert.Equal(ActionResult.Failure, run.Result);
            Assert.Equal(2, run.Session.LogLines.Count(l => l == "Started Custom Action UpdateInstallationStatus"));
            Assert.Contains("Custom Action [UpdateInstallationStatus] failed!", TestHost.Dialogs[0]);
            Assert.Contains("Click 'Retry' to try again.", TestHost.Dialogs[0]);
            Assert.StartsWith("System.FormatException: ", details);
            Assert.Equal(details, copied.Trim());
        }

        [Fact]
        public void IgnoreInAdvancedModeGoesOnAndSkipsTheDatabase()
        {
            var run = RunClicking("UpdateInstallationStatus", new Queue<Action<AdvMessageBox>>(new Action<AdvMessageBox>[] { box => Click(box, "btnIgnore") }),
                "INSTALLATION_STATUS=unknown", "IS_ADVANCED_MODE=True", "RETRY_MSG={}");
            Assert.Equal(ActionResult.Success, run.Result);
            Assert.Equal("checked", run.Session["SKIP_DB"]);
        }

        /// <summary>
        /// Lets each error dialog open and, once shown, answers it with the next of the answers.
        /// </summary>
        private static (ActionResult Result, Session Session) RunClicking(string action, Queue<Action<AdvMessageBox>> answers, params string[] properties)
        {
            TestHost.DialogAnswer = DialogResult.Cancel;
            EventHandler<AdvMessageBoxEventArgs> show = (sender, e) =>
            {
                AdvMessageBox box = (AdvMessageBox)sender;
                Action<AdvMessageBox> answer = answers.Dequeue();
                box.Shown += (s, a) => answer(box);
                e.Cancel = false;
            };
            AdvMessageBox.BeforeShow += show;
            try
            {
                return TestHost.Run(action, properties);
            }
            finally
            {
                AdvMessageBox.BeforeShow -= show;
            }
        }

        private static Control Find(AdvMessageBox box, string name)
        {
            return box.Controls.Find(name, true).Single();
        }

        private static void Click(AdvMessageBox box, string name)
        {
            ((Button)Find(box, name)).PerformClick();
        }
    }
}
