/*
 * Writes plaintext settings into HKLM and runs EncryptValuesInRegistry, which turns the
 * installation key and the database password into binary values. GetSettingsFromRegistry must then
 * give every original plaintext back in the session. The password contains a non-ASCII character,
 * so the round trip also covers text encoding. The whole tree is deleted at the end.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Sytaria.EIOBoard.CustomAction.Tests
{
    /// <summary>
    /// The saved settings in HKLM, with the password and the installation key encrypted.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void PasswordAndKeyAreStoredEncryptedAndTheSessionIsFilledFromHklm()
        {
            // Reading StandInHome makes TestHost's static setup run before HKLM is written.
            Assert.NotNull(TestHost.StandInHome);
            using (RegistryKey app = Registry.LocalMachine.CreateSubKey(@"Software\Sytaria\EIOBoardServer"))
            using (RegistryKey db = app.CreateSubKey("EIOBoard Server Service"))
            {
                app.SetValue("InstallationKey", "KEY-1234");
                app.SetValue("Path", @"C:\Apps");
                db.SetValue("DBServer", @".\SQLEXPRESS");
                db.SetValue("DBName", "Board");
                db.SetValue("DBUserName", "sa");
                db.SetValue("DBPassword", "pässword 1");
                db.SetValue("WindowsAuth", "False");
            }

            Assert.Equal(ActionResult.Success, TestHost.Run("EncryptValuesInRegistry", "IS_LATEST_INSTALLER=True").Result);
            using (RegistryKey app = Registry.LocalMachine.OpenSubKey(@"Software\Sytaria\EIOBoardServer"))
            using (RegistryKey db = app.OpenSubKey("EIOBoard Server Service"))
            {
                // Only the value kind is checked, never the stored bytes.
                Assert.Equal(RegistryValueKind.Binary, app.GetValueKind("InstallationKey"));
                Assert.Equal(RegistryValueKind.Binary, db.GetValueKind("DBPassword"));
            }

            var run = TestHost.Run("GetSettingsFromRegistry");
            Assert.Equal(ActionResult.Success, run.Result);
            Assert.Equal("KEY-1234", run.Session["INSTALLATION_KEY"]);
            // The decrypted password must match exactly, including the ä.
            Assert.Equal("pässword 1", run.Session["DATABASE_PASSWORD"]);
            Assert.Equal(@".\SQLEXPRESS", run.Session["SQL_SERVER_NAME"]);
            Assert.Equal("Board", run.Session["DATABASE_NAME"]);
            Assert.Equal("sa", run.Session["DATABASE_USERNAME"]);
            // EIOBOARD is Path plus a fixed subfolder with a trailing backslash, as in the licence
            // test.
            Assert.Equal(@"C:\Apps\EIOBoard\", run.Session["EIOBOARD"]);
            Assert.Equal("False", run.Session["USE_WINDOWS_AUTH"]);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Sytaria");
        }
    }
}
