/*
 * Drives the machine-level custom actions against the real registry of the test host. They export
 * and import a key through a reg found first on PATH, read old product details from Uninstall
 * entries, and remove an old product and an old SQL Server. Each test creates the keys it needs
 * and deletes them at the end, so every test assumes those keys are absent when it starts. Message
 * boxes that an action shows are answered from a background task by Answer, so the run is not left
 * waiting. Session.ActionsRun shows which installer actions each run scheduled.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Sytaria.EIOBoard.CustomAction.Tests
{
    /// <summary>
    /// Registry export and import through reg.exe, the old product found
    /// through WMI, and the removal of the old product and the old SQL Server.
    /// </summary>
    public class MachineTests
    {
        /// <summary>
        /// The path already contains WOW6432Node and is opened under HKLM, both here and by the
        /// actions through REG_KEY_TO_EXPORT.
        /// </summary>
        private const string SettingsKey = @"Software\WOW6432Node\Sytaria\EIOBoardServer\EIOBoard Server Service";
        /// <summary>
        /// The trailing backslash lets a product code be appended directly.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        static MachineTests()
        {
            // Reading StandInHome forces TestHost's static setup to run before PATH changes, and
            // the assertion stops the class if it gives null.
            Assert.NotNull(TestHost.StandInHome);
            // The stubs/reg folder lies five levels above the output folder, and putting it first
            // on PATH means a reg there wins over the system one for every process these tests
            // start.
            string reg = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/reg"));
            Environment.SetEnvironmentVariable("PATH", reg + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void ExportedKeyComesBackOnImport()
        {
            string file = Path.Combine(TestHost.StandInHome, "export.reg");
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                settings.SetValue("DBServer", @".\SQLEXPRESS");
                // The binary value 1, 2, 255 checks that non-string data survives the export and
                // import round trip.
                settings.SetValue("DBPassword", new byte[] { 1, 2, 255 });
            }

            Assert.Equal(ActionResult.Success, TestHost.Run("ExportRegistryKey", "REG_KEY_TO_EXPORT=" + SettingsKey, "REG_KEY_FILE_PATH=" + file).Result);
            // In .reg text, backslashes inside string data are doubled, so .\SQLEXPRESS appears as
            // .\\SQLEXPRESS.
            Assert.Contains(@"""DBServer""="".\\SQLEXPRESS""", File.ReadAllText(file));
            // Deleting the key means the import has to recreate it.
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey);

            Assert.Equal(ActionResult.Success, TestHost.Run("ImportRegistryKey", "REG_KEY_FILE_PATH=" + file).Result);
            using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                Assert.Equal(@".\SQLEXPRESS", settings.GetValue("DBServer"));
                Assert.Equal(new byte[] { 1, 2, 255 }, settings.GetValue("DBPassword"));
            }

            // A successful import deletes the .reg file afterwards.
            Assert.False(File.Exists(file));
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey);
        }

        [Fact]
        public void ImportOfAMissingOrBrokenFileEndsInTheImportError()
        {
            string file = Path.Combine(TestHost.StandInHome, "missing.reg");

            // First case: the file does not exist at all. The second case below gives reg a file
            // with invalid content, so reg exits with code 1.
            Assert.Equal(ActionResult.Failure, TestHost.Run("ImportRegistryKey", "REG_KEY_FILE_PATH=" + file).Result);
            Assert.Contains("failed to import registry settings", Assert.Single(TestHost.Dialogs));

            File.WriteAllText(file, "not a registry file");
            Assert.Equal(ActionResult.Failure, TestHost.Run("ImportRegistryKey", "REG_KEY_FILE_PATH=" + file).Result);
            Assert.Contains("reg.exe exited with code 1", Assert.Single(TestHost.Dialogs));
            // After a failed import the file is kept.
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void RetrieveOldInstallInfoFindsTheInstalledProduct()
        {
            // A product with this display name at 9.5.1 is taken as the old install: its code,
            // version and location fill the session, APPDIR follows the location and IS_UPGRADE
            // becomes True.
            Product("{0A1B2C3D-0000-4000-8000-000000000001}", "EIOBoard Server", "9.5.1", @"C:\Apps\");
            Session session = TestHost.Run("RetrieveOldEIOBoardInstallInfo", "REG_KEY_FILE_NAME=Settings.reg").Session;
            Assert.Equal("{0A1B2C3D-0000-4000-8000-000000000001}", session["OLD_PRODUCT_GUID"]);
            Assert.Equal("9.5.1", session["LAST_INSTALLED_VERSION"]);
            Assert.Equal(@"C:\Apps\", session["INSTALLED_LOCATION"]);
            Assert.Equal(@"C:\Apps\", session["APPDIR"]);
            Assert.Equal("True", session["IS_UPGRADE"]);
            Assert.Equal("", session["IS_LATEST_INSTALLER"]);
            Assert.Equal("False", session["IS_SYTARIA_WORKPLACE_SERVER"]);

            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + "{0A1B2C3D-0000-4000-8000-000000000001}");
            // When only an entry with the other display name at 10.2 exists, OLD_PRODUCT_GUID
            // becomes "{}" and both the workplace and latest-installer flags become True.
            Product("{0A1B2C3D-0000-4000-8000-000000000002}", "Sytaria Workplace Server", "10.2", @"C:\Old\");
            session = TestHost.Run("RetrieveOldEIOBoardInstallInfo").Session;
            Assert.Equal("{}", session["OLD_PRODUCT_GUID"]);
            Assert.Equal("True", session["IS_SYTARIA_WORKPLACE_SERVER"]);
            Assert.Equal("True", session["IS_LATEST_INSTALLER"]);

            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + "{0A1B2C3D-0000-4000-8000-000000000002}");
            // With no matching Uninstall entry left, IS_UPGRADE is False.
            Assert.Equal("False", TestHost.Run("RetrieveOldEIOBoardInstallInfo").Session["IS_UPGRADE"]);
        }

        [Fact]
        public void UninstallOldProductExportsTheSettingsThenRunsTheUninstall()
        {
            string file = Path.Combine(TestHost.StandInHome, "old.reg");
            // An empty settings key is enough for the export to produce a file.
            Registry.LocalMachine.CreateSubKey(SettingsKey).Dispose();

            var run = TestHost.Run("UninstallOldProduct", "REG_KEY_TO_EXPORT=" + SettingsKey, "REG_KEY_FILE_PATH=" + file, "LAST_INSTALLED_VERSION=9.5.1");
            Assert.Equal(ActionResult.Success, run.Result);
            Assert.True(File.Exists(file));
            // Exactly one installer action is scheduled, and only after the export has written the
            // file.
            Assert.Equal(new[] { "UninstallOldVersion" }, run.Session.ActionsRun);
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey);
        }

        [Fact]
        public void RemoveOldSqlInstanceMarksTheInstanceWhenTheUserAgrees()
        {
            // A folder holding Release\Setup.exe plus the Bootstrap keys under version 100 lets
            // the action build SOURCE_SQL_PATH from BootstrapDir followed by \Release\Setup.exe.
            string media = Path.Combine(TestHost.StandInHome, "sql2008");
            Directory.CreateDirectory(Path.Combine(media, "Release"));
            File.WriteAllText(Path.Combine(media, "Release", "Setup.exe"), "");
            using (RegistryKey bootstrap = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Microsoft SQL Server\100\Bootstrap"))
            {
                bootstrap.SetValue("BootstrapDir", media);
            }
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Microsoft SQL Server\100\Bootstrap Release").Dispose();
            // With a new instance already saved for this user, the alert would be skipped.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Sytaria", false);

            // Answer starts before Run because Run blocks while the box is open. answered.Result
            // then waits for the task and is true only if the button was clicked.
            Task<bool> answered = Answer("Uninstall SQL Server 2008", "Yes");
            Session session = TestHost.Run("RemoveOldSQLInstance", "SOURCE_SQL_SERVER_VERSION=10.50.1600.1", "SOURCE_SQL_SERVER_INSTANCE=EIOBOARD", "SOURCE_SQL_SERVER_PLATFORM=NT x64").Session;
            Assert.True(answered.Result);
            Assert.Equal("yes", session["REMOVE_SQL_INSTANCE"]);
            Assert.Equal(media + @"\Release\Setup.exe", session["SOURCE_SQL_PATH"]);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Microsoft SQL Server\100");
        }

        [Fact]
        public void UninstallOldSqlServerWaitsForAPendingReboot()
        {
            string rebootKey = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
            Registry.LocalMachine.CreateSubKey(rebootKey).Dispose();
            // While RebootPending exists, the action shows an OK message and schedules nothing.
            // Once the key is removed, it schedules UninstallSQLServer.
            Task<bool> answered = Answer("Uninstalling SQL Server 2005", "OK");
            Assert.Empty(TestHost.Run("UninstallOldSQLServer", "SOURCE_SQL_SERVER_VERSION=2005").Session.ActionsRun);
            Assert.True(answered.Result);

            Registry.LocalMachine.DeleteSubKeyTree(rebootKey);
            Assert.Equal(new[] { "UninstallSQLServer" }, TestHost.Run("UninstallOldSQLServer", "SOURCE_SQL_SERVER_VERSION=2005").Session.ActionsRun);
        }

        /// <summary>
        /// Writes an Uninstall entry under HKLM with the display name, version and install location
        /// the old-install lookup is tested against. The caller deletes it.
        /// </summary>
        private static void Product(string code, string name, string version, string location)
        {
            using (RegistryKey product = Registry.LocalMachine.CreateSubKey(UninstallKey + code))
            {
                product.SetValue("DisplayName", name);
                product.SetValue("DisplayVersion", version);
                product.SetValue("InstallLocation", location);
            }
        }

        /// <summary>
        /// Clicks the button of that text in the message box of that caption once it is shown.
        /// </summary>
        private static Task<bool> Answer(string caption, string button)
        {
            return Task.Run(() =>
            {
                // 200 tries 50 ms apart give the box about ten seconds to appear before the task
                // gives up and returns false.
                for (int i = 0; i < 200; i++)
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption);
                    if (box != null)
                    {
                        // The click runs on the box's own UI thread through Invoke. First throws
                        // if no button has that text.
                        box.Invoke((MethodInvoker)(() => box.Controls.OfType<Button>().First(b => b.Text == button).PerformClick()));
                        return true;
                    }

                    Thread.Sleep(50);
                }

                return false;
            });
        }
    }
}
