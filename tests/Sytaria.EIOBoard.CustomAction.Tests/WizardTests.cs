/*
 * Covers the dialog navigation and input checks, and the actions that read pending-reboot and
 * installed-SQL-Server state from the registry. Navigation keeps the dialog history in
 * DLG_SEQUENCE as semicolon-separated names. Next appends the new dialog, and back drops the last
 * one and goes to the one before it. Registry tests create keys under HKLM and delete them in
 * finally blocks, so a failed assertion leaves nothing behind. Port tests use loopback listeners
 * on port 0 to get one port that is free and one that is in use.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Sytaria.EIOBoard.CustomAction.Tests
{
    /// <summary>
    /// Navigation, input and folder checks, and what the registry tells.
    /// </summary>
    public class WizardTests
    {
        private const string SqlServerKey = @"Software\Microsoft\Microsoft SQL Server";

        [Fact]
        public void LaunchDialogGoesNextThenBack()
        {
            // From WelcomeDlg, next leads to InstallationKeyDlg, and both names end up in
            // DLG_SEQUENCE.
            var next = TestHost.Run("LaunchDialog", "CURRENT_DLG=WelcomeDlg", "BTN_ACTION=next", "RETRY_MSG={}");
            Assert.Equal(ActionResult.Success, next.Result);
            Assert.Equal("InstallationKeyDlg", next.Session["GO_TO_DLG"]);
            Assert.Equal("WelcomeDlg;InstallationKeyDlg", next.Session["DLG_SEQUENCE"]);

            // Back needs only DLG_SEQUENCE. Trimming "WelcomeDlg;InstallationKeyDlg" leaves
            // "WelcomeDlg", which is also the target.
            var back = TestHost.Run("LaunchDialog", "BTN_ACTION=back", "DLG_SEQUENCE=" + next.Session["DLG_SEQUENCE"]);
            Assert.Equal("WelcomeDlg", back.Session["GO_TO_DLG"]);
            Assert.Equal("WelcomeDlg", back.Session["DLG_SEQUENCE"]);
        }

        [Fact]
        public void UpgradeWithVerifiedKeyAndDatabaseUpgradeGoesToNewSqlConnection()
        {
            // An upgrade with a key already verified skips the key dialog, shown by
            // SHOW_KEY_DIALOG 0. With IS_DB_UPGRADE set, it jumps to NewSqlConnectionDlg.
            var run = TestHost.Run("LaunchDialog", "CURRENT_DLG=WelcomeDlg", "BTN_ACTION=next", "RETRY_MSG={}", "IS_UPGRADE=True",
                "INSTALLATION_KEY=KEY", "INSTALLATION_KEY_VERIFIED=Passed", "IS_DB_UPGRADE=True");
            Assert.Equal("NewSqlConnectionDlg", run.Session["GO_TO_DLG"]);
            Assert.Equal("0", run.Session["SHOW_KEY_DIALOG"]);
            Assert.Equal("Passed", run.Session["INSTALLATION_KEY_VERIFIED"]);
        }

        [Fact]
        public void WebSiteInputsThatHoldPassAndTheNameIsTrimmed()
        {
            // A free TCP port together with SSL_PORT 0 passes.
            Assert.Equal("Passed", TestHost.Run("ValidatePorts", "TCP_PORT=" + FreePort(), "SSL_PORT=0").Session["CUSTOM_ACTION_RESULT"]);
            Assert.Equal("Passed", TestHost.Run("ValidateIPAddress", "IP_ADDRESS=127.0.0.1").Session["VALID_IP_ADDRESS"]);
            // The leading site segment is removed, so "Default Web Site/App/Sub" becomes
            // "App/Sub".
            Assert.Equal("App/Sub", TestHost.Run("TrimVirtualDirectoryParentName", "SELECTED_VIRTUAL_DIRECTORY_PARENT_VD=Default Web Site/App/Sub").Session["SELECTED_VIRTUAL_DIRECTORY_PARENT_VD"]);
        }

        [Fact]
        public void PortInUseAndZeroAddressFail()
        {
            // Port 0 lets the system choose a port. The listener holds it during the check, and
            // finally releases it even when an assertion fails.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Session ports = TestHost.Run("ValidatePorts", "TCP_PORT=" + port).Session;
                Assert.Equal("Failed", ports["CUSTOM_ACTION_RESULT"]);
                Assert.Equal("TCP port " + port + " already in use. Please use a different port.", ports["LAST_MESSAGE_TEXT"]);
            }
            finally
            {
                listener.Stop();
            }

            // The all-zero address is refused, and the message quotes it.
            Session ip = TestHost.Run("ValidateIPAddress", "IP_ADDRESS=0.0.0.0").Session;
            Assert.Equal("Failed", ip["VALID_IP_ADDRESS"]);
            Assert.Equal("Invalid IP address \"0.0.0.0\"", ip["LAST_MESSAGE_TEXT"]);
        }

        [Fact]
        public void BackupFolderIsWritableOrMissing()
        {
            Session writable = TestHost.Run("VerifyPathIsWritable", "DATABASE_BACKUP_DIRECTORY=" + TestHost.StandInHome).Session;
            Assert.Equal("Passed", writable["CUSTOM_ACTION_RESULT"]);
            // The writability check leaves no .temp file in the folder.
            Assert.Empty(Directory.GetFiles(TestHost.StandInHome, "*.temp"));

            Session missing = TestHost.Run("VerifyPathIsWritable", "DATABASE_BACKUP_DIRECTORY=" + Path.Combine(TestHost.StandInHome, "missing")).Session;
            Assert.Equal("Failed", missing["CUSTOM_ACTION_RESULT"]);
            Assert.Equal("Folder does not exists.", missing["LAST_MESSAGE_TEXT"]);
        }

        [Fact]
        public void AccessCheckRefusesAnEmptyFolderOrAMissingMigrationFile()
        {
            // With no properties at all, the empty backup directory is refused and exactly one
            // dialog is shown.
            Session folder = TestHost.Run("VerifyPathIsAccessible").Session;
            Assert.Equal("Failed", folder["CUSTOM_ACTION_RESULT"]);
            Assert.Equal("Backup Directory is not valid.", folder["LAST_MESSAGE_TEXT"]);
            Assert.Single(TestHost.Dialogs);

            // A fresh install with migration checked and a missing backup file fails. It clears
            // DATABASE_BACKUP_FILE_PATH but keeps the directory.
            Session file = TestHost.Run("VerifyPathIsAccessible", "IS_UPGRADE=False", "MIGRATE_DATABASE=checked",
                "DATABASE_BACKUP_FILE_PATH=" + Path.Combine(TestHost.StandInHome, "missing.bak"), "DATABASE_BACKUP_DIRECTORY=" + TestHost.StandInHome).Session;
            Assert.Equal("Failed", file["CUSTOM_ACTION_RESULT"]);
            Assert.Equal("Backup File Path", file["LAST_MESSAGE_HEADER"]);
            Assert.Equal("", file["DATABASE_BACKUP_FILE_PATH"]);
            Assert.Equal(TestHost.StandInHome, file["DATABASE_BACKUP_DIRECTORY"]);
        }

        [Fact]
        public void PendingRebootComesFromTheRegistry()
        {
            const string rebootPending = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
            // The first run expects the test machine to have no RebootPending key.
            Assert.Equal("False", TestHost.Run("PendingRebootCheck").Session["IS_REBOOT_REQUIRED"]);

            Registry.LocalMachine.CreateSubKey(rebootPending).Close();
            try
            {
                Session session = TestHost.Run("PendingRebootCheck").Session;
                Assert.Equal("True", session["IS_REBOOT_REQUIRED"]);
                // REBOOT_MSG names the key with its full HKEY_LOCAL_MACHINE prefix.
                Assert.Equal(@"Key: HKEY_LOCAL_MACHINE\" + rebootPending, session["REBOOT_MSG"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(rebootPending);
            }
        }

        [Fact]
        public void SessionManagerCountsOnlyWithPendingRenames()
        {
            const string sessionManager = @"System\CurrentControlSet\Control\Session Manager";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sessionManager))
            {
                // BootExecute alone must not count as a pending reboot.
                key.SetValue("BootExecute", "autocheck");
            }

            try
            {
                Assert.Equal("False", TestHost.Run("GetPendingRebootKeys").Session["IS_REBOOT_REQUIRED"]);

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sessionManager))
                {
                    // Once PendingFileRenameOperations exists as a multi-string value,
                    // isPendingReboot names it and GetPendingRebootKeys reports True.
                    key.SetValue("PendingFileRenameOperations", new[] { @"\??\C:\a.tmp", "" });
                }

                Assert.Contains("Value: PendingFileRenameOperations", TestHost.Run("isPendingReboot").Session["REBOOT_MSG"]);
                Assert.Equal("True", TestHost.Run("GetPendingRebootKeys").Session["IS_REBOOT_REQUIRED"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(sessionManager);
            }
        }

        [Fact]
        public void SqlInstanceOfTheWantedVersionIsUsed()
        {
            // Instance Names\SQL maps SQLEXPRESS to MSSQL15.SQLEXPRESS, whose Setup Version is
            // 15.0.2000.5. That instance is used when 2019 is asked for, but not for 2022.
            using (RegistryKey names = Registry.LocalMachine.CreateSubKey(SqlServerKey + @"\Instance Names\SQL"))
            using (RegistryKey setup = Registry.LocalMachine.CreateSubKey(SqlServerKey + @"\MSSQL15.SQLEXPRESS\Setup"))
            {
                names.SetValue("SQLEXPRESS", "MSSQL15.SQLEXPRESS");
                setup.SetValue("Version", "15.0.2000.5");
            }

            try
            {
                Session found = TestHost.Run("isLatestSQLInstanceInstalled", "SQL_SERVER_VERSION=2019").Session;
                Assert.Equal("rdoUseExistingSQLServer", found["INSTALL_SQLSERVER"]);
                Assert.Equal("True", found["IS_SQL_INSTALLED"]);

                Session other = TestHost.Run("isLatestSQLInstanceInstalled", "SQL_SERVER_VERSION=2022").Session;
                Assert.Equal("rdoInstallSQLServer", other["INSTALL_SQLSERVER"]);
                Assert.Equal("False", other["IS_SQL_INSTALLED"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(SqlServerKey + @"\Instance Names");
                Registry.LocalMachine.DeleteSubKeyTree(SqlServerKey + @"\MSSQL15.SQLEXPRESS");
            }
        }

        [Fact]
        public void SqlSetupChecksBeforeTheMediaPath()
        {
            // With CAN_INSTALL_SQLSERVER set to yes, validation succeeds without showing a dialog.
            var validate = TestHost.Run("InstallValidate", "CAN_INSTALL_SQLSERVER=yes");
            Assert.Equal(ActionResult.Success, validate.Result);
            Assert.Empty(TestHost.Dialogs);

            // Mono leaves Environment.SystemDirectory empty, so only the start of the check runs here.
            Assert.Equal("True", TestHost.Run("IsValidSQLMediaPath", "SQL_SERVER_VERSION=2017").Session["IS_VALID_SQL_MEDIA_PATH"]);
        }

        /// <summary>
        /// Binds a loopback listener to port 0 to learn a port the system gives out, then releases
        /// it and returns the number.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
