/*
 * Runs the licence custom actions through TestHost against a LicenceServer built from
 * CustomAction.config that refuses every request, then checks the session properties, messages and
 * dialogs that result. xUnit creates a new instance for each test, so the constructor starts a
 * server and Dispose stops it around every test. The key test also passes a returned SQL script to
 * GenerateValidationServiceReturnSqlScript and checks that the script reaches its file unchanged.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Sytaria.EIOBoard.CustomAction.Tests
{
    /// <summary>
    /// The installation key and the install status, against the licence server
    /// stand-in, which refuses every call.
    /// </summary>
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// The config path is resolved against the test output folder, so CustomAction.config must
        /// sit next to the test assembly.
        /// </summary>
        private readonly LicenceServer.LicenceServer server = new LicenceServer.LicenceServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomAction.config"));

        public LicenceTests()
        {
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        [Fact]
        public void RefusedKeyFailsOnTheKeyDialogAndAReturnedScriptGoesToItsFile()
        {
            // KEY_VALIDATION_RETURN_SCRIPT starts as "old" so that the test can see the refused
            // validation clear it to an empty string.
            var run = TestHost.Run("VerifyInstallationKey", "CURRENT_DLG=InstallationKeyDlg", "INSTALLATION_KEY=KEY-1234", "ORGANIZATION_SYS=7", "ProductVersion=10.2.0", "KEY_VALIDATION_RETURN_SCRIPT=old");
            Assert.Equal(ActionResult.Failure, run.Result);
            Assert.Equal("Failed", run.Session["INSTALLATION_KEY_VERIFIED"]);
            Assert.Equal("", run.Session["KEY_VALIDATION_RETURN_SCRIPT"]);
            Assert.Equal("Your code is not valid, please make sure you have entered the correct code.", run.Session["LAST_MESSAGE_TEXT"]);
            // Single() passes only if this run showed exactly one dialog, so Dialogs must hold
            // only the messages of the latest run.
            Assert.Contains("refused the request http://licensing.example/ValidateKey", TestHost.Dialogs.Single());

            string script = Path.Combine(TestHost.StandInHome, "return.sql");
            // The script text given in KEY_VALIDATION_RETURN_SCRIPT is written verbatim to the
            // path in VALIDATION_SERVICE_RETURN_SCRIPT, in a folder that already exists.
            Assert.Equal(ActionResult.Success, TestHost.Run("GenerateValidationServiceReturnSqlScript", "VALIDATION_SERVICE_RETURN_SCRIPT=" + script, "KEY_VALIDATION_RETURN_SCRIPT=UPDATE t SET a = 1").Result);
            Assert.Equal("UPDATE t SET a = 1", File.ReadAllText(script));
        }

        [Fact]
        public void RefusedKeyFromAnotherDialogFailsWithoutTheDialog()
        {
            // With any CURRENT_DLG other than InstallationKeyDlg, the refused key still fails and
            // is marked Failed, but no dialog is shown.
            var run = TestHost.Run("VerifyInstallationKey", "CURRENT_DLG=SummaryDlg", "INSTALLATION_KEY=KEY-1234", "ORGANIZATION_SYS=7", "ProductVersion=10.2.0");
            Assert.Equal(ActionResult.Failure, run.Result);
            Assert.Equal("Failed", run.Session["INSTALLATION_KEY_VERIFIED"]);
            Assert.Empty(TestHost.Dialogs);
        }

        [Fact]
        public void InstallationStartAndStatusReachTheServiceWhichRefuses()
        {
            // Values derived before the service call are checked as well: APPDIR C:\Apps gains a
            // fixed subfolder with a trailing backslash, instance BOARD and version 2017 give
            // .\BOARD2017, and the relative log name is placed under ApplicationData.
            var start = TestHost.Run("InitiateInstallation", "APPDIR=C:\\Apps", "SQL_SERVER_DEFAULT_INSTANCE_NAME=BOARD", "SQL_SERVER_VERSION=2017", "LOG_FULL_PATH=setup.log");
            Assert.Equal(ActionResult.Failure, start.Result);
            Assert.Contains(start.Session.LogLines, l => l.Contains("OS Information") && l.Contains("Caption:"));
            Assert.Equal(@"C:\Apps\EIOBoard\", start.Session["EIOBOARD"]);
            Assert.Equal(@".\BOARD2017", start.Session["DEFAULT_SQL_SERVER_NAME"]);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\setup.log", start.Session["LOG_FULL_PATH"]);
            // The refused AddInstallStatus call leaves INSTALLATION_TOKEN empty.
            Assert.Equal("", start.Session["INSTALLATION_TOKEN"]);
            Assert.Contains("refused the request http://licensing.example/AddInstallStatus", TestHost.Dialogs.Single());

            // The token 42 is passed directly, so this run does not depend on the failed start
            // above.
            var status = TestHost.Run("UpdateInstallationStatus", "INSTALLATION_TOKEN=42", "INSTALLATION_STATUS=1");
            Assert.Equal(ActionResult.Failure, status.Result);
            Assert.Contains("refused the request http://licensing.example/UpdateInstallStatus", TestHost.Dialogs.Single());
        }
    }
}
