/*
 * Tests that fail a custom action on purpose and answer the error box it raises by clicking its
 * buttons. RunClicking hooks the static AdvMessageBox.BeforeShow event, then runs the action
 * through TestHost.Run. Each box takes the next queued answer, in the order the boxes open, and
 * runs it once the box is shown. Answers find controls by name and click or press them. There must
 * be exactly as many answers as boxes, because one extra box makes Dequeue throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HelperLibrary;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Sytaria.EIOBoard.CustomAction.Tests
{
    /// <summary>
    /// The error dialog, shown for real under Xvfb and answered by clicking its buttons.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void DetailsCopyThenRetryRunsTheActionAgainAndCancelFailsIt()
        {
            string details = null, copied = null, shown = null;
            List<string> strays = new List<string>();
            // The first box answers Retry, so the action runs again, fails again and opens a
            // second box, which answers Cancel; that is why the test expects two "Started" log
            // lines and a Failure result.
            var run = RunClicking("UpdateInstallationStatus", new Queue<Action<AdvMessageBox>>(new Action<AdvMessageBox>[]
            {
                box =>
                {
                    // Exactly one of the two message controls must be visible, or Single throws;
                    // its text is the message the user saw.
                    shown = new[] { Find(box, "lbInfo"), Find(box, "tbMessage") }.Single(c => c.Visible).Text;
                    Click(box, "btnDetails");
                    details = Find(box, "tbDetails").Text;
                    Click(box, "btnCopytoClipboard");
                    copied = Clipboard.GetText();
                    // Enter in the details box opens no other box; one that opens is closed.
                    using (Timer guard = new Timer { Interval = 1000 })
                    {
                        // A WinForms timer ticks only while a message loop pumps, so it fires here
                        // only if Enter opens a modal form; that form's title is recorded and the
                        // form is closed, so the test ends with a failed assertion instead of
                        // hanging.
                        guard.Tick += (s, a) => Application.OpenForms.Cast<Form>().Where(f => f != box).ToList().ForEach(f => { strays.Add(f.Text); f.Close(); });
                        guard.Start();
                        Press(Find(box, "tbDetails"), Keys.Enter);
                    }
                    // The using block disposes the guard before Retry, so it cannot close the box
                    // the retry opens.
                    Click(box, "btnRetry");
                },
                box => Click(box, "btnCancel")
            }), "INSTALLATION_STATUS=unknown");

            Assert.Equal(ActionResult.Failure, run.Result);
            Assert.Equal(2, run.Session.LogLines.Count(l => l == "Started Custom Action UpdateInstallationStatus"));
            Assert.Contains("Custom Action [UpdateInstallationStatus] failed!", TestHost.Dialogs[0]);
            Assert.Contains("Click 'Retry' to try again.", TestHost.Dialogs[0]);
            Assert.Contains("Click 'Retry' to try again.", shown);
            Assert.Empty(strays);
            Assert.StartsWith("System.FormatException: ", details);
            // Trim allows for whitespace that the copy puts around the details text.
            Assert.Equal(details, copied.Trim());
        }

        [Fact]
        public void IgnoreInAdvancedModeGoesOnAndSkipsTheDatabase()
        {
            // Ignore is the only answer, so exactly one box may open. In advanced mode this lets
            // the action succeed and set SKIP_DB.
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
                // The answer is dequeued when BeforeShow fires, but it runs only on Shown, once
                // the box's controls exist and are visible.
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
                // BeforeShow is static, so the handler is removed in finally; otherwise a later
                // test's box would dequeue from this test's queue.
                AdvMessageBox.BeforeShow -= show;
            }
        }

        private static Control Find(AdvMessageBox box, string name)
        {
            // This searches nested children too; Single throws if no control, or more than one,
            // has that name.
            return box.Controls.Find(name, true).Single();
        }

        private static void Click(AdvMessageBox box, string name)
        {
            ((Button)Find(box, name)).PerformClick();
        }

        /// <summary>
        /// Presses the key in the control as the message loop passes it on: dialog keys first,
        /// then the key itself, which the form previews.
        /// </summary>
        private static void Press(Control control, Keys key)
        {
            control.Focus();
            // 0x100 is WM_KEYDOWN. PreProcessMessage returns true when the key was handled as a
            // dialog or input key. Only if it returns false is the protected ProcessKeyMessage
            // called, through reflection, to raise the control's own key events.
            Message message = Message.Create(control.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
            if (!control.PreProcessMessage(ref message))
            {
                typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { message });
            }
        }
    }
}
