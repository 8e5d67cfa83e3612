/*
 * Moves installer settings between Windows Installer session properties and the Windows registry,
 * plus a few related setup tasks. Low-level helpers open base keys and subkeys in the 32-bit or
 * 64-bit registry view. They read values, decrypting any binary value, and write values,
 * encrypting on request; any failure in them is rethrown through
 * RaiseExceptionWhileHandlingRegistryKeyOrValue. GetSettingsFromRegistry loads an existing
 * installation's settings into the session, while SaveNewSQLInstanceInfoInRegistry writes the
 * chosen settings under a current-user key and GetNewSQLInstanceInfoFromRegistry copies such
 * settings back into the session. The session's IS_UPGRADE property decides which set of property
 * names each side reads and writes; the remaining members import a .reg file, show error prompts,
 * query WMI for OS details and back up web.config.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

using HelperLibrary;

namespace Sytaria.EIOBoard.CustomAction
{
    public partial class CustomActions
    {
        /// <summary>
        /// Copies saved SQL instance and site settings from the InstallInfo returned by
        /// GetNewSQLInstanceInfo into session properties, and returns true when they were usable.
        /// When the server name, user name or password is empty it writes nothing and returns
        /// false, so the caller can tell that no saved information was applied.
        /// </summary>
        private static bool GetNewSQLInstanceInfoFromRegistry(Session session)
        {
            bool isDone = false;
            string actionMethod = "GetNewSQLInstanceInfoFromRegistry";

            UpdateLog(session, actionMethod, MessageType.CustomActionStart);

            InstallInfo ebInfo = GetNewSQLInstanceInfo(session);
            if (!string.IsNullOrEmpty(ebInfo.DBServer) && !string.IsNullOrEmpty(ebInfo.DBUserName) && !string.IsNullOrEmpty(ebInfo.DBPassword))
            {
                // An upgrade fills the paired NEW_/EXIST_ database properties and ignores the site
                // settings, while a fresh install fills the plain and DEFAULT_ properties plus the
                // application, key and website settings.
                if (session["IS_UPGRADE"].Equals(TRUE)) //For SQL Instance change
                {
                    // Each chained assignment gives both properties the same value, so the
                    // "existing" and "new" server start out identical.
                    session["NEW_SQL_SERVER_NAME"] = session["EXIST_SQL_SERVER_NAME"] = ebInfo.DBServer;
                    session["NEW_DATABASE_USERNAME"] = session["EXIST_DATABASE_USERNAME"] = ebInfo.DBUserName;
                    session["NEW_DATABASE_PASSWORD"] = session["EXIST_DATABASE_PASSWORD"] = ebInfo.DBPassword;
                    session["NEW_DATABASE_NAME"] = session["EXIST_DATABASE_NAME"] = ebInfo.DBName;
                    session["DATABASE_BACKUP_DIRECTORY"] = ebInfo.DBBackupLocation;
                    session["INSTALL_NEW_SSMS"] = ebInfo.InstallSSMS;
                }
                else // For fresh EIO installation
                {
                    session["SQL_SERVER_NAME"] = session["DEFAULT_SQL_SERVER_NAME"] = ebInfo.DBServer;
                    session["DATABASE_USERNAME"] = session["DEFAULT_DATABASE_USERNAME"] = ebInfo.DBUserName;
                    session["DATABASE_PASSWORD"] = session["DEFAULT_DATABASE_PASSWORD"] = ebInfo.DBPassword;
                    session["DATABASE_NAME"] = session["DEFAULT_DATABASE_NAME"] = ebInfo.DBName;
                    session["DATABASE_BACKUP_FILE_PATH"] = ebInfo.DBBackupLocation;
                    // Only the exact string "checked" survives; null, empty or any other text
                    // becomes "", so MIGRATE_DATABASE is either "checked" or empty.
                    if (string.IsNullOrEmpty(ebInfo.MigrateDB) || !ebInfo.MigrateDB.Equals("checked"))
                    {
                        ebInfo.MigrateDB = "";
                    }
                    session["MIGRATE_DATABASE"] = ebInfo.MigrateDB;
                    session["INSTALL_SSMS"] = ebInfo.InstallSSMS;
                    session["APPDIR"] = ebInfo.AppDir;
                    session["INSTALLATION_KEY"] = ebInfo.InstallationKey;
                    // The SKIP_ flags are copied only when AdvancedMode equals TRUE; otherwise
                    // whatever values those properties already hold stay untouched.
                    if (!string.IsNullOrEmpty(ebInfo.AdvancedMode) && ebInfo.AdvancedMode.Equals(TRUE))
                    {
                        session["SKIP_DB"] = ebInfo.SkipDB;
                        session["SKIP_IIS"] = ebInfo.SkipIIS;
                        session["SKIP_WEB_DEPLOY"] = ebInfo.SkipWeb;
                        session["SKIP_EBSERVER"] = ebInfo.SkipEBServer;
                    }
                    if (!string.IsNullOrEmpty(ebInfo.WebsiteLocation))
                    {
                        session["WEB_SITE_LOCATION"] = ebInfo.WebsiteLocation;
                        session["EIOBOARD"] = ebInfo.SitePhysicalPath;

                        // An unrecognised location value still sets WEB_SITE_LOCATION and EIOBOARD
                        // above but selects no site name property.
                        switch (ebInfo.WebsiteLocation)
                        {
                            case "rdoVirtualDirectory":
                                session["SELECTED_VIRTUAL_DIR_PARENT_WEBSITE"] = ebInfo.SiteName;
                                session["VIRTUAL_DIR_NAME"] = ebInfo.VirtualDir;
                                break;
                            case "rdoExstingWebSite":
                                session["SELECTED_EXISTING_WEBSITE"] = ebInfo.SiteName;
                                break;
                            case "rdoNewWebSite":
                                session["NEW_WEBSITE_DESCRIPTION"] = ebInfo.SiteName;
                                break;
                        }
                        // Bindings are read as IP:SSL port:TCP port. For example "*:443:80" splits
                        // into three parts and sets IP_ADDRESS "*", ALL_UNASSIGNED TRUE, SSL_PORT
                        // "443" and TCP_PORT "80"; a string with fewer than three parts, such as
                        // "*:443", sets nothing.
                        if (!string.IsNullOrEmpty(ebInfo.SiteBindings) && ebInfo.SiteBindings.Length > 0 && ebInfo.SiteBindings.IndexOf(":") != -1)
                        {
                            string[] binding = ebInfo.SiteBindings.Split(':');
                            if (binding.Length >= 3)
                            {
                                session["IP_ADDRESS"] = binding[0];
                                // ALL_UNASSIGNED is only ever set here, never cleared, so a
                                // specific IP leaves any earlier value in place.
                                if (binding[0].Equals("*"))
                                {
                                    session["ALL_UNASSIGNED"] = TRUE;
                                }
                                session["SSL_PORT"] = binding[1];
                                session["TCP_PORT"] = binding[2];
                            }
                        }
                        if (!string.IsNullOrEmpty(ebInfo.SiteAccessPolicy))
                        {
                            session["ACCESS_FLAGS_VALUES"] = ebInfo.SiteAccessPolicy;
                            // Matching is by lowercase substring, so "Read,Script" yields LA_READ
                            // "Read," and LA_SCRIPT "Script," and leaves LA_WRITE and LA_EXECUTE
                            // as they were.
                            string accessPolicy = ebInfo.SiteAccessPolicy.ToLower();
                            if (accessPolicy.Contains("read"))
                            {
                                session["LA_READ"] = "Read,";
                            }
                            if (accessPolicy.Contains("write"))
                            {
                                session["LA_WRITE"] = "Write,";
                            }
                            if (accessPolicy.Contains("script"))
                            {
                                session["LA_SCRIPT"] = "Script,";
                            }
                            if (accessPolicy.Contains("execute"))
                            {
                                session["LA_EXECUTE"] = "Execute,";
                            }
                        }
                        if (!string.IsNullOrEmpty(ebInfo.SiteDirBrowsing))
                        {
                            session["UA_EDBROWSING"] = ebInfo.SiteDirBrowsing;
                        }
                    }
                }

                // Reached for both the upgrade and the fresh-install branch once the three
                // required credentials were present.
                isDone = true;
            }

            UpdateLog(session, actionMethod, MessageType.CustomActionEnd);

            return isDone;
        }

        /// <summary>
        /// Defaults to HKEY_LOCAL_MACHINE in the 64-bit view.
        /// </summary>
        public static RegistryKey GetRegistryBaseKey()
        {
            return GetRegistryBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        /// <summary>
        /// Tries the 32-bit view first and falls back to the 64-bit view only when that returns
        /// null; an exception from the first attempt is rethrown by the three-argument overload, so
        /// it does not reach the fallback.
        /// </summary>
        public static RegistryKey GetRegistryBaseKey(RegistryHive hive)
        {
            RegistryKey regKey = null;

            regKey = GetRegistryBaseKey(hive, RegistryView.Registry32);
            if (regKey == null)
            {
                regKey = GetRegistryBaseKey(hive, RegistryView.Registry64);
            }

            return regKey;
        }

        /// <summary>
        /// Opens the root of the hive in the given view; a failure to open is rethrown as a wrapped
        /// exception with the hive name in its message.
        /// </summary>
        public static RegistryKey GetRegistryBaseKey(RegistryHive hive, RegistryView view)
        {
            RegistryKey regKey = null;
            string errorInfo = string.Format("Registry hive: {0} | Action method: GetRegistryBaseKey", hive.ToString());

            try
            {
                regKey = RegistryKey.OpenBaseKey(hive, view);
            }
            catch (Exception ex)
            {
                RaiseExceptionWhileHandlingRegistryKeyOrValue(RegistryKeyAction.Open, errorInfo, ex);
            }

            return regKey;
        }

        /// <summary>
        /// Looks in HKEY_LOCAL_MACHINE, searching both views as the overload below does.
        /// </summary>
        public static RegistryKey GetRegistryKey(string key, bool writable = true)
        {
            return GetRegistryKey(key, RegistryHive.LocalMachine, writable);
        }

        /// <summary>
        /// Returns the key from the first view where it exists, 32-bit before 64-bit, or null when
        /// neither view has it. On 64-bit Windows the 32-bit view of HKLM\SOFTWARE maps to
        /// WOW6432Node, so a key present in both places resolves to the WOW6432Node copy.
        /// </summary>
        public static RegistryKey GetRegistryKey(string key, RegistryHive hive, bool writable = true)
        {
            RegistryKey regKey = null;

            // The probe opens the key read-only; the key itself is then opened as writable asks.
            if (isRegistryKeyExists(key, hive, RegistryView.Registry32))
            {
                regKey = GetRegistryKey(key, hive, RegistryView.Registry32, writable);
            }

            // Also reached when the 32-bit key was found but opening it as requested gave null, so
            // the 64-bit copy is then tried.
            if (regKey == null && isRegistryKeyExists(key, hive, RegistryView.Registry64))
            {
                regKey = GetRegistryKey(key, hive, RegistryView.Registry64, writable);
            }

            return regKey;
        }

        /// <summary>
        /// Opens a subkey path relative to baseKey and returns null when it does not exist; errors
        /// such as denied write access come back as a wrapped exception instead of null.
        /// </summary>
        public static RegistryKey GetRegistryKey(RegistryKey baseKey, string key, bool writable = true)
        {
            RegistryKey regKey = null;
            string errorInfo = string.Format("Registry path: {0} | Key: {1} | Action method: GetRegistryKey", baseKey.Name, key);

            try
            {
                if (baseKey != null) //In Windows Server 2003 if the RegistryKey is invalid using null check we can't find exception
                {
                    regKey = baseKey.OpenSubKey(key, writable);
                }
            }
            catch (Exception ex)
            {
                RaiseExceptionWhileHandlingRegistryKeyOrValue(RegistryKeyAction.Open, errorInfo, ex);
            }

            return regKey;
        }

        /// <summary>
        /// The base key is disposed when the using block ends, but the subkey returned by
        /// OpenSubKey holds its own handle, so the caller owns the returned key and must dispose
        /// it.
        /// </summary>
        public static RegistryKey GetRegistryKey(string key, RegistryHive hive, RegistryView view, bool writable = true)
        {
            RegistryKey regKey = null;

            using (RegistryKey baseKey = GetRegistryBaseKey(hive, view))
            {
                regKey = GetRegistryKey(baseKey, key, writable);
            }

            return regKey;
        }

        /// <summary>
        /// Reads from HKEY_LOCAL_MACHINE in the 64-bit view only, unlike GetRegistryKey(string),
        /// which searches the 32-bit view first.
        /// </summary>
        public static string GetRegistryKeyValue(string key, string name)
        {
            return GetRegistryKeyValue(key, name, RegistryHive.LocalMachine);
        }

        /// <summary>
        /// Fixes the view to 64-bit; use the four-argument overload to read the 32-bit view.
        /// </summary>
        public static string GetRegistryKeyValue(string key, string name, RegistryHive hive)
        {
            return GetRegistryKeyValue(key, name, hive, RegistryView.Registry64);
        }

        /// <summary>
        /// Returns the value as a string, or null when regKey is null or the value name is absent.
        /// Read failures, including a failed decryption, are rethrown as a wrapped exception.
        /// </summary>
        public static string GetRegistryKeyValue(RegistryKey regKey, string name)
        {
            string value = null;
            string errorInfo = string.Format("Registry path: {0} | Key: {1} | Action method: GetRegistryKeyValue", regKey != null ? regKey.Name : string.Empty, name);
            Object oValue = null;

            try
            {
                if (regKey != null)
                {
                    oValue = regKey.GetValue(name);

                    if (oValue != null)
                    {
                        // Every byte[] value is treated as DAEncryption output and decrypted; this
                        // mirrors SetValueForRegistryKey, which stores encrypted values as Binary.
                        if (oValue.GetType() == typeof(byte[]))
                        {
                            DAEncryption c = new DAEncryption();
                            value = c.Decrypt((byte[])oValue);
                        }
                        else
                        {
                            // Non-binary values are returned as their ToString text, so a DWORD of
                            // 1 comes back as "1".
                            value = oValue.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RaiseExceptionWhileHandlingRegistryKeyOrValue(RegistryKeyAction.Read, errorInfo, ex);
            }

            return value;
        }

        /// <summary>
        /// Returns "{}" when the base key cannot be opened, but null when the key or the value is
        /// missing; callers that test for "{}" do not catch the missing-value case.
        /// </summary>
        public static string GetRegistryKeyValue(string key, string name, RegistryHive hive, RegistryView view)
        {
            string value = "{}";

            using (RegistryKey baseKey = GetRegistryBaseKey(hive, view))
            {
                if (baseKey != null)
                {
                    // A missing subkey gives null here; the using block accepts null and the read
                    // below then returns null.
                    using (RegistryKey regKey = GetRegistryKey(baseKey, key, false))
                    {
                        value = GetRegistryKeyValue(regKey, name);
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Loads an installed copy's settings into the session. It returns Failure when no
        /// installation key is found and, on upgrade, when the saved site data is unusable; a plain
        /// install succeeds once the database and application values are copied.
        /// </summary>
        [CustomAction]
        public static ActionResult GetSettingsFromRegistry(Session session)
        {
            ActionResult result = ActionResult.Failure;
            string actionMethod = "GetSettingsFromRegistry";

            UpdateLog(session, actionMethod, MessageType.CustomActionStart);

            try
            {
                // Runs before any registry data is read, so the assignments below are applied on
                // top of whatever it leaves in the session.
                ResetAllValues(session);

                EIOBoardRegistryEntry ebreg = GetEIOBoardRegistryEntry(session);

                // The installation key is the test that a usable registry entry was found; without
                // it no property is set and the result stays Failure.
                if (!string.IsNullOrEmpty(ebreg.InstallationKey))
                {
                    session["SQL_SERVER_NAME"] = ebreg.DBServer;
                    session["DATABASE_NAME"] = ebreg.DBName;
                    session["DATABASE_USERNAME"] = ebreg.DBUserName;
                    session["DATABASE_PASSWORD"] = ebreg.DBPassword;
                    session["DATABASE_BACKUP_DIRECTORY"] = ebreg.DBBackupLocation;
                    session["USE_WINDOWS_AUTH"] = ebreg.WindowsAuth.ToString();
                    // Empty and "{}" are both treated as no saved application directory, which
                    // leaves APPDIR and EIOBOARD unchanged.
                    if (!(string.IsNullOrEmpty(ebreg.AppDir) ? "{}" : ebreg.AppDir).Equals("{}"))
                    {
                        session["APPDIR"] = ebreg.AppDir;
                        // EIOBOARD becomes the fixed application directory with "EIOBoard\"
                        // appended, for example "<APPDIR>EIOBoard\"; the existing-website case
                        // below replaces it.
                        session["EIOBOARD"] = string.Format("{0}EIOBoard\\", Helper.FixPath(session["APPDIR"]));
                    }

                    var installKey = ebreg.InstallationKey;
                    if (!string.IsNullOrEmpty(installKey))
                    {
                        session["INSTALLATION_KEY"] = installKey;
                    }

                    // On a plain install only the database and application values above are
                    // needed, so success is set directly.
                    if (session["IS_UPGRADE"].Equals(TRUE))
                    {
                        if (!string.IsNullOrEmpty(ebreg.SitePhysicalPath))
                        {
                            var webLoc = ebreg.WebsiteLocation;
                            // Only the three radio-button values are accepted; any other saved
                            // location leaves the result as Failure and is logged.
                            if (!string.IsNullOrEmpty(webLoc) && webLoc.Length > 10 && (webLoc.Equals("rdoVirtualDirectory") || webLoc.Equals("rdoExstingWebSite") || webLoc.Equals("rdoNewWebSite")))
                            {
                                // Success is set before the copies below, so an exception thrown
                                // during them still changes the result through the catch block.
                                result = ActionResult.Success;

                                var siteName = ebreg.SiteName;
                                var siteBindings = ebreg.SiteBindings;

                                session["WEB_SITE_LOCATION"] = webLoc;
                                session["SITE_NAME"] = siteName;
                                session["SITE_PATH"] = Helper.FixWebSitePath(ebreg.SitePhysicalPath);
                                session["VIRTUAL_DIR_NAME"] = ebreg.VirtualDir;
                                session["UA_EDBROWSING"] = ebreg.SiteDirBrowsing;
                                // Unlike GetNewSQLInstanceInfoFromRegistry, this path sets only
                                // the LA_ flags and does not copy the raw policy into
                                // ACCESS_FLAGS_VALUES.
                                if (!string.IsNullOrEmpty(ebreg.SiteAccessPolicy))
                                {
                                    if (ebreg.SiteAccessPolicy.ToLower().Contains("read"))
                                    {
                                        session["LA_READ"] = "Read,";
                                    }
                                    if (ebreg.SiteAccessPolicy.ToLower().Contains("execute"))
                                    {
                                        session["LA_EXECUTE"] = "Execute,";
                                    }
                                    if (ebreg.SiteAccessPolicy.ToLower().Contains("script"))
                                    {
                                        session["LA_SCRIPT"] = "Script,";
                                    }
                                    if (ebreg.SiteAccessPolicy.ToLower().Contains("write"))
                                    {
                                        session["LA_WRITE"] = "Write,";
                                    }
                                }

                                switch (webLoc)
                                {
                                    case "rdoVirtualDirectory":
                                        session["SELECTED_VIRTUAL_DIR_PARENT_WEBSITE"] = siteName;
                                        break;
                                    case "rdoExstingWebSite":
                                        session["SELECTED_EXISTING_WEBSITE"] = siteName;
                                        // An existing website installs straight into its own
                                        // physical path, so EIOBOARD is replaced by SITE_PATH.
                                        session["EIOBOARD"] = session["SITE_PATH"];
                                        break;
                                    case "rdoNewWebSite":
                                        session["NEW_WEBSITE_DESCRIPTION"] = siteName;
                                        break;
                                }

                                if (!string.IsNullOrEmpty(siteBindings) && siteBindings.Length > 0 && siteBindings.IndexOf(":") != -1)
                                {
                                    string[] binding = siteBindings.Split(':');
                                    if (binding.Length >= 3 && !(binding[1].Equals("1") && binding[2].Equals("801")))
                                    {
                                        session["IP_ADDRESS"] = binding[0];
                                        session["SSL_PORT"] = binding[1];
                                        session["TCP_PORT"] = binding[2];
                                    }
                                }
                            }
                            else
                            {
                                UpdateLog(session, actionMethod, MessageType.LogInfo, string.Format("Invalid WebsiteLocation [WebsiteLocation: {0}]", (string.IsNullOrEmpty(webLoc) ? string.Empty : webLoc)));
                            }
                        }
                        else
                        {
                            UpdateLog(session, actionMethod, MessageType.LogInfo, "Invalid SitePhysicalPath");
                        }

                        // Advanced-mode values are copied on upgrade even when the site checks
                        // above failed, but they do not change the result.
                        if (!string.IsNullOrEmpty(ebreg.AdvancedMode))
                        {
                            session["IS_ADVANCED_MODE"] = ebreg.AdvancedMode;
                            if (session["IS_ADVANCED_MODE"].Equals(TRUE))
                            {
                                session["SKIP_DB"] = ebreg.SkipDB;
                                session["SKIP_IIS"] = ebreg.SkipIIS;
                                session["SKIP_WEB_DEPLOY"] = ebreg.SkipWeb;
                                session["SKIP_EBSERVER"] = ebreg.SkipEBServer;
                            }
                        }
                    }
                    else
                    {
                        result = ActionResult.Success;
                    }
                }
                else
                {
                    UpdateLog(session, actionMethod, MessageType.LogInfo, "Unable to load registry settings!");                    
                }
            }
            catch (Exception ex)
            {
                // Any exception, including wrapped registry errors from the helpers, turns the
                // result into whatever UpdateLog returns for an error message.
                result = UpdateLog(session, actionMethod, MessageType.ErrorMsg, ex);
            }

            UpdateLog(session, actionMethod, MessageType.CustomActionEnd);
            
            return result;
        }

        /// <summary>
        /// Imports the .reg file named by REG_KEY_FILE_PATH by running reg.exe hidden, waiting for
        /// it to finish, and deletes the file only when reg.exe exits with code 0.
        /// </summary>
        [CustomAction]
        public static ActionResult ImportRegistryKey(Session session)
        {
            // Error paths return the ShowErrorOnImportingRegistryKey result directly, so they skip
            // the CustomActionEnd log entry; the finally block still disposes the process.
            ActionResult result = ActionResult.Success;
            string actionMethod = "ImportRegistryKey";

            UpdateLog(session, actionMethod, MessageType.CustomActionStart);
            
            // Created outside the try block so that the finally block can dispose it on every
            // path.
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            string regFilePath = session["REG_KEY_FILE_PATH"];
            string statusMsg = string.Empty;
            string args = string.Empty;

            try
            {
                if (File.Exists(regFilePath))
                {
                    statusMsg = string.Format("Importing EIOBoard Server Service Registry Key");

                    GetHelperInstance(session).StatusMessage(statusMsg);

                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    
                    // The path is quoted so that a file path containing spaces reaches reg.exe as
                    // a single argument.
                    args = string.Format(" import \"{0}\" ", regFilePath);

                    proc.StartInfo.FileName = "reg.exe";
                    proc.StartInfo.Arguments = args;
                    proc.Start();

                    if (proc != null)
                    {
                        proc.WaitForExit();
                    }

                    // A failed import keeps the file, for the manual import that the error names.
                    if (proc.ExitCode != 0)
                    {
                        return ShowErrorOnImportingRegistryKey(session, actionMethod, string.Format("reg.exe exited with code {0}", proc.ExitCode));
                    }

                    // Deleting only after a zero exit code means the file is removed only once its
                    // contents were imported.
                    File.Delete(regFilePath);
                }
                else
                {
                    // A missing file is reported with the path, and the returned result is that of
                    // the error handler.
                    return ShowErrorOnImportingRegistryKey(session, actionMethod, string.Format("File [{0}] not found!", regFilePath));
                }
            }
            catch (Exception e)
            {
                return ShowErrorOnImportingRegistryKey(session, actionMethod, e.Message);
            }
            finally
            {
                if (proc != null)
                {
                    proc.Dispose();
                }
            }

            UpdateLog(session, actionMethod, MessageType.CustomActionEnd);

            return result;
        }

        /// <summary>
        /// Checks HKEY_LOCAL_MACHINE in the 64-bit view only.
        /// </summary>
        public static bool isRegistryKeyExists(string Key)
        {
            return isRegistryKeyExists(Key, RegistryHive.LocalMachine);
        }

        /// <summary>
        /// Fixes the view to 64-bit, so a key that exists only under the 32-bit view reports false
        /// here.
        /// </summary>
        public static bool isRegistryKeyExists(string Key, RegistryHive hive)
        {
            return isRegistryKeyExists(Key, hive, RegistryView.Registry64);
        }

        /// <summary>
        /// Reports whether the key can be opened with the requested access, closing it again at
        /// once. It returns false for a null base key or a missing key, but an access error is
        /// thrown rather than returned as false, which is why the default asks for read-only
        /// access.
        /// </summary>
        public static bool isRegistryKeyExists(RegistryKey baseKey, string key, bool writable = false)
        {
            bool isRegKeyExist = false;

            if (baseKey != null)
            {
                using (RegistryKey regKey = GetRegistryKey(baseKey, key, writable))
                {
                    if (regKey != null)
                    {
                        isRegKeyExist = true;
                    }
                }
            }

            return isRegKeyExist;
        }

        /// <summary>
        /// Opens the base key for the given hive and view, probes it read-only and disposes it
        /// before returning.
        /// </summary>
        public static bool isRegistryKeyExists(string key, RegistryHive hive, RegistryView view)
        {
            bool isRegKeyExist = false;

            using (RegistryKey baseKey = GetRegistryBaseKey(hive, view))
            {
                isRegKeyExist = isRegistryKeyExists(baseKey, key);
            }

            return isRegKeyExist;
        }

        /// <summary>
        /// Writes the current SQL and site settings under the current-user install-info key and
        /// returns true when the key could be created or opened; when AddNewRegistryKey gives null
        /// nothing is written and the result is false.
        /// </summary>
        private static bool SaveNewSQLInstanceInfoInRegistry(Session session)
        {
            bool isDone = false;

            using (RegistryKey regKey = AddNewRegistryKey(RegistryHive.CurrentUser, REGISTRY_SUB_KEY_FOR_CURRENT_USER_INSTALL_INFO))
            {
                if (regKey != null)
                {
                    SetValueForRegistryKey(regKey, "DBServer", session["SQL_SERVER_NAME"]);
                    SetValueForRegistryKey(regKey, "DBUserName", session["DATABASE_USERNAME"]);
                    // The password and installation key are stored encrypted as Binary values,
                    // which GetRegistryKeyValue decrypts again when reading.
                    SetValueForRegistryKey(regKey, "DBPassword", session["DATABASE_PASSWORD"], true);
                    SetValueForRegistryKey(regKey, "DBName", session["DATABASE_NAME"]);
                    // On upgrade the backup directory and SSMS choice come from the
                    // upgrade-specific properties; only the database values are saved, not the
                    // site settings.
                    if (session["IS_UPGRADE"].Equals(TRUE))
                    {
                        SetValueForRegistryKey(regKey, "DBBackupLocation", session["DATABASE_BACKUP_DIRECTORY"]);
                        SetValueForRegistryKey(regKey, "InstallSSMS", session["INSTALL_NEW_SSMS"]);
                    }
                    else
                    {
                        SetValueForRegistryKey(regKey, "DBBackupLocation", session["DATABASE_BACKUP_FILE_PATH"]);
                        SetValueForRegistryKey(regKey, "InstallSSMS", session["INSTALL_SSMS"]);

                        // Normalised the same way as on reading, so the stored MigrateDB is either
                        // "checked" or empty.
                        if (string.IsNullOrEmpty(session["MIGRATE_DATABASE"]) || !session["MIGRATE_DATABASE"].Equals("checked"))
                        {
                            session["MIGRATE_DATABASE"] = "";
                        }

                        SetValueForRegistryKey(regKey, "MigrateDB", session["MIGRATE_DATABASE"]);

                        SetValueForRegistryKey(regKey, "InstallationKey", session["INSTALLATION_KEY"], true);
                        SetValueForRegistryKey(regKey, "Path", session["APPDIR"]);
                        SetValueForRegistryKey(regKey, "AdvancedMode", session["IS_ADVANCED_MODE"]);
                        // The SKIP_ values are written only in advanced mode, matching the
                        // condition under which GetNewSQLInstanceInfoFromRegistry copies them
                        // back.
                        if (!string.IsNullOrEmpty(session["IS_ADVANCED_MODE"]) && session["IS_ADVANCED_MODE"].Equals(TRUE))
                        {
                            SetValueForRegistryKey(regKey, "SkipDB", session["SKIP_DB"]);
                            SetValueForRegistryKey(regKey, "SkipIIS", session["SKIP_IIS"]);
                            SetValueForRegistryKey(regKey, "SkipWeb", session["SKIP_WEB_DEPLOY"]);
                            SetValueForRegistryKey(regKey, "SkipEBServer", session["SKIP_EBSERVER"]);
                        }
                        SetValueForRegistryKey(regKey, "SitePhysicalPath", session["EIOBOARD"]);
                        SetValueForRegistryKey(regKey, "SiteName", session["SITE_NAME"]);
                        SetValueForRegistryKey(regKey, "WebsiteLocation", session["WEB_SITE_LOCATION"]);
                        // VirtualDir is written only for a virtual-directory install, since the
                        // other locations have no directory name.
                        if (session["WEB_SITE_LOCATION"].Equals("rdoVirtualDirectory"))
                        {
                            SetValueForRegistryKey(regKey, "VirtualDir", session["VIRTUAL_DIR_NAME"]);
                        }
                        if (!string.IsNullOrEmpty(session["ACCESS_FLAGS_VALUES"]))
                        {
                            SetValueForRegistryKey(regKey, "SiteAccessPolicy", session["ACCESS_FLAGS_VALUES"]);
                        }
                        // Saved from ENABLE_DIR_BROWSING, while GetNewSQLInstanceInfoFromRegistry
                        // copies SiteDirBrowsing into UA_EDBROWSING.
                        if (!string.IsNullOrEmpty(session["ENABLE_DIR_BROWSING"]))
                        {
                            SetValueForRegistryKey(regKey, "SiteDirBrowsing", session["ENABLE_DIR_BROWSING"]);
                        }
                        // Written when at least one part is set; for example an empty IP, SSL_PORT
                        // "443" and an empty TCP_PORT store "*:443:801".
                        if (!string.IsNullOrEmpty(session["IP_ADDRESS"]) || !string.IsNullOrEmpty(session["SSL_PORT"]) || !string.IsNullOrEmpty(session["TCP_PORT"]))
                        {
                            // Any unset (empty) part falls back to "*", "1" or "801".
                            // GetSettingsFromRegistry recognises the 1/801 pair as unset and skips
                            // it.
                            SetValueForRegistryKey(regKey, "SiteBindings", string.Format("{0}:{1}:{2}", string.IsNullOrEmpty(session["IP_ADDRESS"]) ? "*" : session["IP_ADDRESS"], string.IsNullOrEmpty(session["SSL_PORT"]) ? "1" : session["SSL_PORT"], string.IsNullOrEmpty(session["TCP_PORT"]) ? "801" : session["TCP_PORT"]));
                        }
                    }
                    regKey.Close();
                    isDone = true;
                }
            }

            return isDone;
        }

        /// <summary>
        /// Writes one value to regKey, first encrypting its text with DAEncryption and switching
        /// the kind to Binary when hasToEncrypt is true; any failure is rethrown as a wrapped write
        /// error with the key path and value name.
        /// </summary>
        private static void SetValueForRegistryKey(RegistryKey regKey, string name, object value, bool hasToEncrypt = false, RegistryValueKind type = RegistryValueKind.String)
        {
            string errorInfo = string.Format("Registry path: {0} | Key: {1} | Action method: SetValueForRegistryKey", regKey.Name, name);

            try
            {
                if (regKey != null)
                {
                    if (hasToEncrypt)
                    {
                        DAEncryption c = new DAEncryption();
                        // The value is converted with ToString before encryption, so non-string
                        // values are stored as their text form.
                        value = c.Encrypt(value.ToString());
                        type = RegistryValueKind.Binary;
                    }
                    regKey.SetValue(name, value, type);
                }
            }
            catch (Exception ex)
            {
                RaiseExceptionWhileHandlingRegistryKeyOrValue(RegistryKeyAction.Write, errorInfo, ex);
            }
        }

        /// <summary>
        /// Asks the user whether to continue an upgrade after a registry export failed, returning
        /// Failure for Cancel and Success for Continue.
        /// </summary>
        public static ActionResult ShowErrorOnExportingRegistryKey(string strCaption, string regKey, string error)
        {
            // 0x40000 is the Win32 MB_TOPMOST flag, which has no named MessageBoxOptions member,
            // so it is cast to keep the prompt above other windows.
            const MessageBoxOptions topMost = (MessageBoxOptions)0x40000;
            ActionResult actionResult = ActionResult.Success;

            // MessageBoxManager relabels the Yes and No buttons only between Register and
            // Unregister, so Yes means Continue and No means Cancel in the check below.
            MessageBoxManager.Yes = "Continue";
            MessageBoxManager.No = "Cancel";
            MessageBoxManager.Register();

            if (MessageBox.Show(string.Format("The installer failed to export registry Key [{0}] from the current installation due to the follwoing reason,{1}{2}." +
                                            "{3}The currently installed version of EIOBoard has not been uninstalled yet." +
                                            "{4}If you proceed with the upgrade you will need several server settings will require reconfiguration." +
                                            "{5}Click Continue to proceed with upgrade or Click Cancel to abort?", regKey, Environment.NewLine, error, Environment.NewLine, Environment.NewLine, Environment.NewLine),
                            strCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk,
                            MessageBoxDefaultButton.Button1,
                            topMost) == DialogResult.No)
            {
                actionResult = ActionResult.Failure;
            }

            // Unregistering after the prompt restores the standard button labels for later message
            // boxes.
            MessageBoxManager.Unregister();

            return actionResult;
        }

        /// <summary>
        /// Builds a message naming the error and the .reg file path from REG_KEY_FILE_PATH so the
        /// user can import it by hand, and returns UpdateLog's result for a suppressed error
        /// message.
        /// </summary>
        public static ActionResult ShowErrorOnImportingRegistryKey(Session session, string actionMethod, string error)
        {
            string excepMsg = string.Format("The installer failed to import registry settings into the new installation due to the follwoing reason,{0}{1}.{2}Please import the settings manually using registry file available in the following path,{3}\"{4}\". ",
                                                                            Environment.NewLine, error, Environment.NewLine, Environment.NewLine, session["REG_KEY_FILE_PATH"]);

            return UpdateLog(session, actionMethod, MessageType.SuppressErrorMsg, excepMsg);
        }

        /// <summary>
        /// Never returns normally: it maps the action to a verb and throws a new Exception that
        /// keeps the original as its inner exception.
        /// </summary>
        public static void RaiseExceptionWhileHandlingRegistryKeyOrValue(RegistryKeyAction regAction, string registryKeyInfo, Exception ex)
        {
            string actionType = string.Empty;

            switch (regAction)
            {
                case RegistryKeyAction.Read:
                    actionType = "read"; 
                    break;
                
                case RegistryKeyAction.Write:
                    actionType = "set"; 
                    break;

                case RegistryKeyAction.Create:
                    actionType = "create";
                    break;

                case RegistryKeyAction.Update:
                    actionType = "update";
                    break;

                case RegistryKeyAction.Delete:
                    actionType = "delete";
                    break;

                case RegistryKeyAction.Import:
                    actionType = "import";
                    break;

                case RegistryKeyAction.Export:
                    actionType = "export";
                    break;

                // Open and any action not listed above are reported as "open".
                default:
                    actionType = "open";
                    break;
            }

            // For a write failure the message reads "Unable to set registry key or value.", then a
            // new line and "Info: [<registryKeyInfo>]".
            throw new Exception(string.Format("Unable to {0} registry key or value.{1}Info: [{2}]", actionType, Environment.NewLine, registryKeyInfo), ex);
        }
        /// <summary>
        /// Returns the first occurrence of the specified property of the OS.
        /// </summary>
        /// <param name="prop">OS property</param>
        /// <returns>Property first occurrence</returns>
        public static string GetOSProperty(string prop)
        {

            // The property name is placed directly into the WQL query and its value is cast to
            // string, so it must name a string property of Win32_OperatingSystem such as Caption.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
              string.Format("SELECT {0} FROM Win32_OperatingSystem", prop)))
            using (ManagementObjectCollection results = searcher.Get())
            {
                // FirstOrDefault returns null when the query yields no instance.
                return results
                  .Cast<ManagementObject>()
                  .Select(x => (string)x.GetPropertyValue(string.Format("{0}", prop)))
                  .FirstOrDefault();
            }

        }

        /// <summary>
        /// Returns a text block listing every Win32_OperatingSystem property as Name:Value lines
        /// between two banner lines, for writing into a log.
        /// </summary>
        public static string RetrieveOSProps()
        {
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher(new SelectQuery("Select * from Win32_OperatingSystem")))
            {
                StringBuilder sbData = new StringBuilder();
                sbData.AppendLine();
                sbData.AppendLine("=============================OS Information=======================");
                sbData.AppendLine();

                foreach (ManagementObject operatingSystem in mos.Get())
                {
                    foreach (var property in operatingSystem.Properties)
                    {
                        // A null property value formats as empty text, giving a line such as
                        // "Name:".
                        sbData.AppendLine(string.Format("{0}:{1}", property.Name, property.Value));
                    }
                }
                sbData.AppendLine();
                sbData.AppendLine("==================================================================");
                sbData.AppendLine();

                return sbData.ToString();
            }
        }

        /// <summary>
        /// Copies web.config under the EIOBOARD folder twice, once with a timestamp suffix and once
        /// as web.config.bak; when EIOBOARD is empty nothing is copied and the result is Success.
        /// </summary>
        public static ActionResult BackupWebConfigFile(Session session)
        {
            ActionResult result = ActionResult.Success;
            string actionMethod = "BackupWebConfigFile";

            UpdateLog(session, actionMethod, MessageType.CustomActionStart);

            try
            {
                GetHelperInstance(session).StatusMessage("Taking backup of web.config file");

                string appPath = string.Empty;

                // "{}" marks an unset EIOBOARD path, so the copy is skipped without an error.
                appPath = string.IsNullOrEmpty(session["EIOBOARD"]) ? "{}" : session["EIOBOARD"];

                if (!appPath.Equals("{}"))
                {
                    string webConfigFilePath = Helper.FixPath(appPath) + "web.config";
                    // The suffix follows the pattern _yyyy_MM_dd_HHmmss, giving one kept copy per
                    // second; a second run within the same second overwrites it.
                    string backupFilename = webConfigFilePath + DateTime.Now.ToString("_yyyy_MM_dd_HHmmss");

                    File.Copy(webConfigFilePath, backupFilename, true);
                    // The .bak copy is overwritten on each run, so it always holds the most recent
                    // backup, while the timestamped copies accumulate.
                    File.Copy(webConfigFilePath, webConfigFilePath + ".bak", true);
                }
            }
            catch (Exception ex)
            {
                // A missing web.config makes File.Copy throw, so the result becomes whatever
                // UpdateLog returns for the error.
                result = UpdateLog(session, actionMethod, MessageType.ErrorMsg, ex);
            }

            UpdateLog(session, actionMethod, MessageType.CustomActionEnd);

            return result;
        }
    }
}
