/*
 * Installer custom actions that run inside a Windows Installer session to prepare and check an
 * EIOBoard install or upgrade. They pass data to the installer UI and to later actions mainly
 * through session properties, and the string "{}" marks a value that is not set. The public
 * methods that return an ActionResult log start and end markers through UpdateLog. UpdateLog logs
 * errors and, for most error types, shows a dialog whose result becomes the action's result. Both
 * path checks report through CUSTOM_ACTION_RESULT and LAST_MESSAGE_* and always return Success, so
 * callers must read those properties. File helpers back up the web folder, delete folders matching
 * a pattern, and set or clear attributes across a folder tree.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using System.Security.AccessControl;

namespace Sytaria.EIOBoard.CustomAction
{
    public partial class CustomActions
    {
        /// <summary>
        /// Logs an error built from an exception, using the innermost exception's message as the
        /// text. The exception must not be null: its message is read before the inner try block, so
        /// a null would throw straight to the caller.
        /// </summary>
        private static ActionResult UpdateLog(Session session, string actionMethod, HelperLibrary.MessageType msgType, Exception exception)
        {
            return UpdateLog(session, actionMethod, msgType, exception.GetBaseException().Message, exception);
        }

        /// <summary>
        /// Central logger and error reporter. The five error types write a failure line and, except
        /// for SkipErrorMsg, hand off to ShowErrorDialog, whose result is returned. The start and
        /// end types write a fixed line, and OSInfo and LogInfo write msg as is. Any other type
        /// does nothing and returns Success. If logging or the dialog throws, the error is logged
        /// and Failure is returned, so a caller that assigns the result ends as failed.
        /// </summary>
        private static ActionResult UpdateLog(Session session, string actionMethod, HelperLibrary.MessageType msgType, string msg, Exception exception)
        {
            ActionResult currentAction = ActionResult.Success;
            try
            {
                switch (msgType)
                {
                    case HelperLibrary.MessageType.ErrorMsg:
                    case HelperLibrary.MessageType.ErrorMsgWithNoAction:
                    case HelperLibrary.MessageType.ErrorMsgWithIgnore:
                    case HelperLibrary.MessageType.SuppressErrorMsg:
                    case HelperLibrary.MessageType.SkipErrorMsg:
                        // An explicit msg wins; the exception text is used only when msg is null
                        // or empty.
                        if (exception != null && string.IsNullOrEmpty(msg))
                        {
                            msg = exception.GetBaseException().Message;
                        }
                        if (!string.IsNullOrEmpty(msg))
                        {
                            session.Log(string.Format("Custom Action - {0} failed due to the following reason: {1}", actionMethod, msg));
                        }

                        // SkipErrorMsg stops here, so the failure is recorded in the log only and
                        // the result stays Success.
                        if (!msgType.Equals(HelperLibrary.MessageType.SkipErrorMsg))
                        {
                            currentAction = ShowErrorDialog(session, actionMethod, msgType, msg, exception);
                        }
                        break;
                    case HelperLibrary.MessageType.CustomActionStart:
                    case HelperLibrary.MessageType.CustomActionEnd:
                        // Example: CustomActionStart with "FindInstallKey" logs "Started Custom
                        // Action FindInstallKey".
                        session.Log((msgType == HelperLibrary.MessageType.CustomActionStart ? "Started" : "Ended") + " Custom Action " + actionMethod);
                        break;
                    case HelperLibrary.MessageType.OSInfo:
                    case HelperLibrary.MessageType.LogInfo:
                        session.Log(msg);
                        break;
                }
            }
            catch (Exception ex)
            {
                session.Log("UpdateLog Failed due to the following error: " + ex.GetBaseException().Message);
                currentAction = ActionResult.Failure;
            }
            return currentAction;
        }

        /// <summary>
        /// Deletes according to the mode. RECURSIVE removes targetDir and everything under it in
        /// one call. The other modes find subfolders matching searchPattern (direct children only
        /// for DELETE_TOP_FOLDERS_ONLY, all depths otherwise). For each match they delete its files
        /// and recurse into it with the same pattern. Except in DELETE_ALL_FILES_ONLY, they then
        /// try to remove targetDir itself. Files sitting directly in targetDir are not touched by
        /// these modes. Any exception is swallowed and ends the whole walk at that point.
        /// </summary>
        public static void DeleteResources(string targetDir, HelperLibrary.DeleteCommand delCmd, string searchPattern = "*")
        {
            try
            {
                //Removing all files from the list
                if (Directory.Exists(targetDir))
                {
                    if (!delCmd.Equals(HelperLibrary.DeleteCommand.RECURSIVE))
                    {
                        string[] directories = Directory.GetDirectories(targetDir, searchPattern, delCmd.Equals(HelperLibrary.DeleteCommand.DELETE_TOP_FOLDERS_ONLY) ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);
                        foreach (string directory in directories)
                        {
                            if (Directory.Exists(directory))
                            {
                                string[] files = Directory.GetFiles(directory);
                                foreach (string file in files)
                                {
                                    if (File.Exists(file))
                                    {
                                        // Attributes are reset to Normal first because File.Delete
                                        // refuses to delete a read-only file.
                                        File.SetAttributes(file, FileAttributes.Normal);
                                        File.Delete(file);
                                    }
                                }
                                // The recursive call searches inside the matched folder with the
                                // same pattern. With "bin", for example, only nested folders also
                                // named bin are visited.
                                DeleteResources(directory, delCmd, searchPattern);
                            }
                        }
                        if (!delCmd.Equals(HelperLibrary.DeleteCommand.DELETE_ALL_FILES_ONLY))
                        {
                            // This is a non-recursive delete, so it succeeds only if targetDir is
                            // empty by now. Otherwise the IOException is caught below and the
                            // method simply returns.
                            Directory.Delete(targetDir, false);
                        }
                    }
                    else
                    {
                        Directory.Delete(targetDir, true);
                    }
                }
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Returns the name, not the full path, of the direct subfolder with the newest creation
        /// time, or an empty string when dirPath has no subfolders. A tie keeps the first folder
        /// found, since only a strictly later time replaces it. A missing dirPath throws to the
        /// caller.
        /// </summary>
        public static string GetLastCreatedDirectory(string dirPath)
        {
            string lastCreatedFolder = string.Empty;
            DateTime lastCreatedTime = DateTime.MinValue;
            DirectoryInfo di = new DirectoryInfo(dirPath);
            foreach (DirectoryInfo dir in di.GetDirectories("*", SearchOption.TopDirectoryOnly))
            {
                if (dir.CreationTime > lastCreatedTime)
                {
                    lastCreatedFolder = dir.Name;
                    lastCreatedTime = dir.CreationTime;
                }
            }

            return lastCreatedFolder;
        }

        /// <summary>
        /// Returns true if any bit of attribute is set on the file. Example: attribute
        /// ReadOnly|Hidden on a file that is only Hidden gives a non-zero AND, so the result is
        /// true.
        /// </summary>
        public static bool IsFileAttributeSet(string File, FileAttributes attribute)
        {
            FileInfo info = new FileInfo(File);
            return ((info.Attributes & attribute) > 0);
        }

        /// <summary>
        /// Same any-bit test as IsFileAttributeSet, applied to a folder.
        /// </summary>
        public static bool IsFolderAttributeSet(string Folder, FileAttributes attribute)
        {
            DirectoryInfo info = new DirectoryInfo(Folder);
            return ((info.Attributes & attribute) > 0);
        }

        /// <summary>
        /// Stores the caption and text in LAST_MESSAGE_HEADER and LAST_MESSAGE_TEXT for the
        /// installer UI, then logs the text through UpdateLog as SuppressErrorMsg.
        /// </summary>
        public static void ShowFileAccessError(Session session, string actionMethod, string caption, string message)
        {
            session["LAST_MESSAGE_HEADER"] = caption;
            session["LAST_MESSAGE_TEXT"] = message;

            UpdateLog(session, actionMethod, HelperLibrary.MessageType.SuppressErrorMsg, session["LAST_MESSAGE_TEXT"]);
        }

        /// <summary>
        /// Chooses the text for a folder error. A message that already mentions the caption is used
        /// as is. Otherwise, if either path-check message mentions SQL Server, it builds a text
        /// naming the backup directory followed by both check messages. If neither holds,
        /// LAST_MESSAGE_TEXT keeps whatever it held before. VerifyPathIsAccessible passes its
        /// destination check message as readCheckMsg and its source check message as writeCheckMsg.
        /// </summary>
        public static void ShowFolderAccessError(Session session, string actionMethod, string caption, string backupDirectory, string message, string readCheckMsg, string writeCheckMsg)
        {
            session["LAST_MESSAGE_HEADER"] = caption;

            // Formatting "{0}" with caption yields caption itself, so this is a plain substring
            // test.
            if (message.Contains(string.Format("{0}", caption)))
            {
                session["LAST_MESSAGE_TEXT"] = message;
            }
            else if (readCheckMsg.Contains("SQL Server") || writeCheckMsg.Contains("SQL Server"))
            {
                session["LAST_MESSAGE_TEXT"] = string.Format("The EIOBoard Installer failed to access the directory for your database backup:{0}{1}{2}Please make sure this directory has full permissions for the following user account(s):{3}{4}{5}",
                                                                Environment.NewLine, backupDirectory, Environment.NewLine, Environment.NewLine, readCheckMsg, writeCheckMsg);
            }

            UpdateLog(session, actionMethod, HelperLibrary.MessageType.SuppressErrorMsg, session["LAST_MESSAGE_TEXT"]);
        }

        /// <summary>
        /// Adds attribute to the folder, to every file directly in it and, through recursion, to
        /// the whole tree below. A missing folder is a no-op. Because the attribute is ORed in,
        /// other flags on each item are kept.
        /// </summary>
        public static void SetFolderAttribute(string Folder, FileAttributes attribute)
        {
            DirectoryInfo info = new DirectoryInfo(Folder);
            if (info.Exists)
            {
                if (!IsFolderAttributeSet(Folder, attribute))
                {
                    info.Attributes |= attribute;
                }


                foreach (FileInfo file in info.GetFiles())
                {
                    if (!IsFileAttributeSet(file.FullName, attribute))
                    {
                        file.Attributes |= attribute;
                    }
                }

                foreach (DirectoryInfo subdir in info.GetDirectories())
                {
                    SetFolderAttribute(subdir.FullName, attribute);
                }
            }
        }

        /// <summary>
        /// Mirror of SetFolderAttribute. It clears attribute from the folder, its files and every
        /// subfolder, and a missing folder is a no-op.
        /// </summary>
        public static void UnSetFolderAttribute(string Folder, FileAttributes attribute)
        {
            DirectoryInfo info = new DirectoryInfo(Folder);
            if (info.Exists)
            {
                if (IsFolderAttributeSet(Folder, attribute))
                {
                    // AND with the complement removes only the given bits and keeps every other
                    // flag.
                    info.Attributes &= ~attribute;
                }


                foreach (FileInfo file in info.GetFiles())
                {
                    if (IsFileAttributeSet(file.FullName, attribute))
                    {
                        file.Attributes &= ~attribute;
                    }
                }

                foreach (DirectoryInfo subdir in info.GetDirectories())
                {
                    UnSetFolderAttribute(subdir.FullName, attribute);
                }
            }
        }

        /// <summary>
        /// Installer entry point. It passes suppressError false, so a failed check shows its error
        /// text. Because both overloads exist, a call with only session binds here rather than to
        /// the overload with the optional parameter.
        /// </summary>
        [CustomAction]
        public static ActionResult VerifyPathIsAccessible(Session session)
        {
            return VerifyPathIsAccessible(session, false);
        }

        /// <summary>
        /// Checks that the database backup location is valid and that the SQL Server service
        /// account(s) can reach it. The outcome goes to CUSTOM_ACTION_RESULT as PASSED or FAILED,
        /// and on failure the offending property is cleared. The returned ActionResult is always
        /// Success. With suppressError true, a failure is recorded without showing any error text.
        /// </summary>
        public static ActionResult VerifyPathIsAccessible(Session session, bool suppressError = true)
        {
            ActionResult action = ActionResult.Success;
            string actionMethod = "VerifyPathIsAccessible";
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);

            bool sqlServerDBExist = true;
            string emptyStr = string.Empty;
            string backupDirectory; //backup folder
            string backupFilePath;  //backup file
            string backupDirCaption = "Backup Directory";
            string message = emptyStr;
            string actionResult = emptyStr;

            string sourcePathCheckMsg = emptyStr;
            
            string destPathCheckMsg = emptyStr;
            string sSourceSqlServerName = emptyStr;
            string sSourceSqlServerSvcAccount = emptyStr;
            string sDestSqlServerName = emptyStr;
            string sDestSqlServerSvcAccount = emptyStr;

            backupDirectory = backupFilePath = "{}";

            backupFilePath = session["DATABASE_BACKUP_FILE_PATH"];
            backupDirectory = session["DATABASE_BACKUP_DIRECTORY"];
            sSourceSqlServerName = session["SOURCE_SQL_SERVER_NAME"];
            sSourceSqlServerSvcAccount = session["SOURCE_SQL_SERVER_SERVICE_ACCOUNT"];
            sDestSqlServerName = session["EXIST_SQL_SERVER_NAME"];
            sDestSqlServerSvcAccount = session["EXIST_SQL_SERVER_SERVICE_ACCOUNT"];


            // Upgrade to the latest SQL instance or a database upgrade. When a new SQL Server is
            // being installed, the destination becomes NEW_SQL_SERVER_NAME under NETWORK_SERVICE.
            // Setting sqlServerDBExist to false lets the source account be checked as well.
            if (session["IS_UPGRADE"].Equals(TRUE) && (session["USE_LATEST_SQL_INSTANCE"].Equals(TRUE) || session["IS_DB_UPGRADE"].Equals(TRUE)))
            {
                //for upgrade
                if (session["INSTALL_SQLSERVER"].Equals("rdoInstallSQLServer"))
                {
                    sDestSqlServerName = session["NEW_SQL_SERVER_NAME"];
                    sDestSqlServerSvcAccount = NETWORK_SERVICE;
                }

                sqlServerDBExist = false;
            } //end of if (session["IS_UPGRADE"].Equals(TRUE) && (session["USE_LATEST_SQL_INSTANCE"].Equals(TRUE)  || session["IS_DB_UPGRADE"].Equals(TRUE)))
            else if (session["IS_UPGRADE"].Equals(FALSE))
            {
                if (session["INSTALL_SQLSERVER"].Equals("rdoInstallSQLServer")) //Install latest SQL Server version
                {
                    sDestSqlServerName = session["DEFAULT_SQL_SERVER_NAME"];
                    sDestSqlServerSvcAccount = NETWORK_SERVICE;
                }

                sSourceSqlServerName = sDestSqlServerName;
                sSourceSqlServerSvcAccount = sDestSqlServerSvcAccount;

                // When migrating a database on a new install, the backup is a file. It must be
                // non-empty, have an extension and exist, and its folder then becomes the
                // directory to check. If it fails, the directory checks are skipped and a file
                // error is reported.
                if (session["MIGRATE_DATABASE"].Equals("checked"))
                {
                    message = "Backup file path is not valid.";
                    if (!string.IsNullOrEmpty(backupFilePath) && Path.HasExtension(backupFilePath)
                        && File.Exists(backupFilePath))
                    {
                        message = emptyStr;
                        backupDirectory = Path.GetDirectoryName(backupFilePath);
                    }

                    if (message.Length > 0)
                    {
                        goto SkipBackupDirCheck;
                    }
                }
            } //end of if (session["IS_UPGRADE"].Equals(FALSE))

            backupDirectory = Helper.FixPath(backupDirectory);
            // These three checks are exclusive; only the first one that fails sets message.
            if (backupDirectory.Equals(emptyStr) || backupDirectory.Equals("{}"))
            {
                message = "Backup Directory is not valid.";
            }
            else if (sDestSqlServerSvcAccount.Equals("{}"))
            {
                message = "Destination SQL Server Service Account is not valid.";
            }
            else if (sSourceSqlServerSvcAccount.Equals("{}"))
            {
                message = "Source SQL Server Service Account is not valid.";
            }

            // IsValidDir runs only when no message is set yet, and its out parameter then replaces
            // message. The two access checks report only through their out messages, which is what
            // decides failure below.
            if (message.Length <= 0 && !backupDirectory.Equals(emptyStr) && !backupDirectory.Equals("{}") &&
               Helper.IsValidDir(backupDirectory, backupDirCaption, out message))
            {
                Helper.IsPathAccessible(backupDirectory, backupDirCaption, sDestSqlServerName, sDestSqlServerSvcAccount, out destPathCheckMsg);

                // The source account is checked only on the upgrade path above, where
                // sqlServerDBExist is false, and only when it differs from the destination
                // account.
                if (!sqlServerDBExist && !sSourceSqlServerSvcAccount.Equals(sDestSqlServerSvcAccount))
                {
                    Helper.IsPathAccessible(backupDirectory, backupDirCaption, sSourceSqlServerName, sSourceSqlServerSvcAccount, out sourcePathCheckMsg);
                }
            }

        SkipBackupDirCheck:
            if (message.Length > 0 || destPathCheckMsg.Length > 0 || sourcePathCheckMsg.Length > 0)
            {
                session["CUSTOM_ACTION_RESULT"] = FAILED;

                // A bad backup file on a new-install migration clears DATABASE_BACKUP_FILE_PATH
                // and reports a file error. Every other failure clears DATABASE_BACKUP_DIRECTORY
                // and reports a folder error.
                if (message.Length > 0 && session["IS_UPGRADE"].Equals(FALSE) && session["MIGRATE_DATABASE"].Equals("checked"))
                {
                    session["DATABASE_BACKUP_FILE_PATH"] = string.Empty;
                    if (!suppressError)
                    {
                        ShowFileAccessError(session, actionMethod, "Backup File Path", message);
                    }
                }
                else
                {
                    session["DATABASE_BACKUP_DIRECTORY"] = string.Empty;

                    if (!suppressError)
                    {
                        ShowFolderAccessError(session, actionMethod, backupDirCaption, backupDirectory, message, destPathCheckMsg, sourcePathCheckMsg);
                    }
                }
            }
            else
            {
                session["CUSTOM_ACTION_RESULT"] = PASSED;
            }

            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return action;
        }

        /// <summary>
        /// Tests DATABASE_BACKUP_DIRECTORY for write access and leaves the outcome in
        /// CUSTOM_ACTION_RESULT and LAST_MESSAGE_*. The returned result is always Success, so
        /// callers must decide from those properties.
        /// </summary>
        [CustomAction]
        public static ActionResult VerifyPathIsWritable(Session session)
        {
            ActionResult action = ActionResult.Success;
            string actionMethod = "VerifyPathIsWritable";
            string backupDirCaption = "Backup Directory";
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);

            string message = string.Empty;
            if (Helper.IsPathWritable(session["DATABASE_BACKUP_DIRECTORY"], backupDirCaption, out message))
            {
                session["CUSTOM_ACTION_RESULT"] = PASSED;
                session["LAST_MESSAGE_HEADER"] = "Test Backup Directory";
                session["LAST_MESSAGE_TEXT"] = "Backup Directory path is writable.";
            }
            else
            {
                session["CUSTOM_ACTION_RESULT"] = FAILED;
                session["LAST_MESSAGE_HEADER"] = backupDirCaption;
                session["LAST_MESSAGE_TEXT"] = message;
            }

            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return action;
        }

        private static string AddLLC(string key)
        {
            // Only a path segment written exactly as \Sytaria\, including both backslashes, is
            // rewritten. The match is case-sensitive.
            return key.Replace(@"\Sytaria\", @"\Sytaria LLC\");
        }

        /// <summary>
        /// Copies the whole EIOBoard folder to a sibling folder named with the current time, then
        /// deletes the files in every bin folder under the original. It logs under the name
        /// BackupWebFiles. Nothing happens when EIOBOARD is empty or "{}".
        /// </summary>
        public static ActionResult BackupUserFiles(Session session)
        {
            ActionResult action = ActionResult.Success;
            string actionMethod = "BackupWebFiles";
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                string eioBoardDir = string.Empty;
                eioBoardDir = string.IsNullOrEmpty(session["EIOBOARD"]) ? "{}" : session["EIOBOARD"];
                if (!eioBoardDir.Equals("{}"))
                {
                    string eioBoardPath = Helper.FixPath(eioBoardDir);
                    string backupFolder = string.Empty;
                    // Drops the trailing backslash so the timestamp suffix is added to the folder
                    // name itself. Example: C:\Web\EIOBoard\ becomes
                    // C:\Web\EIOBoard_MM_dd_yyyy_HH_mm_ss\ with the current time filled in.
                    if (eioBoardPath.EndsWith(@"\"))
                    {
                        backupFolder = eioBoardPath.Remove(eioBoardPath.LastIndexOf(@"\"), 1);
                    }
                    // The timestamp goes down to seconds, so runs started in different seconds get
                    // separate backup folders.
                    backupFolder = backupFolder + "_" + DateTime.Now.ToString("MM_dd_yyyy_HH_mm_ss") + @"\";
                    GetHelperInstance(session).StatusMessage("Taking backup of User files");

                    if (Directory.Exists(backupFolder))
                    {
                        Directory.Delete(backupFolder);
                    }

                    Directory.CreateDirectory(backupFolder);

                    //Now Create all of the directories
                    foreach (string dirPath in Directory.GetDirectories(eioBoardPath, "*", SearchOption.AllDirectories))
                    {
                        // Each folder path is mapped by replacing the source root with the backup
                        // root. The file loop below maps paths the same way, so the folder tree
                        // must exist before any file is copied.
                        if (!dirPath.Equals(eioBoardPath))
                        {
                            Directory.CreateDirectory(dirPath.Replace(eioBoardPath, backupFolder));
                        }
                    }

                    //Copy all the files & Replaces any files with the same name
                    foreach (string newPath in Directory.GetFiles(eioBoardPath, "*", SearchOption.AllDirectories))
                    {
                        // Overwrite is true, so a file already present in a reused backup folder
                        // is replaced.
                        File.Copy(newPath, newPath.Replace(eioBoardPath, backupFolder), true);
                    }

                    //Now delete all the files in the website's 'bin' folders
                    DeleteResources(eioBoardPath, HelperLibrary.DeleteCommand.DELETE_ALL_FILES_ONLY, "bin");
                }
            }
            catch (Exception ex)
            {
                // A failure at any step stops the backup, and the result of the error handling
                // becomes the action's result.
                action = UpdateLog(session, actionMethod, HelperLibrary.MessageType.ErrorMsg, ex);
            }
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return action;
        }

        /// <summary>
        /// Runs the WMI query in sql and copies the first result's IdentifyingNumber, Version and
        /// InstallLocation into session properties. With isOldVersion, the match is recorded as the
        /// old product to upgrade from. Without it, only the last installed version and location
        /// are kept, and the old-product properties become "{}". No match sets all four properties
        /// to "{}" and returns false. A null InstallLocation becomes an empty string, not "{}".
        /// </summary>
        public static bool CheckEIOBoardInstalled(Session session, string sql, bool isOldVersion)
        {
            bool isInstalled = true;
            string actionMethod = "CheckEIOBoardInstalled";
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);
            // The query string goes straight to ManagementObjectSearcher, so it must be valid WQL.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(sql);
            ManagementObjectCollection results = searcher.Get();
            IEnumerable<ManagementObject> items = results.Cast<ManagementObject>().Select(item => item);

            if (items.Count() > 0)
            {
                ManagementObject item = items.FirstOrDefault();
                if (isOldVersion)
                {
                    session["OLD_PRODUCT_GUID"] = item["IdentifyingNumber"].ToString();
                    session["OLD_PRODUCT_VERSION_NO"] = session["LAST_INSTALLED_VERSION"] = item["Version"].ToString();
                    session["LAST_INSTALLED_VERSION"] = item["Version"].ToString();
                    session["INSTALLED_LOCATION"] = item["InstallLocation"] == null ? "" : item["InstallLocation"].ToString();
                }
                else
                {
                    session["OLD_PRODUCT_GUID"] = "{}";
                    session["OLD_PRODUCT_VERSION_NO"] = "{}";
                    session["LAST_INSTALLED_VERSION"] = item["Version"].ToString();
                    session["INSTALLED_LOCATION"] = item["InstallLocation"] == null ? "" : item["InstallLocation"].ToString();
                }
                isInstalled = true;
            }
            else
            {
                session["OLD_PRODUCT_GUID"] = "{}";
                session["OLD_PRODUCT_VERSION_NO"] = "{}";
                session["LAST_INSTALLED_VERSION"] = "{}";
                session["INSTALLED_LOCATION"] = "{}";
                isInstalled = false;
            }
            results.Dispose();
            searcher.Dispose();
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return isInstalled;
        }

        /// <summary>
        /// Rebuilds DEFAULT_SQL_SERVER_NAME as a local named instance. Example:
        /// SQL_SERVER_DEFAULT_INSTANCE_NAME "INST" and SQL_SERVER_VERSION "14" give ".\INST14". For
        /// an upgrade that installs a new SQL Server, the NEW_* server and database properties are
        /// also reset from that name and the DEFAULT_* values.
        /// </summary>
        public static void ClearOrRestoreDefaults(Session session, bool isLatestSQLVersion)
        {
            session["DEFAULT_SQL_SERVER_NAME"] = string.Format(@".\{0}{1}", session["SQL_SERVER_DEFAULT_INSTANCE_NAME"], session["SQL_SERVER_VERSION"]);

            if (session["IS_UPGRADE"].Equals(TRUE) && session["UPGRADE_SQLSERVER"].Equals("rdoInstallSQLServer"))
            {
                session["NEW_SQL_SERVER_NAME"] = string.Format(@".\{0}{1}", session["SQL_SERVER_DEFAULT_INSTANCE_NAME"], session["SQL_SERVER_VERSION"]);
                session["NEW_DATABASE_USERNAME"] = session["DEFAULT_DATABASE_USERNAME"];
                session["NEW_DATABASE_PASSWORD"] = session["DEFAULT_DATABASE_PASSWORD"];
                session["NEW_DATABASE_NAME"] = session["DEFAULT_DATABASE_NAME"];
            }
        }
        /// <summary>
        /// Reads the installation key from the EIOBoard database and stores it with the
        /// organization name and id. The result stays NotExecuted unless a non-empty registration
        /// code is found. Failures are logged as SkipErrorMsg and do not change the result. The
        /// method does nothing when the connection string is "{}".
        /// </summary>
        public static ActionResult FindInstallKey(Session session)
        {
            ActionResult action = ActionResult.NotExecuted;
            string actionMethod = "FindInstallKey";
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                string connString = session["SQL_SERVER_CONNECTION_STRING"];
                if (!connString.Equals("{}"))
                {
                    Helper helper = GetHelperInstance(session, connString);

                    helper.StatusMessage("Attempting to find the Install key");
                    // Picks the newest current customer row (the highest SytariaCustomerSys)
                    // joined to the current primary intranet organization; TOP 1 keeps only that
                    // row.
                    string key = @"SELECT TOP 1 O.OrganizationSys, O.Name, SC.RegistrationCode 
                                   FROM SytariaCustomers SC INNER JOIN Organizations O ON O.OrganizationSys = SC.OrganizationSys AND O.PrimaryOrganization = 1 AND O.Intranet = 1
                                   WHERE SC.CurrentValue = 1 AND O.CurrentValue = 1
                                   ORDER BY SC.SytariaCustomerSys Desc";
                    if (helper.GetInstallationKey(key))
                    {
                        if (!helper.RegistrationCode.Equals(""))
                        {
                            session["INSTALLATION_KEY"] = helper.RegistrationCode;
                            session["ORGANIZATION_NAME"] = helper.OrganizationName;
                            session["ORGANIZATION_SYS"] = helper.OrganizationSys;
                            action = ActionResult.Success;
                        }
                        else
                        {
                            UpdateLog(session, actionMethod, HelperLibrary.MessageType.SkipErrorMsg, "Registration Code not found!");
                        }
                    }
                    else
                    {
                        UpdateLog(session, actionMethod, HelperLibrary.MessageType.SkipErrorMsg, helper.ErrorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateLog(session, actionMethod, HelperLibrary.MessageType.SkipErrorMsg, ex);
            }
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return action;
        }

        /// <summary>
        /// Fills RETRY_MSG_HEADER and RETRY_MSG for the first failed stage, tested in order: site
        /// exists, site valid, connection string valid, SQL Server running, database found. Each
        /// branch after the first also requires the previous stage to be TRUE. If no branch
        /// matches, the retry properties are left unchanged.
        /// </summary>
        public static void GetErrorInfo(Session session)
        {
            if (session["IS_SITE_EXISTS"].Equals(FALSE))
            {
                session["RETRY_MSG_HEADER"] = "Checking EIOBoard Website";
                session["RETRY_MSG"] = string.Format("{0} is installed, but the EIOBoard website can not be found at this location: ", GetProductName(session)) + session["EIOBOARD"];
            }
            else if (session["IS_SITE_EXISTS"].Equals(TRUE) && session["IS_SITE_VALID"].Equals(FALSE))
            {
                session["RETRY_MSG_HEADER"] = "Validaing EIOBoard Website";
                session["RETRY_MSG"] = "EIOBoard Website is not valid";
            }
            else if (session["IS_SITE_VALID"].Equals(TRUE) && session["IS_CONSTR_VALID"].Equals(FALSE))
            {
                session["RETRY_MSG_HEADER"] = "Validating Connection String";
                session["RETRY_MSG"] = "Invalid Connection String";
            }
            else if (session["IS_CONSTR_VALID"].Equals(TRUE) && session["IS_SQL_SERVER_RUNNING"].Equals(FALSE))
            {
                session["RETRY_MSG_HEADER"] = "Checking SQL Server Instance";
                session["RETRY_MSG"] = "Test Connection failed";
            }
            else if (session["IS_SQL_SERVER_RUNNING"].Equals(TRUE) && session["IS_DB_VALID"].Equals(FALSE))
            {
                session["RETRY_MSG_HEADER"] = "Validating EIOBoard Database";
                session["RETRY_MSG"] = "EIOBoard Database is not found";
            }
        }

        /// <summary>
        /// Logs OS properties and derives EIOBOARD, DEFAULT_SQL_SERVER_NAME,
        /// DETECTED_SQL_SERVER_VERSION and LOG_FULL_PATH. With an internet connection it stores the
        /// token from ServiceHelper.AddInstallStatus in INSTALLATION_TOKEN. Without one it reports
        /// INTERNET_NOT_FOUND, and the result of that report becomes the action's result.
        /// </summary>
        [CustomAction]
        public static ActionResult InitiateInstallation(Session session)
        {
            string actionMethod = "InitiateInstallation";
            ActionResult action = ActionResult.Success;
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                UpdateLog(session, actionMethod, HelperLibrary.MessageType.OSInfo, RetrieveOSProps());

                // EIOBOARD is set only when APPDIR is non-empty and not "{}"; it becomes the
                // fixed-up APPDIR followed by EIOBoard\.
                if (!(string.IsNullOrEmpty(session["APPDIR"]) ? "{}" : session["APPDIR"]).Equals("{}"))
                {
                    session["EIOBOARD"] = string.Format(@"{0}EIOBoard\", Helper.FixPath(session["APPDIR"]));
                }
                session["DEFAULT_SQL_SERVER_NAME"] =  @".\" + session["SQL_SERVER_DEFAULT_INSTANCE_NAME"] + session["SQL_SERVER_VERSION"];
                session["DETECTED_SQL_SERVER_VERSION"] = session["AI_DETECTED_SQLEXPRESS_VERSION"];
                
                // Prefixes the roaming application data folder onto the current value. The
                // property must therefore hold a relative path when this runs, and this step must
                // run only once per session.
                session["LOG_FULL_PATH"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + session["LOG_FULL_PATH"];

                if (IsConnectedToInternet())
                {
                    ServiceHelper helper = new ServiceHelper();
                    long InstallToken = helper.AddInstallStatus();
                    session["INSTALLATION_TOKEN"] = InstallToken.ToString();
                }
                else
                {                   
                    action = UpdateLog(session, actionMethod, HelperLibrary.MessageType.ErrorMsg, INTERNET_NOT_FOUND);
                }
                
            }
            catch (Exception ex)
            {
                action = UpdateLog(session, actionMethod, HelperLibrary.MessageType.ErrorMsg, ex);
            }
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return action;
        }

        /// <summary>
        /// Initializes the install parameters for a new install or an upgrade.
        /// </summary>
        [CustomAction]
        public static ActionResult InitializingParameters(Session session)
        {
            // The result stays Success unless a retry message is reported as an error or an
            // exception is caught.
            ActionResult action = ActionResult.Success;
            string actionMethod = "InitializingParameters";
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);
            
            try
            {
                // SQL_SERVER_VERSION "0" is treated as an OS that cannot take the supported SQL
                // Server Express editions. The retry message set here replaces all other
                // initialization.
                if (session["SQL_SERVER_VERSION"].Equals("0"))
                {
	                session["RETRY_MSG_HEADER"] = "Upgrading SQL Server";
                    session["RETRY_MSG"] = "OS is not supported to install/upgrade SQL Server 2014/2017 Express Edition";
                }
                else
                {
                    ReInitializeInstallInfo(session);

                    if (session["IS_UPGRADE"].Equals(TRUE))
                    {
                        // Upgrade settings are applied only when the registry read succeeds and
                        // the install passes isValidInstall. Otherwise state is reset, the website
                        // is searched for, and GetErrorInfo turns the failed stage into a retry
                        // message.
                        if (GetSettingsFromRegistry(session).Equals(ActionResult.Success) && isValidInstall(session))
                        {
                            UpdateSessionDuringUpgrade(session);
                        }
                        else
                        {
                            ReInitializeInstallInfo(session);
                            LocateWebSite(session);
                            GetErrorInfo(session);
                        }
                    }
                    else
                    {
                        GetNewSQLInstanceInfoFromRegistry(session);
                    }
                } //end of if (!session["SQL_SERVER_VERSION"].Equals("0"))

                // Any RETRY_MSG other than "{}" means a step failed. "User Cancelled" ends quietly
                // and anything else is reported as an error. The dialog is launched only when no
                // message is set, so this test relies on RETRY_MSG holding "{}" when nothing
                // failed.
                if (!session["RETRY_MSG"].Equals("{}"))
                {
                    if (!session["RETRY_MSG"].Equals("User Cancelled"))
                    {
                        action = UpdateLog(session, actionMethod, HelperLibrary.MessageType.ErrorMsg, session["RETRY_MSG"]);
                    }
                }
                else
                {
                    LaunchDialog(session);
                }
            }
            catch (Exception ex)
            {
                action = UpdateLog(session, actionMethod, HelperLibrary.MessageType.ErrorMsg, ex);
            }

            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return action;
        }

        private static void UpdateSessionDuringUpgrade(Session session)
        {
            // This test repeats the caller's IS_UPGRADE check, so the method does nothing outside
            // an upgrade.
            if (session["IS_UPGRADE"].Equals(TRUE))
            {
                //get iis binding info and set them over here
                SetBindingInfoFromIis(session);
            }
        }

        /// <summary>
        /// When the database is skipped or an existing SQL Server is used, the three SQL Server
        /// Express features are requested as Advertised instead of being installed. Any exception,
        /// such as a feature name missing from the package, is swallowed, and features after the
        /// failing one keep their state.
        /// </summary>
        public static void InitializeFeatureInstallState(Session session)
        {
            try
            {
                if (session["SKIP_DB"].Equals("checked") || session["INSTALL_SQLSERVER"].Equals("rdoUseExistingSQLServer"))
                {
                    string[] sqlServerFeatures = { "SQLServerExpress2", "SQLServerExpress2_1", "SQLServerExpress2_2" };
                    foreach (string feature in sqlServerFeatures)
                    {
                        session.Features[feature].RequestState = InstallState.Advertised;
                    }
                }
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Works only when the database is not skipped and CAN_INSTALL_SQLSERVER is YES. With
        /// afterInstall true and SQL_SERVER_INSTALL other than "0", reaching this point is treated
        /// as a failed SQL Server install. It builds an error from the long-path check or the
        /// install log, shows it with ErrorMsgWithNoAction and returns Failure. Every other case
        /// returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallValidate(Session session, bool afterInstall = false)
        {
            ActionResult action = ActionResult.Success;
            string actionMethod = "InstallValidate";
            bool stopInstall = false;
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);

            //products to be installed or upgraded
            if (!session["SKIP_DB"].Equals("checked") && session["CAN_INSTALL_SQLSERVER"].Equals(YES))
            {
                Exception exception = null;
                StringBuilder sbException = new StringBuilder();
                StringBuilder sbInnerException = new StringBuilder();
				
				//check if Long Path setting is enabled in the OS
                if (afterInstall && !session["SQL_SERVER_INSTALL"].Equals("0"))
                {
                    string version = session["SQL_SERVER_VERSION"];
                    // isValidSQLMediaPath returns the TRUE constant when the media path passes;
                    // any other string is the reason it failed.
                    string longPathMsg = isValidSQLMediaPath(session);

                    if (!longPathMsg.Equals(TRUE))
                    {
                        exception = GetLongPathException(version, longPathMsg);
                    }
                    else
                    {
                        bool hasInstallLog = false;
                        string filePath = "{}";
                        try
                        {
                            string arch = GetOSProperty("OSArchitecture");

                            // The install log path comes from GetInstallLogPath first, then from a
                            // default location. "{}" from both means no path was found.
                            filePath = GetInstallLogPath(version, arch);
                            if (filePath.Equals("{}")) //unable to get installctx log
                            {
                                //lets try the default path
                                filePath = GetInstallLogDefaultPath(version, arch);
                            }
                            //Read installlog contents if install has failed
                            if (!filePath.Equals("{}"))
                            {
                                string installLogContents = string.Empty;
                                if (File.Exists(filePath))
                                {
                                    // A missing file and an empty file both lead to the "can't
                                    // find" text below.
                                    installLogContents = File.ReadAllText(filePath);
                                }

                                if (!string.IsNullOrEmpty(installLogContents))
                                {
                                    hasInstallLog = true;
                                    sbInnerException.AppendLine(installLogContents);
                                }
                                else
                                {
                                    sbInnerException.AppendLine(string.Format("EIOBoard can't find the SQL Server Install log in the following path {0}. Please check SQL Server Install log for errors.", filePath));
                                }
                            }
                            else
                            {
                                sbInnerException.AppendLine("EIOBoard can't find the location of SQL Server Install log. Please check SQL Server Install log for errors.");
                            }
                        }
                        catch (Exception iEx)
                        {
                            sbInnerException.AppendLine(string.Format("EIOBoard can't find the location of SQL Server Install log due to the following error {0}. Please check SQL Server Install log for errors.", iEx.Message));
                        }

                        sbException.AppendLine(string.Format("SQL Server {0} Installation failed", version));
                        if (hasInstallLog)
                        {
                            sbException.AppendLine("Please refer the following log file,");
                            sbException.AppendLine(filePath);
                        }

                        // The outer message names the version and, when a log was read, its path.
                        // The inner exception carries the log text, or the reason it could not be
                        // read.
                        exception = new Exception(sbException.ToString()
                                                        , new Exception(sbInnerException.ToString()));
                    }

                    //Show Error dialog
                    if (exception != null)
                    {
                        // The exception overload of UpdateLog logs GetBaseException().Message,
                        // which here is the inner text. The outer summary reaches ShowErrorDialog
                        // through the exception object.
                        UpdateLog(session, actionMethod, HelperLibrary.MessageType.ErrorMsgWithNoAction, exception);
                    }

                    // Failure is set even after the dialog has been shown, so this branch never
                    // passes.
                    action = ActionResult.Failure;
                }
            }

            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return action;
        }

    }
}
