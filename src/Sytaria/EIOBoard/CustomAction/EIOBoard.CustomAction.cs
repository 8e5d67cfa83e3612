/*
 * Windows Installer custom actions and helpers that check SQL Server connections, decide whether
 * an old SQL Server instance should be removed, and read, encrypt, export and delete the
 * installer's registry data. The session's properties carry all shared state: each custom action
 * reads the wizard's inputs from them and writes back PASSED or FAILED flags, messages and
 * discovered server details for later dialogs and actions to read. The connection checks build a
 * Helper, test it, and copy what it found into the session through SetExistingSQLServerInfo before
 * checking the version. The registry readers fill EIOBoardRegistryEntry or InstallInfo objects and
 * skip any value that is missing.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using HelperLibrary;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Sytaria.EIOBoard.CustomAction
{
    /// <summary>
    /// Class file contains all custom actions which are used in Setup project (EIOBOard.Serveracutle)
    /// </summary>
    public partial class CustomActions
    {
        /// <summary>
        /// verify if SQL Server 2005 instance can be migrated to SQL Server 2012 instance
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult RemoveOldSQLInstance(Session session)
        {
            // Stays NotExecuted on every path that does not throw. The decision is reported
            // through REMOVE_SQL_INSTANCE, RETRY_MSG and the other properties set below, and the
            // return value changes only in the catch block.
            ActionResult ar = ActionResult.NotExecuted;
            string customActionName = "RemoveOldSQLInstance";
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                string srcSQLPath, SQLUninstCmd, SQLProductCode, srcSQLVersion, SQLVersion, srcSQLMajorVersion;
                Version parsedSrcSQLVersion;

                // Resets the outputs to their defaults on every run, so an earlier run cannot
                // leave stale values behind. "{}" is the marker this class uses for "not found";
                // the chained assignment puts it in both session properties and in SQLProductCode.
                session["SOURCE_SQL_PATH"] = SQLProductCode = session["SQL_SERVER_PRODUCT_CODE"] = "{}";
                srcSQLPath = SQLUninstCmd = SQLProductCode;
                // "0" means no version; srcSQLMajorVersion keeps it unless an eioboard instance is
                // found below.
                srcSQLMajorVersion = SQLVersion = "0";
                // Removal is off unless the Yes branch further down finds an installer path.
                session["REMOVE_SQL_INSTANCE"] = NO;

                // A missing or empty SOURCE_SQL_SERVER_VERSION becomes "0", and the condition
                // below then skips the whole check.
                srcSQLVersion = !string.IsNullOrEmpty(session["SOURCE_SQL_SERVER_VERSION"]) ? session["SOURCE_SQL_SERVER_VERSION"] : "0";
                // Keeps this value when the version string is "0" and parsing is skipped by the
                // short-circuit.
                parsedSrcSQLVersion = new Version(0,0,0,0);
                // The check only goes ahead when the source version parses and is not a supported
                // version. The order matters: isValidVersion must fill parsedSrcSQLVersion before
                // isSupportedSQLVersion reads it.
                if (!srcSQLVersion.Equals("0") && isValidVersion(srcSQLVersion, out parsedSrcSQLVersion) && !isSupportedSQLVersion(parsedSrcSQLVersion))
                {
                    // "{}" means no source instance was recorded, so nothing is migrated or
                    // removed.
                    if (!session["SOURCE_SQL_SERVER_INSTANCE"].Equals("{}"))
                    {
                        // The prefix test ignores case, so "EIOBoard_X" and "eioboard" both match.
                        // Only such instances get an uninstall command, product code and installer
                        // path. For any other instance srcSQLPath stays "{}", so answering Yes
                        // still leaves REMOVE_SQL_INSTANCE at NO.
                        bool isEIOBoardSQLInstance = session["SOURCE_SQL_SERVER_INSTANCE"].ToLower().StartsWith("eioboard");

                        // Replaces the raw version in the session with GetSQLVersion's form of it;
                        // that form is also what the alert and the error message are given.
                        SQLVersion = GetSQLVersion(srcSQLVersion);
                        session["SOURCE_SQL_SERVER_VERSION"] = SQLVersion;

                        if (isEIOBoardSQLInstance)
                        {
                            // Major 9 and major 10 each get their own uninstall command line. For
                            // any other major version SQL_UNINSTALL_CMD is left as it was. For
                            // example "10.50.1600.1" gives Major 10, so instance INST1 produces
                            // "/action=uninstall /FEATURES=SQL,Tools,SNAC_SDK
                            // /INSTANCENAME=INST1".
                            switch (parsedSrcSQLVersion.Major)
                            {
                                case 9: // for 2005
                                    session["SQL_UNINSTALL_CMD"] = string.Format("/qb REMOVE=ALL INSTANCENAME={0}", session["SOURCE_SQL_SERVER_INSTANCE"]);
                                    break;
                                case 10: // for 2008
                                    session["SQL_UNINSTALL_CMD"] = string.Format("/action=uninstall /FEATURES=SQL,Tools,SNAC_SDK /INSTANCENAME={0}", session["SOURCE_SQL_SERVER_INSTANCE"]);
                                    break;
                            }
                            // The major number, such as "9" or "10", is passed with the full
                            // version to GetSQLInstallerPath.
                            srcSQLMajorVersion = parsedSrcSQLVersion.Major.ToString();

                            SQLProductCode = GetSQLInstanceProductCode(session["SOURCE_SQL_SERVER_INSTANCE"], session["SOURCE_SQL_SERVER_PLATFORM"]);
                            srcSQLPath = GetSQLInstallerPath(SQLVersion, srcSQLMajorVersion, session["SOURCE_SQL_SERVER_PLATFORM"]);

                            // The session keeps its "{}" defaults unless a real product code or
                            // installer path came back.
                            if (!SQLProductCode.Equals("{}"))
                            {
                                session["SQL_SERVER_PRODUCT_CODE"] = SQLProductCode;
                            }
                            if (!srcSQLPath.Equals("{}"))
                            {
                                session["SOURCE_SQL_PATH"] = srcSQLPath;
                            }
                        }
                        // Starts as Cancel, so any path that does not set it counts as a cancel.
                        System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.Cancel;
                        bool newInstanceInfoSaved = false;
                        // When the registry already holds settings for the new instance, the alert
                        // is skipped and the answer is taken as Yes without asking the user.
                        if (GetNewSQLInstanceInfoFromRegistry(session))
                        {
                            newInstanceInfoSaved = true;
                        }
                        if (!newInstanceInfoSaved)
                        {
                            result = ShowMigrationAlert(session["SOURCE_SQL_SERVER_INSTANCE"], SQLVersion, isEIOBoardSQLInstance);
                        }
                        else
                        {
                            result = System.Windows.Forms.DialogResult.Yes;
                        }
                        // Only Cancel and Yes are handled. Any other dialog result, such as No,
                        // leaves REMOVE_SQL_INSTANCE at NO and sets no retry message.
                        if (result.Equals(System.Windows.Forms.DialogResult.Cancel))
                        {
                            session["RETRY_MSG"] = "User Cancelled";
                        }
                        else if (result.Equals(System.Windows.Forms.DialogResult.Yes))
                        {
                            // Removal is turned on only when an installer path for the old
                            // instance was found, because it is needed to run the uninstall.
                            if (!srcSQLPath.Equals("{}"))
                            {
                                session["REMOVE_SQL_INSTANCE"] = YES;
                            }
                            else
                            {
                                session["REMOVE_SQL_INSTANCE"] = NO;

                                // The package-not-found error is shown only when the user was
                                // asked. On the registry-driven path the run stays silent.
                                if (!newInstanceInfoSaved)
                                {
                                    ShowErrorOnSQLUninstallation(SQLVersion, UnInstallSQLError.PACKAGE_NOT_FOUND);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception exp)
            {
                // Any exception in the checks above ends here, and the action result comes from
                // the logging call.
                ar = UpdateLog(session, customActionName, HelperLibrary.MessageType.ErrorMsg, exp);
            }
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionEnd);
            return ar;
        }

        /// <summary>
        /// test SQL Server connection in setup wizard screen
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult TestSqlConnection(Session session)
        {
            // The outcome is reported mainly through CUSTOM_ACTION_RESULT. The return value
            // changes only if the failure log call returns something other than Success.
            ActionResult actionResult = ActionResult.Success;
            string errorMessage = string.Empty;
            string customActionName = "TestSqlConnection";
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionStart);
            // Cleared to "{}" first, so only an explicit PASSED below counts as success.
            session["CUSTOM_ACTION_RESULT"] = "{}";
            // Convert.ToBoolean accepts "True" or "False" in any case, which is the form
            // GetDBSettingsFromRegistryToSession writes. Null or empty means SQL authentication.
            bool isWindowsAuth = !string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) ? Convert.ToBoolean(session["USE_WINDOWS_AUTH"]) : false;

            Helper helper = null;
            // On upgrade the EXIST_ properties give the connection details; otherwise the wizard's
            // plain properties do.
            if (session["IS_UPGRADE"].Equals(TRUE))
            {
                helper = GetHelperInstance(session, session["EXIST_SQL_SERVER_NAME"], isWindowsAuth, session["EXIST_DATABASE_USERNAME"], session["EXIST_DATABASE_PASSWORD"], session["EXIST_DATABASE_NAME"], string.Empty);
            }
            else
            {
                helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], isWindowsAuth, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);
            }
            // The connection is tested only when the remote-instance check returns Success.
            // Otherwise CUSTOM_ACTION_RESULT stays "{}" and the failure message below uses the
            // helper's ErrorMessage.
            if (isRemoteSQLInstance(session, helper).Equals(ActionResult.Success))
            {
                helper.StatusMessage("Attempting to check SQL Server is running on this server");

                // IS_REMOTE_SQL_INSTANCE is read after the remote check. When it is TRUE, the
                // helper skips checking for a local SQL service.
                helper.SkipSQLServiceRunningCheck = session["IS_REMOTE_SQL_INSTANCE"].Equals(TRUE);
                if (helper.TestConnection())
                {
                    // isLatestSQLVersion gets only the session, so the connected server's details,
                    // including its version, must be copied into the session first.
                    SetExistingSQLServerInfo(session, helper);

                    if (isLatestSQLVersion(session))
                    {
                        session["CUSTOM_ACTION_RESULT"] = PASSED;
                    }
                    else
                    {
                        // errorMessage is set only for a working connection to a version that is
                        // too old. Every other failure falls back to helper.ErrorMessage below.
                        errorMessage = string.Format("SQL Server ({0}) that you are using will not work for version {1}",
                            GetSQLVersion(helper.SQLVersion), session["ProductVersion"]);
                    }
                }
            }
            // Anything not marked PASSED, including the "{}" left by a skipped test, becomes
            // FAILED. The log call then decides the returned result.
            if (!session["CUSTOM_ACTION_RESULT"].Equals(PASSED))
            {
                session["CUSTOM_ACTION_RESULT"] = FAILED;
                actionResult = UpdateLog(session, customActionName, HelperLibrary.MessageType.SuppressErrorMsg, @"SQL Server connection verification failed due to the following reason" + Environment.NewLine + (errorMessage.Equals(string.Empty) ? helper.ErrorMessage : errorMessage));
            }
            else
            {
                // The header and text are set only on success; the failure message goes through
                // UpdateLog instead.
                session["LAST_MESSAGE_HEADER"] = "Test Connection";
                session["LAST_MESSAGE_TEXT"] = "SQL Server connection succeeded.";
            }
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// test destination SQL Server connection in setup wizard screen
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult TestDestinationSqlConnection(Session session)
        {
            // Same flow as TestSqlConnection, but the result goes to
            // VALID_DESTINATION_SQL_CONNECTION and no success message is set.
            ActionResult actionResult = ActionResult.Success;
            string errorMessage = string.Empty;
            string customActionName = "TestDestinationSqlConnection";
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionStart);
            // "{}" until the test passes; any outcome other than PASSED is turned into FAILED
            // below.
            session["VALID_DESTINATION_SQL_CONNECTION"] = "{}";

            bool isWindowsAuth = !string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) ? Convert.ToBoolean(session["USE_WINDOWS_AUTH"]) : false;

            Helper helper = null;
            if (session["IS_UPGRADE"].Equals(TRUE))
            {
                helper = GetHelperInstance(session, session["EXIST_SQL_SERVER_NAME"], isWindowsAuth, session["EXIST_DATABASE_USERNAME"], session["EXIST_DATABASE_PASSWORD"], session["EXIST_DATABASE_NAME"], string.Empty);
            }
            else
            {
                helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], isWindowsAuth, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);
            }
            if (isRemoteSQLInstance(session, helper).Equals(ActionResult.Success))
            {
                helper.StatusMessage("Attempting to check SQL Server is running on this server");

                helper.SkipSQLServiceRunningCheck = session["IS_REMOTE_SQL_INSTANCE"].Equals(TRUE);
                if (helper.TestConnection())
                {
                    // Copies the destination server's details into the same EXIST_ and plain
                    // properties that TestSqlConnection fills, so whichever test runs last decides
                    // their values.
                    SetExistingSQLServerInfo(session, helper);

                    if (isLatestSQLVersion(session))
                    {
                        session["VALID_DESTINATION_SQL_CONNECTION"] = PASSED;
                    }
                    else
                    {
                        errorMessage = string.Format("SQL Server ({0}) that you are using will not work for version {1}",
                            GetSQLVersion(helper.SQLVersion), session["ProductVersion"]);
                    }
                }
            }
            // The failure message comes from errorMessage when the version was too old, and from
            // the helper's ErrorMessage otherwise.
            if (!session["VALID_DESTINATION_SQL_CONNECTION"].Equals(PASSED))
            {
                session["VALID_DESTINATION_SQL_CONNECTION"] = FAILED;
                actionResult = UpdateLog(session, customActionName, HelperLibrary.MessageType.SuppressErrorMsg, @"SQL Server connection verification failed due to the following reason" + Environment.NewLine + (errorMessage.Equals(string.Empty) ? helper.ErrorMessage : errorMessage));
            }
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// set existing SQL Server detail to session variables to make available for Installer wizard
        /// </summary>
        /// <param name="session"></param>
        /// <param name="helper"></param>
        public static void SetExistingSQLServerInfo(Session session, Helper helper)
        {
            // Each chained assignment writes the helper's value to both the EXIST_ property and
            // its plain counterpart, replacing whatever the wizard held there. The remaining lines
            // fill EXIST_ properties only.
            session["EXIST_SQL_SERVER_NAME"]            = session["SQL_SERVER_NAME"]            = helper.Server;
            session["EXIST_DATABASE_NAME"]              = session["DATABASE_NAME"]              = helper.Database;
            session["EXIST_DATABASE_USERNAME"]          = session["DATABASE_USERNAME"]          = helper.Username;
            session["EXIST_DATABASE_PASSWORD"]          = session["DATABASE_PASSWORD"]          = helper.Password;
            session["EXIST_SQL_SERVER_VERSION"]         = helper.SQLVersion;
            session["EXIST_SQL_SERVER_COLLATION"]       = helper.SQLCollation;
            session["EXIST_SQL_SERVER_PLATFORM"]        = helper.SQLPlatform;
            session["EXIST_SQL_SERVER_SERVICE_ACCOUNT"] = helper.SQLServiceAccount;
            session["EXIST_SQL_SERVER_SERVICE_NAME"]    = helper.SQLService;
            session["EXIST_SQL_SERVER_INSTANCE"]        = helper.SQLInstance;
        }

        /// <summary>
        /// Used to verify the source SQL Server connection and the shared backup directory
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult VerifySourceSqlConnectoinInfo(Session session)
        {
            // Always returns Success. The outcome is reported only through
            // VALID_SOURCE_SQL_CONNECTION and, on failure, LAST_MESSAGE_HEADER and
            // LAST_MESSAGE_TEXT.
            ActionResult actionResult = ActionResult.Success;
            string customActionName = "VerifySourceSqlConnectoinInfo";
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionStart);
            bool sourceConnSuccess = false;
            // Filled by whichever check fails: IsPathWritable's out message, the missing-database
            // text or the connection error.
            string message = string.Empty;

            // Windows authentication follows USE_WINDOWS_AUTH, as in TestSqlConnection.
            bool isWindowsAuth = !string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]);
            Helper helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], isWindowsAuth, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);
            string sharedBackupDir = session["SHARED_BACKUP_DIRECTORY"];
            // The checks run in order (connection, then database, then backup directory) and the
            // first failure stops the rest.
            if (helper.TestConnection())
            {
                if (helper.IsDatabaseExists())
                {
                    // When the directory is not writable, message already holds the reason from
                    // IsPathWritable's out parameter.
                    if (Helper.IsPathWritable(sharedBackupDir, "Shared Backup Directory", out message))
                    {
                        sourceConnSuccess = true;
                    }
                    else
                    {
                        sourceConnSuccess = false;
                    }
                }
                else
                {
                    sourceConnSuccess = false;
                    // For example, database "DB1" on server "S1" gives: SQL Server database "DB1"
                    // does not exist in server "S1".
                    message = @"SQL Server database """ + helper.Database + @""" does not exist in server """ + helper.Server + @"""";
                }
            }
            else
            {
                sourceConnSuccess = false;
                message = @"Source SQL Server connection verification failed due to the following reason" + Environment.NewLine + helper.ErrorMessage;
            }
            // Only PASSED or FAILED is written, so this property never keeps an old value after
            // the action runs.
            session["VALID_SOURCE_SQL_CONNECTION"] = sourceConnSuccess ? PASSED : FAILED;
            if (!sourceConnSuccess)
            {
                session["LAST_MESSAGE_HEADER"] = "Source SQL Connection";
                session["LAST_MESSAGE_TEXT"] = message;
            }
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// verify if SQL Server instance already existing or not
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult VerifySqlInstance(Session session)
        {
            // Becomes a failure only through the log calls below; the outcome is in
            // CUSTOM_ACTION_RESULT.
            ActionResult actionResult = ActionResult.Success;
            string customActionName = "VerifySqlInstance";
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionStart);

            bool isWindowsAuth = false;
            // Connects to the named instance on the local machine with SQL authentication as "sa"
            // and no database. For example, a SQL_SERVER_DEFAULT_INSTANCE_NAME of INST1 gives the
            // server name ".\INST1".
            Helper helper = GetHelperInstance(session, @".\" + session["SQL_SERVER_DEFAULT_INSTANCE_NAME"], isWindowsAuth, "sa", session["SQL_SERVER_SA_PASS"], string.Empty, string.Empty);
            helper.StatusMessage("Verifying existence of " + session["SQL_SERVER_DEFAULT_INSTANCE_NAME"] + " SQL Server instance.");
            if (helper.TestConnection())
            {
                // The instance's details go into the session before the version check, which reads
                // them from there.
                SetExistingSQLServerInfo(session, helper);
                if (!isLatestSQLVersion(session))
                {
                    session["CUSTOM_ACTION_RESULT"] = FAILED;
                    actionResult = UpdateLog(session, customActionName, HelperLibrary.MessageType.SuppressErrorMsg, string.Format("SQL Server ({0}) that you are using will not work for version {1}",
                            GetSQLVersion(helper.SQLVersion), session["ProductVersion"]));
                }
                else
                {
                    session["CUSTOM_ACTION_RESULT"] = PASSED;
                }
            }
            else
            {
                session["CUSTOM_ACTION_RESULT"] = FAILED;
                actionResult = UpdateLog(session, customActionName, HelperLibrary.MessageType.SuppressErrorMsg, @"SQL Server connection verification failed due to the following reason" + Environment.NewLine + helper.ErrorMessage);
            }
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// To add a new registry key
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private static RegistryKey AddNewRegistryKey(RegistryHive hive, string key)
        {
            // Remains null for any hive other than the four handled below, or when creating the
            // key fails.
            RegistryKey rKey = null;
            string description = string.Format("Registry hive: {0} | Key: {1} | Action method: AddNewRegistryKey", hive.ToString(), key);
            try
            {
                // An existing key is opened for writing and returned as is; the key is created
                // only when it is missing.
                rKey = GetRegistryKey(key, hive, true);
                if (rKey == null)
                {
                    switch (hive)
                    {
                        case RegistryHive.LocalMachine:
                            rKey = Registry.LocalMachine.CreateSubKey(key);
                            break;
                        case RegistryHive.CurrentConfig:
                            rKey = Registry.CurrentConfig.CreateSubKey(key);
                            break;
                        case RegistryHive.Users:
                            rKey = Registry.Users.CreateSubKey(key);
                            break;
                        case RegistryHive.CurrentUser:
                            rKey = Registry.CurrentUser.CreateSubKey(key);
                            break;
                    }
                }
            }
            catch (Exception exp)
            {
                // Passes the hive, key and method name for the error report. If that call returns,
                // whatever rKey held at that point is returned.
                RaiseExceptionWhileHandlingRegistryKeyOrValue(RegistryKeyAction.Create, description, exp);
            }
            return rKey;
        }

        /// <summary>
        /// To get DB values from registry to session
        /// </summary>
        /// <param name="session"></param>
        private static void GetDBSettingsFromRegistryToSession(Session session)
        {
            string customActionName = "GetDBSettingsFromRegistryToSession";
            UpdateLog(session, customActionName, MessageType.CustomActionStart);
            // The entry's source keys depend on IS_UPGRADE and on
            // CheckVersionInDefaultRegistryKey; see GetEIOBoardRegistryEntry(Session).
            EIOBoardRegistryEntry entry = GetEIOBoardRegistryEntry(session);
            session["SQL_SERVER_NAME"] = entry.DBServer;
            session["DATABASE_NAME"] = entry.DBName;
            session["DATABASE_USERNAME"] = entry.DBUserName;
            session["DATABASE_PASSWORD"] = entry.DBPassword;
            session["DATABASE_BACKUP_DIRECTORY"] = entry.DBBackupLocation;
            // Stored as "True" or "False", which the Convert.ToBoolean calls in the connection
            // tests read back.
            session["USE_WINDOWS_AUTH"] = (entry.WindowsAuth).ToString();

            UpdateLog(session, customActionName, MessageType.CustomActionEnd);
        }

        /// <summary>
        /// check if version present in default registry keys
        /// </summary>
        /// <returns></returns>
        private static bool CheckVersionInDefaultRegistryKey(Session session)
        {
            // True when the app key's Version equals LAST_INSTALLED_VERSION. Failing that, the
            // mere presence of the DB key is enough. For example, with LAST_INSTALLED_VERSION
            // "5.1" and a stored Version of "5.0", the result depends only on whether the DB key
            // exists.
            bool hasVersion = false;
            RegistryKey keyObj = GetRegistryKey(REGISTRY_SUB_KEY_FOR_APP, RegistryHive.LocalMachine, true);
            if (keyObj != null)
            {
                object data = GetRegistryKeyValue(keyObj, "Version");
                if (data != null)
                {
                    // The comparison is exact and case-sensitive, on the value's string form.
                    if (session["LAST_INSTALLED_VERSION"].Equals(data.ToString()))
                    {
                        hasVersion = true;
                    }
                }
                // Closed before keyObj is reused for the DB key.
                keyObj.Close();
            }
            if (!hasVersion)
            {
                keyObj = GetRegistryKey(REGISTRY_SUB_KEY_FOR_DB, RegistryHive.LocalMachine, true);
                if (keyObj != null)
                {
                    hasVersion = true;
                    keyObj.Close();
                }
            }
            return hasVersion;
        }

        /// <summary>
        /// delete keys on registry
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="key"></param>
        private static void DeleteDataFromRegistry(RegistryHive hive, string key)
        {
            string description = string.Format("Registry hive: {0} | Key: {1} | Action method: DeleteDataFromRegistry", hive.ToString(), key);
            try
            {
                // The base key is disposed by the using block whether or not the delete succeeds.
                using (RegistryKey rKey = GetRegistryBaseKey(hive))
                {
                    if (isRegistryKeyExists(rKey, key, true))
                    {
                        // DeleteSubKeyTree removes the key together with all its subkeys and
                        // values.
                        rKey.DeleteSubKeyTree(key);
                    }
                }
            }
            catch (Exception exp)
            {
                // Errors are reported through the shared registry error handler instead of going
                // to the caller directly.
                RaiseExceptionWhileHandlingRegistryKeyOrValue(RegistryKeyAction.Delete, description, exp);
            }
        }

        /// <summary>
        /// encrypt some values to registry entry before abuot to exit the setup final wizard screen
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult EncryptValuesInRegistry(Session session)
        {
            ActionResult actionResult = ActionResult.Success;
            string customActionName = "EncryptValuesInRegistry";
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                // The current-user install info is kept only when IS_LATEST_INSTALLER is TRUE; in
                // every other case it is deleted before encrypting.
                if (!session["IS_LATEST_INSTALLER"].Equals(TRUE))
                {
                    DeleteDataFromRegistry(RegistryHive.CurrentUser, REGISTRY_SUB_KEY_FOR_CURRENT_USER_INSTALL_INFO);
                }
                using (RegistryKey rKey = GetRegistryKey(REGISTRY_SUB_KEY_FOR_DB, RegistryHive.LocalMachine, true))
                {
                    if (rKey != null)
                    {
                        object oVal = GetRegistryKeyValue(rKey, "DBPassword");
                        // A value that is already a byte array is skipped, so running this action
                        // again does not encrypt a stored value twice. Missing values are left
                        // alone.
                        if (oVal != null && oVal.GetType() != typeof(byte[]))
                        {
                            DAEncryption dAEncryption = new DAEncryption();
                            byte[] bVal = dAEncryption.Encrypt(oVal.ToString());
                            // Replaces the string with the encrypted bytes under the same value
                            // name; GetEIOBoardRegistryEntry reads it back under that name.
                            rKey.SetValue("DBPassword", bVal);
                        }
                        rKey.Close();
                    }
                }
                using (RegistryKey rKey = GetRegistryKey(REGISTRY_SUB_KEY_FOR_APP, RegistryHive.LocalMachine, true))
                {
                    if (rKey != null)
                    {
                        object oVal = GetRegistryKeyValue(rKey, "InstallationKey");
                        if (oVal != null && oVal.GetType() != typeof(byte[]))
                        {
                            DAEncryption dAEncryption = new DAEncryption();
                            byte[] bVal = dAEncryption.Encrypt(oVal.ToString());
                            rKey.SetValue("InstallationKey", bVal);
                        }
                        rKey.Close();
                    }
                }
            }
            catch (Exception exp)
            {
                actionResult = UpdateLog(session, customActionName, HelperLibrary.MessageType.ErrorMsg, exp);
            }
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// export registry key into reg file
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult ExportRegistryKey(Session session)
        {
            // Stays Success unless the key's export fails or throws. A missing key is not an error
            // and exports nothing.
            ActionResult actionResult = ActionResult.Success;
            string customActionName = "ExportRegistryKey";
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionStart);
            string regKey = session["REG_KEY_TO_EXPORT"];
            string regKeyFilePath = session["REG_KEY_FILE_PATH"];
            string description = string.Empty;
            string inputCmd = string.Empty;

            Process process = new Process();
            try
            {
                // Checked before the HKLM\ prefix is added, so REG_KEY_TO_EXPORT holds a path
                // without a hive.
                if (isRegistryKeyExists(regKey))
                {
                    try
                    {
                        // For example, "SOFTWARE\X" becomes "HKLM\SOFTWARE\X", and the command
                        // reads: export "HKLM\SOFTWARE\X" "C:\t.reg" /Y.
                        regKey = string.Format("HKLM\\{0}", regKey);
                        description = "Exporting EIOBoard Server Service Registry Key";
                        GetHelperInstance(session).StatusMessage(description);
                        // The old file is deleted first, so the existence check after reg.exe only
                        // passes if this run wrote the file.
                        if (System.IO.File.Exists(regKeyFilePath))
                        {
                            System.IO.File.Delete(regKeyFilePath);
                        }
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        // /Y lets reg.exe overwrite the target file without prompting.
                        inputCmd = string.Format(" export \"{0}\" \"{1}\" /Y ", regKey, regKeyFilePath);
                        process = Process.Start("reg.exe", inputCmd);
                        if (process != null)
                        {
                            // Waits for reg.exe to finish so the file check below sees its output.
                            // The null check covers Process.Start returning no process.
                            process.WaitForExit();
                        }
                        // A missing output file is the only sign of failure checked here;
                        // reg.exe's exit code is not read.
                        if (!System.IO.File.Exists(regKeyFilePath))
                        {
                            actionResult = ShowErrorOnExportingRegistryKey(description, regKey, string.Format("File [{0}] not found!", regKeyFilePath));
                        }
                    }
                    catch (Exception exp)
                    {
                        actionResult = ShowErrorOnExportingRegistryKey(description, regKey, exp.Message);
                    }
                    finally
                    {
                        // The finally block disposes the process on both the success and the error
                        // path.
                        if (process != null) { process.Dispose(); }
                    }
                }
            }
            catch (Exception exp)
            {
                actionResult = UpdateLog(session, customActionName, HelperLibrary.MessageType.ErrorMsg, exp);
            }
            UpdateLog(session, customActionName, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// get EIOBoard Server installation detail from registry
        /// </summary>
        /// <param name="regKeyApp"></param>
        /// <param name="regKeyDB"></param>
        /// <returns></returns>
        private static EIOBoardRegistryEntry GetEIOBoardRegistryEntry(string regKeyApp, string regKeyDB)
        {
            // Any value or key that is missing leaves the matching field at the entry's default,
            // so a partial registry gives a partial entry instead of an error.
            EIOBoardRegistryEntry rgEntry = new EIOBoardRegistryEntry();
            // The app key gives version, path, installation key, website and Skip* settings; the
            // DB key read afterwards gives the connection settings.
            RegistryKey keyObj = GetRegistryKey(regKeyApp, RegistryHive.LocalMachine, true);
            if (keyObj != null)
            {
                object data = GetRegistryKeyValue(keyObj, "Version");
                if (data != null)
                {
                    rgEntry.Version = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "Path");
                if (data != null)
                {
                    rgEntry.AppDir = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "InstallationKey");
                if (data != null)
                {
                    rgEntry.InstallationKey = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "WebsiteLocation");
                if (data != null)
                {
                    rgEntry.WebsiteLocation = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "SiteBindings");
                if (data != null)
                {
                    rgEntry.SiteBindings = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "SiteAccessPolicy");
                if (data != null)
                {
                    rgEntry.SiteAccessPolicy = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "SiteDirBrowsing");
                if (data != null)
                {
                    rgEntry.SiteDirBrowsing = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "SiteName");
                if (data != null)
                {
                    rgEntry.SiteName = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "SitePhysicalPath");
                if (data != null)
                {
                    rgEntry.SitePhysicalPath = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "VirtualDir");
                if (data != null)
                {
                    rgEntry.VirtualDir = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "AdvancedMode");
                if (data != null)
                {
                    rgEntry.AdvancedMode = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "SkipDB");
                if (data != null)
                {
                    rgEntry.SkipDB = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "SkipIIS");
                if (data != null)
                {
                    rgEntry.SkipIIS = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "SkipWeb");
                if (data != null)
                {
                    rgEntry.SkipWeb = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "SkipEBServer");
                if (data != null)
                {
                    rgEntry.SkipEBServer = data.ToString();
                }
                keyObj.Close();
            }
            keyObj = GetRegistryKey(regKeyDB, RegistryHive.LocalMachine, true);
            if (keyObj != null)
            {
                object data = GetRegistryKeyValue(keyObj, "DBServer");
                if (data != null)
                {
                    rgEntry.DBServer = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "DBName");
                if (data != null)
                {
                    rgEntry.DBName = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "DBUserName");
                if (data != null)
                {
                    rgEntry.DBUserName = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "DBPassword");
                if (data != null)
                {
                    // A DBPassword encrypted by EncryptValuesInRegistry comes back already
                    // decrypted by GetRegistryKeyValue.
                    rgEntry.DBPassword = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "DBBackupLocation");
                if (data != null)
                {
                    rgEntry.DBBackupLocation = data.ToString();
                }
                data = GetRegistryKeyValue(keyObj, "WindowsAuth");
                if (data != null)
                {
                    // An empty value counts as false. Otherwise Convert.ToBoolean needs "True" or
                    // "False" in any case.
                    rgEntry.WindowsAuth = (!string.IsNullOrEmpty(data.ToString())) ? Convert.ToBoolean(data.ToString()) : false;
                }
                else
                {
                    // A missing WindowsAuth value means SQL authentication. When the whole DB key
                    // is missing, this line is not reached and the field keeps its default.
                    rgEntry.WindowsAuth = false;
                }
                keyObj.Close();
            }
            return rgEntry;
        }

        /// <summary>
        /// get EIOBoard Server installation detail from registry
        /// </summary>
        /// <returns></returns>
        private static EIOBoardRegistryEntry GetEIOBoardRegistryEntry(Session session)
        {
            string regKeyApp = REGISTRY_SUB_KEY_FOR_APP;
            string regKeyDB = REGISTRY_SUB_KEY_FOR_DB;
            // The default keys are used for new installs, and also for upgrades where
            // CheckVersionInDefaultRegistryKey finds the installed version or the DB key there.
            // Other upgrades read the AddLLC forms of both keys instead.
            if (session["IS_UPGRADE"].Equals(TRUE) && !CheckVersionInDefaultRegistryKey(session))
            {
                regKeyApp = AddLLC(REGISTRY_SUB_KEY_FOR_APP);
                regKeyDB = AddLLC(REGISTRY_SUB_KEY_FOR_DB);
            }

            return GetEIOBoardRegistryEntry(regKeyApp, regKeyDB);
        }

        /// <summary>
        /// get configuration info from registry for new SQL Server 2012 instance installation
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        private static InstallInfo GetNewSQLInstanceInfo(Session session)
        {
            // Returned unchanged when the install-info key is missing, so callers get an object
            // with all fields at their defaults.
            InstallInfo info = new InstallInfo();
            RegistryHive hive = RegistryHive.CurrentUser;
            // Reads the 64-bit view of HKEY_CURRENT_USER. This is the same sub key that
            // EncryptValuesInRegistry deletes unless IS_LATEST_INSTALLER is TRUE.
            RegistryView view = RegistryView.Registry64;
            if (isRegistryKeyExists(REGISTRY_SUB_KEY_FOR_CURRENT_USER_INSTALL_INFO, hive, view))
            {
                using (RegistryKey rKey = GetRegistryBaseKey(hive, view))
                {
                    using (RegistryKey keyObj = GetRegistryKey(rKey, REGISTRY_SUB_KEY_FOR_CURRENT_USER_INSTALL_INFO, true))
                    {
                        if (keyObj != null)
                        {
                            object oVal = null;
                            // The database settings are read for both new installs and upgrades.
                            oVal = GetRegistryKeyValue(keyObj, "DBServer");
                            if (oVal != null)
                            {
                                info.DBServer = oVal.ToString();
                            }

                            oVal = GetRegistryKeyValue(keyObj, "DBUserName");
                            if (oVal != null)
                            {
                                info.DBUserName = oVal.ToString();
                            }
                            oVal = GetRegistryKeyValue(keyObj, "DBPassword");
                            if (oVal != null)
                            {
                                info.DBPassword = oVal.ToString();
                            }
                            oVal = GetRegistryKeyValue(keyObj, "DBName");
                            if (oVal != null)
                            {
                                info.DBName = oVal.ToString();
                            }
                            oVal = GetRegistryKeyValue(keyObj, "DBBackupLocation");
                            if (oVal != null)
                            {
                                info.DBBackupLocation = oVal.ToString();
                            }

                            // Migration, SSMS, installation key, path, mode and website settings
                            // are read only when IS_UPGRADE is not TRUE; an upgrade leaves them at
                            // their defaults.
                            if (!session["IS_UPGRADE"].Equals(TRUE))
                            {
                                oVal = GetRegistryKeyValue(keyObj, "MigrateDB");
                                if (oVal != null)
                                {
                                    info.MigrateDB = oVal.ToString();
                                }
                                oVal = GetRegistryKeyValue(keyObj, "InstallSSMS");
                                if (oVal != null)
                                {
                                    info.InstallSSMS = oVal.ToString();
                                }
                                oVal = GetRegistryKeyValue(keyObj, "InstallationKey");
                                if (oVal != null)
                                {
                                    info.InstallationKey = oVal.ToString();
                                }
                                oVal = GetRegistryKeyValue(keyObj, "Path");
                                if (oVal != null)
                                {
                                    info.AppDir = oVal.ToString();
                                }
                                oVal = GetRegistryKeyValue(keyObj, "AdvancedMode");
                                if (oVal != null)
                                {
                                    info.AdvancedMode = oVal.ToString();
                                }
                                // The Skip* flags are read only when AdvancedMode equals TRUE
                                // exactly. Otherwise they stay at their defaults even if present
                                // in the registry.
                                if (!string.IsNullOrEmpty(info.AdvancedMode) && info.AdvancedMode.Equals(TRUE))
                                {
                                    oVal = GetRegistryKeyValue(keyObj, "SkipDB");
                                    if (oVal != null)
                                    {
                                        info.SkipDB = oVal.ToString();
                                    }
                                    oVal = GetRegistryKeyValue(keyObj, "SkipIIS");
                                    if (oVal != null)
                                    {
                                        info.SkipIIS = oVal.ToString();
                                    }
                                    oVal = GetRegistryKeyValue(keyObj, "SkipWeb");
                                    if (oVal != null)
                                    {
                                        info.SkipWeb = oVal.ToString();
                                    }
                                    oVal = GetRegistryKeyValue(keyObj, "SkipEBServer");
                                    if (oVal != null)
                                    {
                                        info.SkipEBServer = oVal.ToString();
                                    }
                                }

                                oVal = GetRegistryKeyValue(keyObj, "WebsiteLocation");
                                if (oVal != null)
                                {
                                    info.WebsiteLocation = oVal.ToString();
                                }
                                // Site details are read only when a website location was stored;
                                // an empty or missing WebsiteLocation skips all of them.
                                if (!string.IsNullOrEmpty(info.WebsiteLocation))
                                {
                                    oVal = GetRegistryKeyValue(keyObj, "SiteName");
                                    if (oVal != null)
                                    {
                                        info.SiteName = oVal.ToString();
                                    }
                                    oVal = GetRegistryKeyValue(keyObj, "SitePhysicalPath");
                                    if (oVal != null)
                                    {
                                        info.SitePhysicalPath = oVal.ToString();
                                    }
                                    // VirtualDir matters only for the "rdoVirtualDirectory"
                                    // choice. For any other location it is not read, even if it is
                                    // stored.
                                    if (info.WebsiteLocation.Equals("rdoVirtualDirectory"))
                                    {
                                        oVal = GetRegistryKeyValue(keyObj, "VirtualDir");
                                        if (oVal != null)
                                        {
                                            info.VirtualDir = oVal.ToString();
                                        }
                                    }
                                    // Bindings, access policy and directory browsing are read for
                                    // any non-empty website location.
                                    oVal = GetRegistryKeyValue(keyObj, "SiteBindings");
                                    if (oVal != null)
                                    {
                                        info.SiteBindings = oVal.ToString();
                                    }
                                    oVal = GetRegistryKeyValue(keyObj, "SiteAccessPolicy");
                                    if (oVal != null)
                                    {
                                        info.SiteAccessPolicy = oVal.ToString();
                                    }
                                    oVal = GetRegistryKeyValue(keyObj, "SiteDirBrowsing");
                                    if (oVal != null)
                                    {
                                        info.SiteDirBrowsing = oVal.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return info;
        }
    }
}
