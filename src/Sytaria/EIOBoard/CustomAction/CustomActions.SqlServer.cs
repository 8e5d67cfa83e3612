/*
 * These Windows Installer custom actions back up files and the database before an upgrade and
 * validate an installation key online. They also detect pending reboots in the registry, run SQL
 * Server scripts, and find installed SQL Server instances, versions, setup paths and product
 * codes. Each entry point reads its inputs from session properties and writes its results back to
 * them, such as IS_UPGRADE, IS_REMOTE_SQL_INSTANCE, IS_REBOOT_REQUIRED and IS_SQL_INSTALLED, so
 * later actions and dialogs depend on values set by earlier ones. The string "{}" serves as a
 * not-found marker: several methods return it, and registry lookups are compared against it. Most
 * actions wrap their work in UpdateLog start and end entries, and many return the ActionResult
 * that UpdateLog produces when they log an error.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using Microsoft.Web.Administration;

namespace Sytaria.EIOBoard.CustomAction
{
    public partial class CustomActions
    {
        /// <summary>
        /// Backs up the web.config and user files only during an upgrade, then backs up the
        /// database only when the SQL instance is local. Each step runs only if the previous one
        /// returned Success. An exception is logged as SkipErrorMsg and does not change the result,
        /// so the action returns whatever the last finished step returned. For example, if
        /// BackupUserFiles throws, the action still returns the Success from BackupWebConfigFile.
        /// </summary>
        [CustomAction]
        public static ActionResult SilentBackupProcess(Session session)
        {
            ActionResult actionResult = ActionResult.Success;
            string functionName = "SilentBackupProcess";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);

            try
            {
                // The test is negated, so any IS_UPGRADE value other than FALSE, including an
                // unset property, counts as an upgrade here.
                if (!session["IS_UPGRADE"].Equals(FALSE))
                {
                    actionResult = BackupWebConfigFile(session);

                    if (actionResult.Equals(ActionResult.Success)) { actionResult = BackupUserFiles(session); }
                }

                // IS_REMOTE_SQL_INSTANCE is set by isRemoteSQLInstance. A remote server's database
                // is not backed up by this action.
                if (actionResult.Equals(ActionResult.Success) && !session["IS_REMOTE_SQL_INSTANCE"].Equals(TRUE)) { actionResult = BackupDatabase(session); }
            }
            catch (Exception ex)
            {
                // SkipErrorMsg logs the exception but leaves actionResult unchanged, so a failed
                // backup does not fail this action by itself.
                UpdateLog(session, functionName, HelperLibrary.MessageType.SkipErrorMsg, ex);
            }

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Sends the entered installation key and machine details to the validation service, but
        /// only when the machine is online and INSTALLATION_KEY is not empty. On success it stores
        /// PASSED in INSTALLATION_KEY_VERIFIED and the returned SQL script in
        /// KEY_VALIDATION_RETURN_SCRIPT, which GenerateValidationServiceReturnSqlScript later
        /// writes to disk. With an empty key the action returns Success and leaves both properties
        /// unchanged. When offline, the result comes from logging INTERNET_NOT_FOUND.
        /// </summary>
        [CustomAction]
        public static ActionResult VerifyInstallationKey(Session session)
        {
            ActionResult actionResult = ActionResult.Success;
            string functionName = "VerifyInstallationKey";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);

            try
            {
                if (IsConnectedToInternet())
                {
                    String ExceptionMessage = String.Empty;
                    String ReturnSQLScript = String.Empty;
                    String InstallationToken = String.Empty;
                    String ProductVersionNumber = String.Empty;
                    String IsUpgrade = String.Empty;
                    Boolean IsUpgradeBool = false;
                    IsUpgrade = session["IS_UPGRADE"];
                    InstallationToken = session["INSTALLATION_TOKEN"];
                    // An empty token becomes "0", so Convert.ToInt64 below gets a parseable value
                    // and InstallationHistorySys is 0.
                    InstallationToken = string.IsNullOrEmpty(InstallationToken) ? "0" : InstallationToken;
                    // An empty IS_UPGRADE means false. Convert.ToBoolean accepts "True" or "False"
                    // in any case, and any other text such as "1" throws and is handled by the
                    // catch below as a failed validation.
                    IsUpgradeBool = !string.IsNullOrEmpty(IsUpgrade) && Convert.ToBoolean(IsUpgrade);
                    ProductVersionNumber = session["ProductVersion"];

                    if (!session["INSTALLATION_KEY"].Equals(""))
                    {
                        GetHelperInstance(session).StatusMessage("Validating Install Key");
                        // ORGANIZATION_SYS goes through Convert.ToInt32 and ProductVersion through
                        // the Version constructor. A malformed value in either throws here and
                        // ends in the catch, which marks the key FAILED.
                        HelperLibrary.InstallationInfo mInstallationInfo = new HelperLibrary.InstallationInfo
                        {
                            RegistrationCode = session["INSTALLATION_KEY"],
                            OrganizationName = session["ORGANIZATION_NAME"],
                            OrganizationSys = Convert.ToInt32(session["ORGANIZATION_SYS"]),
                            ComputerName = Helper.GetComputerName(),
                            DeviceID = Helper.GetMacAddress(),
							WindowsKey = string.Empty,
                            UserName = Helper.GetOSUsername(),
                            OSVersion = Helper.GetOSVersion(),
                            EBVersion = new Version(ProductVersionNumber),
                            IsUpgrade = IsUpgradeBool,
							InstallationHistorySys = Convert.ToInt64(InstallationToken)
                        };

                        ServiceHelper mServiceHelper = new ServiceHelper();

                        // ValidateKey reports the outcome as a bool and passes the error text and
                        // the SQL script back through out parameters.
                        if (mServiceHelper.ValidateKey(mInstallationInfo, out ExceptionMessage, out ReturnSQLScript))
                        {
                            session["INSTALLATION_KEY_VERIFIED"] = PASSED;
                            session["KEY_VALIDATION_RETURN_SCRIPT"] = ReturnSQLScript;
                        }
                        else
                        {
                            // Turning a rejected key into an exception lets the single catch below
                            // reset the properties for both rejection and transport errors.
                            throw new Exception(ExceptionMessage);
                        }
                    }
                }
                else
                {
                    actionResult = UpdateLog(session, functionName, HelperLibrary.MessageType.ErrorMsg, INTERNET_NOT_FOUND);
                }
            }
            catch (Exception ex)
            {
                // Both properties are reset so that a PASSED state and script from an earlier
                // attempt do not survive a failed one.
                session["INSTALLATION_KEY_VERIFIED"] = FAILED;
                session["KEY_VALIDATION_RETURN_SCRIPT"] = "";
                // Only when the key dialog is on screen does the action set a message header and
                // text and log the error. In any other context it just returns Failure.
                if (session["CURRENT_DLG"].Equals("InstallationKeyDlg"))
                {
                    session["LAST_MESSAGE_HEADER"] = "Installation Key";
                    session["LAST_MESSAGE_TEXT"] = "Your code is not valid, please make sure you have entered the correct code.";
                    actionResult = UpdateLog(session, functionName, HelperLibrary.MessageType.ErrorMsg, ex);
                }
                else
                {
                    actionResult = ActionResult.Failure;
                }
            }

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Returns only the bool from InternetGetConnectedState. The connection flags written to
        /// desc are discarded, and the reserved argument is passed as 0.
        /// </summary>
        public static Boolean IsConnectedToInternet()
        {
            int desc;
            bool hasInternet = InternetGetConnectedState(out desc, 0);
            return hasInternet;
        }

		/// <summary>
		/// Checks three registry locations in a fixed order. Each location is opened through
		/// GetRegistryKey with false and then with true, which GetPendingRebootKeys labels as
		/// read-only and writable access. The first hit records the key path in REBOOT_MSG and
		/// returns true at once. Any exception is swallowed, so an unreadable registry reports no
		/// pending reboot.
		/// </summary>
		[CustomAction]
        public static Boolean isPendingReboot(Session session)
        {
            Boolean isRebootRequired = false;
            // REBOOT_MSG is cleared first so that a message from an earlier call does not remain
            // when no key is found.
            session["REBOOT_MSG"] = "";
            try
            {
                using (RegistryKey baseKey = GetRegistryBaseKey())
                {
                    if (baseKey != null)
                    {            
                        // The mere presence of this key counts as a pending reboot; no value
                        // inside it is read.
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_WINDOWS_PENDING_REBOOT, false))
                        {
                            if (key != null)
                            {
                                session["REBOOT_MSG"] = string.Format("Key: HKEY_LOCAL_MACHINE\\{0}", REGISTRY_SUB_KEY_FOR_WINDOWS_PENDING_REBOOT);
                                isRebootRequired = true;
                                return isRebootRequired;
                            }
                        }                        
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_WINDOWS_PENDING_REBOOT, true))
                        {
                            if (key != null)
                            {
                                session["REBOOT_MSG"] = string.Format("Key: HKEY_LOCAL_MACHINE\\{0}", REGISTRY_SUB_KEY_FOR_WINDOWS_PENDING_REBOOT);
                                isRebootRequired = true;
                                return isRebootRequired;
                            }
                        }                        
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_WINDOWS_UPDATE, false))
                        {
                            if (key != null)
                            {
                                session["REBOOT_MSG"] = string.Format("Key: HKEY_LOCAL_MACHINE\\{0}", REGISTRY_SUB_KEY_FOR_WINDOWS_UPDATE);
                                isRebootRequired = true;
                                return isRebootRequired;
                            }
                        }                        
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_WINDOWS_UPDATE, true))
                        {
                            if (key != null)
                            {
                                session["REBOOT_MSG"] = string.Format("Key: HKEY_LOCAL_MACHINE\\{0}", REGISTRY_SUB_KEY_FOR_WINDOWS_UPDATE);
                                isRebootRequired = true;
                                return isRebootRequired;
                            }
                        }                        
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_SESSION_MANAGER, false))
                        {
                            // For the session manager key, the key alone is not enough; only an
                            // existing PendingFileRenameOperations value counts as a pending
                            // reboot.
                            if (key != null && GetRegistryKeyValue(key, "PendingFileRenameOperations") != null)
                            {
                                // The message spans two lines, "Key: HKEY_LOCAL_MACHINE\<subkey>"
                                // followed by "Value: PendingFileRenameOperations".
                                session["REBOOT_MSG"] = string.Format("Key: HKEY_LOCAL_MACHINE\\{0}{1}Value: PendingFileRenameOperations", REGISTRY_SUB_KEY_FOR_SESSION_MANAGER, Environment.NewLine);
                                isRebootRequired = true;
                                return isRebootRequired;
                            }
                        }
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_SESSION_MANAGER, true))
                        {
                            if (key != null && GetRegistryKeyValue(key, "PendingFileRenameOperations") != null)
                            {
                                session["REBOOT_MSG"] = string.Format("Key: HKEY_LOCAL_MACHINE\\{0}{1}Value: PendingFileRenameOperations", REGISTRY_SUB_KEY_FOR_SESSION_MANAGER, Environment.NewLine);
                                isRebootRequired = true;
                                return isRebootRequired;
                            }
                        }                        
                    }
                }
            }
            catch (Exception) { }
            return isRebootRequired;
        }
		
		/// <summary>
		/// Runs the same six registry checks as isPendingReboot but does not stop at the first hit.
		/// It collects one description per successful check. A location that opens both read-only
		/// and writable yields two entries, so finding only the update key both ways returns two
		/// strings. IS_REBOOT_REQUIRED is set in the finally block, so it still reflects hits found
		/// before an exception, which is swallowed.
		/// </summary>
		[CustomAction]
        public static List<string> GetPendingRebootKeys(Session session)
        {
            Boolean isRebootRequired = false;
            // The property is reset to FALSE first and only raised to TRUE in the finally block,
            // so a machine with no pending reboot ends with FALSE.
            session["IS_REBOOT_REQUIRED"] = FALSE;
            List<string> PendingRebootDetails = new List<string>();
            try
            {
                using (RegistryKey baseKey = GetRegistryBaseKey())
                {
                    if (baseKey != null)
                    {            
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_WINDOWS_PENDING_REBOOT, false))
                        {
                            if (key != null)
                            {
                                isRebootRequired = true;
                                PendingRebootDetails.Add(string.Format("Key: <{0}> Key-AccessMode: <ReadOnly>", REGISTRY_SUB_KEY_FOR_WINDOWS_PENDING_REBOOT));
                            }
                        }                        
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_WINDOWS_PENDING_REBOOT, true))
                        {
                            if (key != null)
                            {
                                isRebootRequired = true;
                                PendingRebootDetails.Add(string.Format("Key: <{0}> Key-AccessMode: <Writable>", REGISTRY_SUB_KEY_FOR_WINDOWS_PENDING_REBOOT));
                            }
                        }                        
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_WINDOWS_UPDATE, false))
                        {
                            if (key != null)
                            {
                                isRebootRequired = true;
                                PendingRebootDetails.Add(string.Format("Key: <{0}> Key-AccessMode: <ReadOnly>", REGISTRY_SUB_KEY_FOR_WINDOWS_UPDATE));
                            }
                        }                        
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_WINDOWS_UPDATE, true))
                        {
                            if (key != null)
                            {
                                isRebootRequired = true;
                                PendingRebootDetails.Add(string.Format("Key: <{0}> Key-AccessMode: <Writable>", REGISTRY_SUB_KEY_FOR_WINDOWS_UPDATE));
                            }
                        }                        
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_SESSION_MANAGER, false))
                        {
                            if (key != null && GetRegistryKeyValue(key, "PendingFileRenameOperations") != null)
                            {
                                isRebootRequired = true;
                                PendingRebootDetails.Add(string.Format("Key: <{0}> Value: <PendingFileRenameOperations> Key-AccessMode: <ReadOnly>", REGISTRY_SUB_KEY_FOR_SESSION_MANAGER));
                            }
                        }
                        using (RegistryKey key = GetRegistryKey(baseKey, REGISTRY_SUB_KEY_FOR_SESSION_MANAGER, true))
                        {
                            if (key != null && GetRegistryKeyValue(key, "PendingFileRenameOperations") != null)
                            {
                                isRebootRequired = true;
                                PendingRebootDetails.Add(string.Format("Key: <{0}> Value: <PendingFileRenameOperations> Key-AccessMode: <Writable>", REGISTRY_SUB_KEY_FOR_SESSION_MANAGER));
                            }
                        }                        
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // isRebootRequired is true exactly when at least one entry was added to
                // PendingRebootDetails.
                if (isRebootRequired)
                {
                    session["IS_REBOOT_REQUIRED"] = TRUE;
                }
            }
            return PendingRebootDetails;
        }
		
		/// <summary>
		/// Sets IS_REBOOT_REQUIRED from isPendingReboot, which also fills REBOOT_MSG for display.
		/// The action always returns Success, so a pending reboot is reported only through the
		/// properties.
		/// </summary>
		[CustomAction]
        public static ActionResult PendingRebootCheck(Session session)
        {
            ActionResult actionResult = ActionResult.Success;
            String functionName = "PendingRebootCheck";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);

            // The reset comes before the try block, so the property reads FALSE even if the check
            // below throws.
            session["IS_REBOOT_REQUIRED"] = FALSE;
            try
            {
                if (isPendingReboot(session))
                {
                    session["IS_REBOOT_REQUIRED"] = TRUE;
                }

            }
            catch (Exception ex)
            {
                UpdateLog(session, functionName, HelperLibrary.MessageType.SkipErrorMsg, ex);
            }

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Writes the script returned by key validation to the file named in
        /// VALIDATION_SERVICE_RETURN_SCRIPT, replacing any existing content. An empty value or "{}"
        /// writes nothing and leaves any earlier file as it is. There is no try block, so an I/O
        /// error ends the action with an exception instead of a logged result.
        /// </summary>
        [CustomAction]
        public static ActionResult GenerateValidationServiceReturnSqlScript(Session session)
        {
            ActionResult actionResult = ActionResult.Success;
            String functionName = "GenerateValidationServiceReturnSqlScript";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);

            var filePath = session["VALIDATION_SERVICE_RETURN_SCRIPT"];
            String jsonString = session["KEY_VALIDATION_RETURN_SCRIPT"];
            if (!string.IsNullOrEmpty(jsonString) && jsonString != "{}")
            {
                // The false argument opens the file for overwrite rather than append.
                using (TextWriter tw = new StreamWriter(filePath, false))
                {
                    tw.Write(jsonString);
                }
            }

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Splits an IIS binding string of the form address:port:host and returns the requested
        /// part. For example, ":8080:" gives "*" for IPADDRESS, "8080" for PORT and "" for HOST. A
        /// string without a colon, or an unrecognized toExtract value, is returned unchanged.
        /// </summary>
        public static string ExtractBindingInfo(string BindingInfo, string toExtract)
        {
            if (BindingInfo.IndexOf(":") != -1)
            {
                string[] BindingArray = BindingInfo.Split(':');
                if (toExtract.Equals("IPADDRESS"))
                {
                    // An empty address part is reported as "*", the IIS form for all unassigned
                    // addresses.
                    if (!string.IsNullOrEmpty(BindingArray[0]))
                    {
                        return BindingArray[0];
                    }
                    else
                    {
                        return "*";
                    }
                }
                else if (toExtract.Equals("PORT"))
                {
                    return BindingArray[1];
                }
                else if (toExtract.Equals("HOST"))
                {
                    return BindingArray[2];
                }
            }

            return BindingInfo;
        }

        /// <summary>
        /// Connects with the session's server, credentials and database, reads the whole script
        /// file named by SQL_SERVER_2016_SCRIPT, and runs it through Helper.ExecuteDatabaseScript.
        /// A failed run is logged as ErrorMsgWithIgnore, and the result of that log call becomes
        /// the action result. Reading the file is not guarded, so a missing file ends the action
        /// with an exception.
        /// </summary>
        [CustomAction]
        public static ActionResult ExecuteSqlServer2016Script(Session session)
        {
            ActionResult actionResult = ActionResult.Success;
            String functionName = "ExecuteSqlServer2016Script";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);

            // An unset USE_WINDOWS_AUTH selects SQL authentication with DATABASE_USERNAME and
            // DATABASE_PASSWORD. Text other than "true" or "false" in any case throws.
            Boolean UseWindowsAuthentication = !string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]);
            Helper helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], UseWindowsAuthentication, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);

            helper.StatusMessage("Executing SQL Server 2016 specific script");
            String script = File.ReadAllText(session["SQL_SERVER_2016_SCRIPT"]);

            if (!helper.ExecuteDatabaseScript(script))
            {
                actionResult = UpdateLog(session, functionName, HelperLibrary.MessageType.ErrorMsgWithIgnore, helper.ErrorMessage, helper.Exception);
            }

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }


        /// <summary>
        /// Follows the same connect, read and execute pattern as ExecuteSqlServer2016Script, with
        /// the script path taken from SQL_SERVER_COLLATION_SCRIPT.
        /// </summary>
        [CustomAction]
        public static ActionResult ExecuteSqlServerCollationScript(Session session)
        {
            ActionResult actionResult = ActionResult.Success;
            String functionName = "ExecuteSqlServerCollationScript";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);

            Boolean UseWindowsAuthentication = !string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]);
            Helper helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], UseWindowsAuthentication, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);

            helper.StatusMessage("Executing SQL Server Collation script");
            String script = File.ReadAllText(session["SQL_SERVER_COLLATION_SCRIPT"]);

            if (!helper.ExecuteDatabaseScript(script))
            {
                actionResult = UpdateLog(session, functionName, HelperLibrary.MessageType.ErrorMsgWithIgnore, helper.ErrorMessage, helper.Exception);
            }

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Returns the physical path of the root virtual directory of the root application of the
        /// named IIS site, normalized by Helper.FixWebSitePath. It returns "{}" when there are no
        /// sites, when the lookup yields no site, or when any error occurs, since the catch is
        /// empty.
        /// </summary>
        public static String GetSitePhysicalPath(String siteName)
        {
            string strPhysicalPath = "{}";

            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    Site site = null;
                    // The name lookup runs only when at least one site exists; otherwise site
                    // stays null and the "{}" default is returned.
                    if (serverManager.Sites.Count > 0)
                    {
                        site = serverManager.Sites[siteName];
                    }
                    if (site != null)
                    {
                        strPhysicalPath = Helper.FixWebSitePath(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                    }
                }
            }
            catch { }

            return strPhysicalPath;
        }

        /// <summary>
        /// Lists the SQL Server instance names stored as values under
        /// REGISTRY_SUB_KEY_FOR_SQL_INSTANCES and reads each instance's current version from its
        /// own subkey. It then returns the highest major version found, or -1 when none parse or an
        /// error is logged. For example, instances reporting 15.0.2000.5 and 16.0.1000.6 give 16.
        /// Instances are keyed by major version, so the first instance seen for a given major is
        /// the one kept.
        /// </summary>
        public static int GetLatestSQLVersion(Session session)
        {
            string functionName = "GetLatestSQLVersion";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);

            Dictionary<int, SQLInstances> SQLInstanceDict = new Dictionary<int, SQLInstances>();
            string strVersion = "0.0.0";
            int returnResult = -1;
            object registryValue = null;
            try
            {
                using (RegistryKey baseKey = GetRegistryBaseKey())
                {
                    if (baseKey != null)
                    {
                        using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_SUB_KEY_FOR_SQL_INSTANCES))
                        {
                            if (key != null)
                            {
                                foreach (string instanceName in key.GetValueNames())
                                {
                                    // The instance name is placed into the
                                    // REGISTRY_SUB_KEY_FOR_SQL_CURRENT_VERSION format string to
                                    // locate that instance's version value.
                                    using (RegistryKey subKey = GetRegistryKey(baseKey, string.Format(REGISTRY_SUB_KEY_FOR_SQL_CURRENT_VERSION, instanceName), true))
                                    {
                                        if (subKey != null)
                                        {
                                            registryValue = GetRegistryKeyValue(subKey, REGISTRY_VALUE_FOR_SQL_CURRENT_VERSION_SUB_KEY);
                                        }
                                    }
                                    if (registryValue != null)
                                    {
                                        strVersion = registryValue.ToString();
                                        Version versionToCompare = new Version(0, 0, 0, 0);
                                        // isValidVersion fills versionToCompare. An unparseable
                                        // version string is skipped, and so is a second instance
                                        // with an already recorded major version.
                                        if (isValidVersion(strVersion, out versionToCompare) && !SQLInstanceDict.Keys.Contains(versionToCompare.Major))
                                        {
                                            SQLInstanceDict.Add(versionToCompare.Major, new SQLInstances() { InstanceName = instanceName, Version = strVersion });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (SQLInstanceDict != null && SQLInstanceDict.Count > 0)
                {
                    // Only the major number is returned; the instance name and full version stored
                    // beside it are not used by this method.
                    returnResult = SQLInstanceDict.Max(SQLInstance => SQLInstance.Key);
                }
            }
            catch (Exception ex)
            {
                UpdateLog(session, functionName, HelperLibrary.MessageType.SkipErrorMsg, ex);
            }
            finally
            {
                SQLInstanceDict.Clear();
            }

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return returnResult;
        }

        /// <summary>
        /// Builds the SQL Server bootstrap registry path for a version and platform, then returns
        /// the full path of the matching Setup.exe, or "{}" when none is found. The setup path
        /// comes from the BOOTSTRAP_DIR value under "&lt;root&gt;\&lt;VersionNo&gt;0\Bootstrap".
        /// "Release\Setup.exe" is appended if a "Bootstrap Release" key exists, otherwise
        /// "SQLServer&lt;Version&gt;\Setup.exe" if that key exists, otherwise plain "Setup.exe".
        /// The result is "{}" if the file does not exist or any step throws.
        /// </summary>
        public static String GetSQLInstallerPath(String Version, String VersionNo, String Platform)
        {
            String strSQLPath, strSQLInstallerPath;
            strSQLPath = strSQLInstallerPath = "{}";
            try
            {
                String basePath, strSubKey;
                // Any platform string containing X86 or X32, in any case, selects the 32-bit
                // registry root; everything else, including an empty string, selects the 64-bit
                // root.
                if (Platform.ToUpper().Contains("X86") || Platform.ToUpper().Contains("X32"))
                {
                    strSubKey = REGISTRY_SUB_KEY_FOR_SQL_SERVER_X86;
                }
                else
                {
                    strSubKey = REGISTRY_SUB_KEY_FOR_SQL_SERVER_X64;
                }
                // A "0" is appended to VersionNo, so VersionNo "15" gives the subkey
                // "<root>\150\", and with Version "2019" the fallback key is
                // "<root>\150\SQLServer2019".
                strSubKey = string.Format("{0}\\{1}0\\", strSubKey, VersionNo);
                String strSubkeyBootstrap = string.Format("{0}Bootstrap", strSubKey);
                String strSubkeyReleaseBootstrap = string.Format("{0}Bootstrap Release", strSubKey);
                basePath = string.Format("SQLServer{0}", Version);
                String fallbackSubkeyBootstrap = strSubKey + basePath;
                if (isRegistryKeyExists(strSubkeyBootstrap))
                {
                    strSQLPath = GetRegistryKeyValue(strSubkeyBootstrap, BOOTSTRAP_DIR);
                    if (!strSQLPath.Equals("{}"))
                    {
                        strSQLPath = Helper.FixPath(strSQLPath);
                        if (isRegistryKeyExists(strSubkeyReleaseBootstrap))
                        {
                            strSQLInstallerPath = "Release\\Setup.exe";
                        }
                        if (strSQLInstallerPath.Equals("{}") && isRegistryKeyExists(fallbackSubkeyBootstrap))
                        {
                            strSQLInstallerPath = string.Format("{0}\\Setup.exe", basePath);
                        }

                        if (!strSQLInstallerPath.Equals("{}"))
                        {
                            // The relative installer path is appended directly to the directory
                            // returned by Helper.FixPath, with no separator added here.
                            strSQLPath = strSQLPath + strSQLInstallerPath;
                        }
                        else
                        {
                            strSQLPath = strSQLPath + "Setup.exe";
                        }

                        // The path is returned only if the file is actually on disk; otherwise the
                        // caller gets the "{}" marker.
                        if (!File.Exists(strSQLPath))
                        {
                            strSQLPath = "{}";
                        }
                    }
                }
            }
            catch { }
            return strSQLPath;
        }

        /// <summary>
        /// Resolves an instance name such as MSSQLSERVER to its instance ID through the values
        /// under "Instance Names\SQL". It then reads ProductCode from
        /// "&lt;root&gt;\&lt;id&gt;\Setup" and returns it, or "{}" when either registry lookup
        /// misses. The platform check matches the one in GetSQLInstallerPath. No exception handling
        /// is done here.
        /// </summary>
        public static String GetSQLInstanceProductCode(String Instance, String Platform)
        {
            String strSubKey = "";
            String strProductCode = "{}";
            String strKey = "";

            if (Platform.ToUpper().Contains("X86") || Platform.ToUpper().Contains("X32"))
            {
                strSubKey = REGISTRY_SUB_KEY_FOR_SQL_SERVER_X86;
            }
            else
            {
                strSubKey = REGISTRY_SUB_KEY_FOR_SQL_SERVER_X64;
            }

            strKey = string.Format("{0}\\Instance Names\\SQL", strSubKey);
            if (isRegistryKeyExists(strKey))
            {
                String strInstance = GetRegistryKeyValue(strKey, Instance);
                // A "{}" result means the instance name has no entry for this platform, so the
                // product code lookup is skipped.
                if (!strInstance.Equals("{}"))
                {
                    strSubKey = string.Format("{0}\\{1}\\Setup", strSubKey, strInstance);
                    if (isRegistryKeyExists(strSubKey))
                    {
                        strProductCode = GetRegistryKeyValue(strSubKey, "ProductCode");
                    }
                }
            }

            return strProductCode;
        }

        /// <summary>
        /// Takes the part after the first backslash of a server\instance name. For example,
        /// "HOST\SQLEXPRESS" gives "SQLEXPRESS". "HOST" or "HOST\" falls back to the default
        /// instance name MSSQLSERVER, and in "A\B\C" only "B" is used.
        /// </summary>
        public static String GetSQLInstanceName(String strSQLInstance)
        {
            String strInstanceName = "MSSQLSERVER";

            if (strSQLInstance.IndexOf("\\") > -1)
            {
                String[] arrInstance = strSQLInstance.Split('\\');
                // After a split on a string that contains a backslash, the array has at least two
                // entries, so index 1 is always present here.
                if (arrInstance.Length > 0 && !arrInstance[1].Equals(String.Empty))
                {
                    strInstanceName = arrInstance[1];
                }
            }

            return strInstanceName;
        }

        /// <summary>
        /// Maps a version string's major number to its release year name. For example,
        /// "15.0.4153.1" gives "2019". An unparseable string, or a major outside 9 to 17, gives
        /// "0".
        /// </summary>
        public static String GetSQLVersion(String strSQLVersion)
        {
            String strVersionNumber = "0";

            Version sqlVersion = new Version(0, 0, 0, 0);
            if (isValidVersion(strSQLVersion, out sqlVersion))
            {
                switch (sqlVersion.Major)
                {
                    case 17:
                        strVersionNumber = "2025";
                        break;
                    case 16:
                        strVersionNumber = "2022";
                        break;
                    case 15:
                        strVersionNumber = "2019";
                        break;
                    case 14:
                        strVersionNumber = "2017";
                        break;
                    case 13:
                        strVersionNumber = "2016";
                        break;
                    case 12:
                        strVersionNumber = "2014";
                        break;
                    case 11:
                        strVersionNumber = "2012";
                        break;
                    case 10:
                        strVersionNumber = "2008";
                        break;
                    case 9:
                        strVersionNumber = "2005";
                        break;
                }
            }

            return strVersionNumber;
        }
        /// <summary>
        /// Inverse of GetSQLVersion: a release year name such as "2019" gives major 15, and any
        /// other text gives 0. isSQLServerInstalled uses this to turn the SQL_SERVER_VERSION
        /// property into the major version it looks for.
        /// </summary>
        public static int GetSQLVersionNo(String strSQLVersion)
        {
            int VersionNo = 0;

            switch (strSQLVersion)
            {
                case "2025":
                    VersionNo = 17;
                    break;
                case "2022":
                    VersionNo = 16;
                    break;
                case "2019":
                    VersionNo = 15;
                    break;
                case "2017":
                    VersionNo = 14;
                    break;
                case "2016":
                    VersionNo = 13;
                    break;
                case "2014":
                    VersionNo = 12;
                    break;
                case "2012":
                    VersionNo = 11;
                    break;
                case "2008":
                    VersionNo = 10;
                    break;
                case "2005":
                    VersionNo = 9;
                    break;
            }

            return VersionNo;
        }

        /// <summary>
        /// Decides whether the existing SQL Server is usable. When IS_LATEST_INSTALLER is TRUE the
        /// answer is true at once. Otherwise a supported EXIST_SQL_SERVER_VERSION gives true. For
        /// an unsupported version during an upgrade, IS_DB_UPGRADE is set TRUE, unless a newer
        /// major is installed on the machine; in that case USE_LATEST_SQL_INSTANCE is set TRUE and
        /// IS_DB_UPGRADE FALSE. Example: if major 11 is unsupported and the existing version is
        /// 11.0.2100.60, a machine that also has major 15 switches to the newer instance.
        /// </summary>
        private static Boolean isLatestSQLVersion(Session session)
        {
            string functionName = "isLatestSQLVersion";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);

            Boolean bLatestSQLExist = false;
            try
            {
               
                if (!session["IS_LATEST_INSTALLER"].Equals(TRUE))
                {
                    String strLatestSQLVersion = "0";
                    strLatestSQLVersion = GetLatestSQLVersion(session).ToString();
                    strLatestSQLVersion = !strLatestSQLVersion.Equals("-1") ? strLatestSQLVersion + ".0.0.0" : "0";
                    String strCurrentSQLNodeVersion = !string.IsNullOrEmpty(session["EXIST_SQL_SERVER_VERSION"]) ? session["EXIST_SQL_SERVER_VERSION"] : "0";

                    Version currentSQLVersion = new Version(0, 0, 0, 0);
                    if (isValidVersion(strCurrentSQLNodeVersion, out currentSQLVersion))
                    {
                        if (isSupportedSQLVersion(currentSQLVersion))
                        {
                            bLatestSQLExist = true;
                        }
                        else
                        {
                            // This marks the database for upgrade by default. The check below may
                            // then override it when a newer instance exists.
                            if (session["IS_UPGRADE"].Equals(TRUE)) { session["IS_DB_UPGRADE"] = TRUE; }
                            
                            Version latestSQLVersion = new Version(0, 0, 0, 0);
                            // Version.CompareTo returns 1 only when the latest installed version
                            // is greater than the current one. Equal or lower versions leave the
                            // IS_DB_UPGRADE choice made above.
                            if (isValidVersion(strLatestSQLVersion, out latestSQLVersion) && latestSQLVersion.CompareTo(currentSQLVersion) == 1 && session["IS_UPGRADE"].Equals(TRUE))
                            {
                                session["IS_DB_UPGRADE"] = FALSE;
                                session["USE_LATEST_SQL_INSTANCE"] = TRUE;
                            }
                        }
                    }
                }
                else
                {
                    bLatestSQLExist = true;
                }
            }
            catch (Exception ex)
            {
                UpdateLog(session, functionName, HelperLibrary.MessageType.ErrorMsg, ex);
            }
            finally
            {
                // ClearOrRestoreDefaults runs even after an exception, receiving whatever result
                // had been reached by then.
                ClearOrRestoreDefaults(session, bLatestSQLExist);
            }

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return bLatestSQLExist;
        }

        /// <summary>
        /// Always returns Success. The outcome is reported only through IS_SQL_INSTALLED and the
        /// INSTALL_SQLSERVER and UPGRADE_SQLSERVER dialog choices set by
        /// isLatestSQLVersionInstalled.
        /// </summary>
        [CustomAction]
        public static ActionResult isLatestSQLInstanceInstalled(Session session)
        {
            string functionName = "isLatestSQLInstanceInstalled";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);
            isLatestSQLVersionInstalled(session);
            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return ActionResult.Success;
        }
        /// <summary>
        /// Sets both dialog choices to installing a new server and IS_SQL_INSTALLED to FALSE first.
        /// It searches the 64-bit registry and then, only if nothing matched there, the 32-bit one.
        /// A match, or IS_LATEST_INSTALLER being TRUE, switches both choices to using the existing
        /// server. The return value mirrors IS_SQL_INSTALLED rather than the result of
        /// isSQLServerInstalled.
        /// </summary>
        public static Boolean isLatestSQLVersionInstalled(Session session)
        {
            Boolean bIsLatestInstanceExist = false;
            session["INSTALL_SQLSERVER"] = session["UPGRADE_SQLSERVER"] = "rdoInstallSQLServer";
            session["IS_SQL_INSTALLED"] = FALSE;

            if (!session["IS_LATEST_INSTALLER"].Equals(TRUE))
            {
                if (!isSQLServerInstalled(session, "X64"))
                {
                    isSQLServerInstalled(session, "X86");
                }
            }
            else
            {
                // With the latest installer, the registry search is skipped and an existing SQL
                // Server is assumed.
                session["IS_SQL_INSTALLED"] = TRUE;
            }

            if (session["IS_SQL_INSTALLED"].Equals(TRUE))
            {
                session["INSTALL_SQLSERVER"] = session["UPGRADE_SQLSERVER"] = "rdoUseExistingSQLServer";
                bIsLatestInstanceExist = true;
            }

            return bIsLatestInstanceExist;
        }

        /// <summary>
        /// Builds a Helper from the session's connection properties and hands it to the overload
        /// below, which can also be called with a Helper made by another action.
        /// </summary>
        [CustomAction]
        public static ActionResult isRemoteSQLInstance(Session session)
        {
            // Windows authentication follows USE_WINDOWS_AUTH, as in TestSqlConnection.
            bool isWindowsAuth = !string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]);
            Helper helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], isWindowsAuth, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);
            return isRemoteSQLInstance(session, helper);
        }

        /// <summary>
        /// Asks the server whether the current connection's client and local addresses show a
        /// remote instance, and sets IS_REMOTE_SQL_INSTANCE to match. A remote result or a clean
        /// local result returns Success, while a query error returns the result of logging it. The
        /// starting NotExecuted value is replaced on every path through the try and catch blocks.
        /// </summary>
        public static ActionResult isRemoteSQLInstance(Session session, Helper helper)
        {
            ActionResult actionResult = ActionResult.NotExecuted;
            string functionName = "IsRemoteSQLInstance";

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionStart);

            // The property is reset before the query, so a failed check leaves the instance
            // treated as local.
            session["IS_REMOTE_SQL_INSTANCE"] = FALSE;
            try
            {
                helper.StatusMessage("Checking whether the SQL instance is in remote server");
                // Filtering on @@spid limits dm_exec_connections to the row for this connection.
                string strSQL = " SELECT client_net_address, local_net_address FROM sys.dm_exec_connections WHERE session_id = @@spid ";
                if (helper.isRemoteSQLInstance(strSQL))
                {
                    session["IS_REMOTE_SQL_INSTANCE"] = TRUE;
                    actionResult = ActionResult.Success;
                }
                else if (!helper.ErrorMessage.Equals(string.Empty))
                {
                    // A false result with ErrorMessage set means the query itself failed, not that
                    // the server is local, so it is logged as an error.
                    actionResult = UpdateLog(session, functionName, HelperLibrary.MessageType.ErrorMsg, helper.ErrorMessage, helper.Exception);
                }
                else
                {
                    actionResult = ActionResult.Success;
                }
            }
            catch (Exception ex)
            {
                actionResult = UpdateLog(session, functionName, HelperLibrary.MessageType.ErrorMsg, ex);
            }

            UpdateLog(session, functionName, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Only the major number is compared against the values in UnsupportedSQLVersions, so 13.0
        /// and 13.5 are either both supported or both unsupported.
        /// </summary>
        public static Boolean isSupportedSQLVersion(Version versionToCheck)
        {
            Boolean bResult = false;

            if (!UnsupportedSQLVersions.ContainsValue(versionToCheck.Major))
            {
                bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// For one platform's registry root, this walks every value under "Instance Names\SQL",
        /// maps each to its instance ID, and reads Version from that instance's Setup key. It
        /// compares the major with GetSQLVersionNo(SQL_SERVER_VERSION). The first match sets
        /// IS_SQL_INSTALLED to TRUE and returns true; no match leaves the property unchanged.
        /// Example: SQL_SERVER_VERSION "2019" targets major 15, so an instance reporting
        /// "15.0.2000.5" matches. An unrecognized SQL_SERVER_VERSION targets 0, so no instance with
        /// a nonzero major matches.
        /// </summary>
        public static Boolean isSQLServerInstalled(Session session, String Platform)
        {
            Boolean bIsSQLServerInstalled = false;
            String strSubKey = "";
            String strVersion = "0";
            String strInstanceNamesKey = "";
            String strKey = "";
            String strSQLInstance = "{}";
            if (Platform.ToUpper().Contains("X86") || Platform.ToUpper().Contains("X32"))
            {
                strSubKey = REGISTRY_SUB_KEY_FOR_SQL_SERVER_X86;
            }
            else
            {
                strSubKey = REGISTRY_SUB_KEY_FOR_SQL_SERVER_X64;
            }

            strInstanceNamesKey = string.Format("{0}\\Instance Names\\SQL", strSubKey);
            // The string-based existence check comes first, so the key is opened from the base key
            // below only when it is present.
            if (isRegistryKeyExists(strInstanceNamesKey))
            {
                using (RegistryKey baseKey = GetRegistryBaseKey())
                {
                    using (RegistryKey InstanceNamesKey = baseKey.OpenSubKey(strInstanceNamesKey))
                    {
                        if (InstanceNamesKey != null)
                        {
                            var keyNames = InstanceNamesKey.GetValueNames();
                            foreach (string Instance in keyNames)
                            {
                                strSQLInstance = "{}";
                                // Each value name under the key is an instance name, and its data
                                // is the instance ID used to build the Setup key path.
                                strSQLInstance = GetRegistryKeyValue(strInstanceNamesKey, Instance);
                                if (!strSQLInstance.Equals("{}"))
                                {
                                    strKey = string.Format("{0}\\{1}\\Setup", strSubKey, strSQLInstance);
                                    if (isRegistryKeyExists(strKey))
                                    {
                                        strVersion = "0";
                                        strVersion = GetRegistryKeyValue(strKey, "Version");
                                        if (!strVersion.Equals("{}"))
                                        {
                                            Version versionToCompare;
                                            // Only the major part of desiredVersion is used; the
                                            // minor 0 is there only to satisfy the Version
                                            // constructor.
                                            Version desiredVersion = new Version(GetSQLVersionNo(session["SQL_SERVER_VERSION"]), 0);
                                            if (isValidVersion(strVersion, out versionToCompare))
                                            {
                                                // Only majors are compared, so any build or service
                                                // pack of the requested release counts as installed.
                                                int resultCompare = versionToCompare.Major.CompareTo(desiredVersion.Major);

                                                if (resultCompare == 0)
                                                {
                                                    session["IS_SQL_INSTALLED"] = TRUE;
                                                    bIsSQLServerInstalled = true;
                                                    return bIsSQLServerInstalled;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return bIsSQLServerInstalled;
        }
    }
}
