/*
 * These Windows Installer custom actions read install choices from session properties and act on
 * them. They rewrite the main and API web.config files and the front-end env.js files, back up,
 * create, drop and restore the database, run SQL script files, and read or build the SQL
 * connection string. Each action logs its start and end through UpdateLog, and most catch
 * exceptions and return the ActionResult that UpdateLog gives back. The session is the shared
 * state, so call order matters. SetConnectionString and GetConnectionString fill
 * SQL_SERVER_CONNECTION_STRING, which UpdateWebConfigSettings writes out. IsDatabaseExists sets
 * DATABASE_ALREADY_EXISTS for BackupDatabase, and BackupDatabaseExtn stores
 * DATABASE_BACKUP_FILE_PATH for RestoreDatabaseFromBackup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using HelperLibrary;
using Microsoft.Deployment.WindowsInstaller;

namespace Sytaria.EIOBoard.CustomAction
{
    public partial class CustomActions
    {
        /// <summary>
        /// Writes the install choices into EIOBoard's web.config and API\web.config and copies the
        /// remaining app settings back from web.config.bak. It then always runs
        /// UpdateVMSuiteEnvironmentSettings and returns the first failure of the two steps.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdateWebConfigSettings(Session session)
        {
            ActionResult result = ActionResult.Success;
            string methodName = "UpdateWebConfigSettings";

            UpdateLog(session, methodName, MessageType.CustomActionStart);

            try
            {
                string strUserPicturesDir = session["userpictures_Dir"];
                string strUserFileLocation = session["UserFiles_Dir"];
                // FixPath is relied on to end the folder with a separator before the file name is
                // appended.
                string strLogfileName = Helper.FixPath(session["Log_Dir"]) + @"EBWebSession.txt";

                // Both config paths hang off the EIOBOARD folder: web.config at its root and the
                // API copy in its API subfolder.
                string strWebConfigFilePath = Helper.FixPath(session["EIOBOARD"]) + "web.config";
                // The backup sits beside the live file with .bak appended, as in
                // ...\web.config.bak; its values are copied in and the file is deleted once the
                // new config is saved.
                string strWebConfigBackupFilePath = strWebConfigFilePath + ".bak";

                // XPath that selects every add element under appSettings; it is used for both
                // configs and is also the prefix of the per-key lookup in the backup.
                string strAppSettingNodePath = @"configuration/appSettings/add";


                string strAPIWebConfigFilePath = Helper.FixPath(session["EIOBOARD"]) + @"API\web.config";
                string strAPIconnectionStringNodePath = @"configuration/connectionStrings/add";

                // Written unchanged into both configs; SetConnectionString and GetConnectionString
                // are the methods here that put a value into this property.
                string strConnectionString = session["SQL_SERVER_CONNECTION_STRING"];
                // Trailing backslashes are stripped because these paths are stored without a
                // separator; "D:\Pics\" becomes "D:\Pics".
                strUserPicturesDir = strUserPicturesDir.TrimEnd('\\');
                strUserFileLocation = strUserFileLocation.TrimEnd('\\');

                var helper = GetHelperInstance(session);

                // A missing main web.config skips its update without any log entry, and the API
                // config below is still processed.
                if (File.Exists(strWebConfigFilePath))
                {

                    helper.StatusMessage($@"Updating EIOBoard web.config file settings");
                    UpdateLog(session, methodName, MessageType.LogInfo, "Updating EIOBoard web.config file settings");
                    XmlDocument doc = new XmlDocument();
                    doc.Load(strWebConfigFilePath);
                    // The selected nodes belong to doc, so setting their value attributes edits
                    // the same document that is saved after the loop.
                    XmlNodeList appsettingsnodes = doc.SelectNodes(strAppSettingNodePath);

                    // Stays null when there is no backup file, which turns off the restore branch
                    // inside the loop.
                    XmlDocument docBackup = null;
                    UpdateLog(session, methodName, MessageType.LogInfo, "web.config file loaded");
                    if (File.Exists(strWebConfigBackupFilePath))
                    {
                        UpdateLog(session, methodName, MessageType.LogInfo, string.Format("Restoring web.config values from {0}", strWebConfigBackupFilePath));
                        docBackup = new XmlDocument();
                        docBackup.Load(strWebConfigBackupFilePath);
                        UpdateLog(session, methodName, MessageType.LogInfo, string.Format("{0} file loaded", Path.GetFileName(strWebConfigBackupFilePath)));
                    }
                    else
                    {
                        UpdateLog(session, methodName, MessageType.LogInfo, string.Format("Backup web.config {0} does not exist", strWebConfigBackupFilePath));
                    }

                    // Every add element needs both key and value attributes; if either is absent
                    // the indexer yields null, the access throws, and the catch ends the whole
                    // step before anything is saved.
                    foreach (XmlNode xmlNode in appsettingsnodes)
                    {
                        // With SKIP_DB checked the SQLConnection key falls through to the backup
                        // branch, so it keeps the value from web.config.bak when that file exists.
                        if (xmlNode.Attributes["key"].Value == "SQLConnection" && !session["SKIP_DB"].Equals("checked"))
                        {
                            xmlNode.Attributes["value"].Value = strConnectionString;
                        }
                        else if (xmlNode.Attributes["key"].Value == "UserPicturesPath")
                        {
                            // The install-chosen keys always take the new value, even when the
                            // backup holds a different one; only keys not handled above are copied
                            // from web.config.bak.
                            xmlNode.Attributes["value"].Value = strUserPicturesDir;
                        }
                        else if (xmlNode.Attributes["key"].Value == "UserFilesPath")
                        {
                            xmlNode.Attributes["value"].Value = strUserFileLocation;
                        }
                        else if (xmlNode.Attributes["key"].Value == "LogFileName")
                        {
                            xmlNode.Attributes["value"].Value = strLogfileName;
                        }
                        else if (docBackup != null)
                        {
                            // The key is spliced into the XPath inside single quotes, so a key
                            // containing a quote makes SelectSingleNode throw and the catch below
                            // ends the whole step.
                            var backupXmlNode = docBackup.SelectSingleNode($@"{strAppSettingNodePath}[@key='{xmlNode.Attributes["key"].Value}']");
                            // A key that is absent from the backup keeps the value shipped in the
                            // new web.config.
                            if (backupXmlNode != null)
                            {
                                xmlNode.Attributes["value"].Value = backupXmlNode.Attributes["value"].Value;
                            }
                        }
                    }

                    // Save runs after every node is updated; an exception earlier in the loop
                    // leaves the file on disk untouched.
                    doc.Save(strWebConfigFilePath);

                    // Remove backup web.config after extracting settings
                    if (docBackup != null)
                    {
                        // The backup is deleted only after Save has succeeded, so a run that
                        // throws earlier leaves it on disk for the next attempt.
                        File.Delete(strWebConfigBackupFilePath);
                    }
                }

                // The API config is updated whether or not the main web.config existed.
                helper.StatusMessage("Updating API web.config file settings");
                // A missing API config is also skipped without a log entry.
                if (File.Exists(strAPIWebConfigFilePath))
                {
                    IEnumerator xmlEnumerator;
                    XmlDocument doc = new XmlDocument();
                    doc.Load(strAPIWebConfigFilePath);

                    // From appSettings the API config gets only UserPicturesPath; the other keys
                    // and the backup values are applied to the main config alone.
                    xmlEnumerator = doc.SelectNodes(strAppSettingNodePath).GetEnumerator();
                    if (xmlEnumerator != null)
                    {
                        while (xmlEnumerator.MoveNext())
                        {
                            // Only the first UserPicturesPath entry is changed; the break leaves
                            // any duplicate key as it was.
                            if ((xmlEnumerator.Current as XmlNode).Attributes["key"].Value == "UserPicturesPath")
                            {
                                (xmlEnumerator.Current as XmlNode).Attributes["value"].Value = strUserPicturesDir;
                                break;
                            }
                        }
                    }

                    // Same SKIP_DB rule as the main config: the connection string is left alone
                    // when the database step is skipped.
                    if (!session["SKIP_DB"].Equals("checked"))
                    {
                        // In the API file the connection string is an add element under
                        // connectionStrings, found by its name attribute EIOBoardConnection, and
                        // the new value goes into its connectionString attribute.
                        xmlEnumerator = doc.SelectNodes(strAPIconnectionStringNodePath).GetEnumerator();
                        if (xmlEnumerator != null)
                        {
                            while (xmlEnumerator.MoveNext())
                            {
                                if ((xmlEnumerator.Current as XmlNode).Attributes["name"].Value == "EIOBoardConnection")
                                {
                                    (xmlEnumerator.Current as XmlNode).Attributes["connectionString"].Value = strConnectionString;
                                    break;
                                }
                            }
                        }
                    }
                    // Saved even when neither entry was found, so the file is rewritten by
                    // XmlDocument whatever happened above.
                    doc.Save(strAPIWebConfigFilePath);
                }
            }
            catch (Exception ex)
            {
                // An exception here still lets the finally block run the environment step; this
                // failure result is the one kept.
                result = UpdateLog(session, methodName, MessageType.ErrorMsg, ex);
            }
            finally
            {
                // Runs even after a failure above; a failure from either step is kept.
                ActionResult environmentResult = UpdateVMSuiteEnvironmentSettings(session);
                result = result.Equals(ActionResult.Success) ? environmentResult : result;
            }

            UpdateLog(session, methodName, MessageType.CustomActionEnd);
            return result;
        }

        /// <summary>
        /// Writes the front-end env.js files so the browser builds its URLs from its own origin
        /// plus the optional virtual directory.
        /// </summary>
        static ActionResult UpdateVMSuiteEnvironmentSettings(Session session)
        {
            // Any exception ends the step and becomes the returned failure, and nothing is rolled
            // back, so a VMSuite file may already be rewritten when the v2 edit throws.
            ActionResult result = ActionResult.Success;
            string methodName = "UpdateVMSuiteEnvironmentSettings";

            UpdateLog(session, methodName, MessageType.CustomActionStart);
            try
            {
                var helper = GetHelperInstance(session);

                helper.ResetProgressBar(4);
                string strEIOBoardFolder = Helper.FixPath(session["EIOBOARD"]);

                var virtualDir = string.Empty;
                var apiUrl = string.Empty;
                // These start empty and are filled from the two host strings further down.
                var relativeApiPath = string.Empty;

                // The interpolated $@ string doubles the braces, so the text written is the
                // literal JavaScript ${window.location.origin}/, evaluated in the browser's
                // template literal.
                var apiHostUrl = $@"${{window.location.origin}}/";
                // hostUrl never gets the virtual directory; it is both the report host URL and the
                // prefix stripped off to form relativeApiPath.
                var hostUrl = $@"${{window.location.origin}}/";
                // With a virtual directory named "eio", apiHostUrl becomes
                // "${window.location.origin}/eio/"; otherwise it stays the bare origin.
                if (session["WEB_SITE_LOCATION"].Equals("rdoVirtualDirectory") && !string.IsNullOrEmpty(session["VIRTUAL_DIR_NAME"]))
                {
                    // The name is used as typed with one slash appended, so "eio" gives "eio/".
                    virtualDir = $@"{session["VIRTUAL_DIR_NAME"]}/";
                    apiHostUrl = $@"{apiHostUrl}{virtualDir}";
                }

                // With virtual directory eio, apiUrl is "${window.location.origin}/eio/api/";
                // without one it is "${window.location.origin}/api/".
                apiUrl = $@"{apiHostUrl}api/";
                // Removing the origin prefix leaves the relative part: "eio/api/" with a virtual
                // directory, or "api/" without one.
                relativeApiPath = apiUrl.Replace(hostUrl, "");
                
                // When EIOBOARD gives an empty folder, no env file is touched and the step still
                // returns Success.
                if (!string.IsNullOrEmpty(strEIOBoardFolder))
                {
                    // Both front ends live under the EIOBOARD folder, in the VMSuite and v2
                    // subfolders.
                    var vMSuiteLocation = $@"{Helper.FixPath(strEIOBoardFolder)}VMSuite";
                    var v2Location = $@"{Helper.FixPath(strEIOBoardFolder)}v2";

                    // The v2 path is built here but used only when that file already exists,
                    // because unlike the VMSuite file it is never created.
                    var v2EnvFile = $@"{Helper.FixPath(v2Location)}env.js";
                    // The VMSuite file is written only when its folder exists, so an install
                    // without that folder gets no env.js there.
                    if (Directory.Exists(vMSuiteLocation))
                    {
                        helper.StatusMessage("Updating VMSuite environment settings");
                        var vmSuiteEnvFilePath = $@"{Helper.FixPath(vMSuiteLocation)}env.js";
                        // The VMSuite file is rebuilt from scratch each time, so anything
                        // hand-edited there is lost.
                        if (File.Exists(vmSuiteEnvFilePath))
                        {
                            File.Delete(vmSuiteEnvFilePath);
                        }

                        // Each line is followed by Environment.NewLine, so the file starts with a
                        // blank line and uses the platform line ending.
                        var stringBuilder = new StringBuilder();
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append(@"(function (window) {");
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append(@"        window.__env = window.__env || {};");
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append(@"        // base url");
                        stringBuilder.Append(Environment.NewLine);
                        // URL gets the base with any virtual directory, relativePath the full API
                        // URL, and hostUrl the bare origin. The backtick template literals let the
                        // browser fill in its origin at load time.
                        stringBuilder.Append($@"        window.__env.URL = `{apiHostUrl}`;");
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append(@"        // API url");
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append($@"        window.__env.relativePath = `{apiUrl}`;");
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append(@"        // report urls");
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append($@"        window.__env.hostUrl = `{hostUrl}`;");
                        stringBuilder.Append(Environment.NewLine);
                        // The report actions use the origin-relative path, for example
                        // "eio/api/ReportDesigner/GetReportDesignerModel" with a virtual
                        // directory.
                        stringBuilder.Append($@"        window.__env.designerModelAction = `{relativeApiPath}ReportDesigner/GetReportDesignerModel`;");
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append($@"        window.__env.viewerModelAction = `{relativeApiPath}WebDocumentViewer/invoke`;");
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append($@"        window.__env.production = true;");
                        stringBuilder.Append(Environment.NewLine);
                        stringBuilder.Append(@"   }(this));");
                        stringBuilder.Append(Environment.NewLine);
                        // The whole file is written at once, replacing the one deleted above.
                        File.WriteAllText(vmSuiteEnvFilePath, stringBuilder.ToString());

                    }

                    if (File.Exists(v2EnvFile))
                    {
                        helper.StatusMessage("Updating V2 environment settings");
                        // The v2 file is edited in place: only lines whose trimmed text starts
                        // with one of these keys are replaced and all other lines are kept. A key
                        // that is missing is not added.
                        var v2EnvConfigSettingsLines = File.ReadAllLines(v2EnvFile).ToList();
                        // An index loop is used so that a matching line can be swapped in place in
                        // the list.
                        for (int line = 0; line < v2EnvConfigSettingsLines.Count; line++)
                        {
                            // Trimming lets indented lines match. The replacement always uses a
                            // four-space indent and drops anything else that was on the original
                            // line, such as a trailing comment.
                            var envConfig = v2EnvConfigSettingsLines[line].Trim();
                            // StartsWith matching means a longer key that shares a prefix, such as
                            // baseUrlSomething, would also be replaced.
                            if (envConfig.StartsWith("window.__env.baseUrl"))
                            {
                                v2EnvConfigSettingsLines[line] = $@"    window.__env.baseUrl = `{apiHostUrl}`;";
                            }
                            else if (envConfig.StartsWith("window.__env.apiUrl"))
                            {
                                v2EnvConfigSettingsLines[line] = $@"    window.__env.apiUrl = `{apiUrl}`;";
                            }
                            else if (envConfig.StartsWith("window.__env.designerModelAction"))
                            {
                                v2EnvConfigSettingsLines[line] = $@"    window.__env.designerModelAction = `{relativeApiPath}ReportDesigner/GetReportDesignerModel`;";
                            }
                            else if (envConfig.StartsWith("window.__env.viewerModelAction"))
                            {
                                v2EnvConfigSettingsLines[line] = $@"    window.__env.viewerModelAction = `{relativeApiPath}WebDocumentViewer/invoke`;";
                            }
                            else if (envConfig.StartsWith("window.__env.redirectUrl"))
                            {
                                // With virtual directory eio, redirectUrl becomes
                                // "${window.location.origin}/eio/ManageIntegrations".
                                v2EnvConfigSettingsLines[line] = $@"    window.__env.redirectUrl = `{apiHostUrl}ManageIntegrations`;";
                            }
                            else if (envConfig.StartsWith("window.__env.production"))
                            {
                                v2EnvConfigSettingsLines[line] = $@"    window.__env.production = true;";
                            }
                        }

                        // The lines are written back in their original order with only the matched
                        // lines changed.
                        File.WriteAllLines(v2EnvFile, v2EnvConfigSettingsLines);
                    }
                }
            }
            catch (Exception ex)
            {
                // Also reached when the v2 file cannot be read or written; the error result is
                // returned after the end entry is logged.
                result = UpdateLog(session, methodName, MessageType.ErrorMsg, ex);
            }

            UpdateLog(session, methodName, MessageType.CustomActionEnd);
            return result;
        }

        /// <summary>
        /// Decides whether this run needs a database backup and which database to back up, then
        /// hands the work to BackupDatabaseExtn. On a fresh install or on a reused existing
        /// database, a message box reports a successful backup.
        /// </summary>
        [CustomAction]
        public static ActionResult BackupDatabase(Session session)
        {
            ActionResult result = ActionResult.Success;
            string methodName = "BackupDatabase";

            UpdateLog(session, methodName, MessageType.CustomActionStart);

            try
            {
                // Runs before any backup is attempted; an exception from it is caught below and
                // fails the action.
                VerifyPathIsAccessible(session, true);

                // windowsAuth is always false here, so the backup connects with the SQL user and
                // password from the session. An empty DATABASE_BACKUP_DIRECTORY selects the
                // server's default backup location.
                SQLBackup sqlBackUpInfo = new SQLBackup
                {
                    databaseName = session["DATABASE_NAME"],
                    serverName = session["SQL_SERVER_NAME"],
                    userName = session["DATABASE_USERNAME"],
                    pswd = session["DATABASE_PASSWORD"],
                    windowsAuth = false,
                    useDefaultBackupLocation = session["DATABASE_BACKUP_DIRECTORY"].Equals("") ? true : false
                };

                // "{}" appears to be used as the unset marker for session properties, so this
                // branch handles a run that is not an upgrade.
                if (session["IS_UPGRADE"].Equals("{}"))
                {
                    // With NO_NEED_BACKUP checked, no backup is taken and no message is shown.
                    if (!session["NO_NEED_BACKUP"].Equals("checked"))
                    {
                        result = BackupDatabaseExtn(session, sqlBackUpInfo);
                        if (result.Equals(ActionResult.Success))
                        {
                            string strMessage = string.Empty;
                            // The path is read back from the session, where BackupDatabaseExtn
                            // stored it after the backup worked.
                            strMessage = $@"A database backup file ({session["DATABASE_BACKUP_FILE_PATH"]}) was created successfully";
                            // With a custom location the text ends "...was created successfully.";
                            // otherwise " in the default database backup location of SQL Server."
                            // is added before the final period.
                            if (!session["DATABASE_BACKUP_LOCATION"].Equals("rdoUseCustomLocation"))
                            {
                                strMessage = $@"{strMessage} in the default database backup location of SQL Server";
                            }
                            strMessage = $@"{strMessage}.";

                            // The dialog only informs: its result is not used and the action
                            // continues.
                            MessageBox.Show(strMessage, "Database Backup", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);

                        }
                    }
                }
                else
                {
                    // With SKIP_DB checked, a non-fresh run takes no backup of any database.
                    if (!session["SKIP_DB"].Equals("checked"))
                    {
                        // DATABASE_ALREADY_EXISTS is set by IsDatabaseExists, so that action must
                        // run first for this branch to apply.
                        if (session["DATABASE_ALREADY_EXISTS"].Equals(TRUE))
                        {

                            // A backup of an existing database is taken only when the existing
                            // server is reused and no migrate or database-upgrade path applies,
                            // since those paths back up the source database below.
                            if (session["INSTALL_SQLSERVER"].Equals("rdoUseExistingSQLServer") && !session["MIGRATE_DATABASE"].Equals("checked") && !session["IS_DB_UPGRADE"].Equals(TRUE) && !session["USE_LATEST_SQL_INSTANCE"].Equals(TRUE))
                            {
                                result = BackupDatabaseExtn(session, sqlBackUpInfo);
                                if (result.Equals(ActionResult.Success))
                                {
                                    MessageBox.Show($@"Installation process successfully created a database backup before modifying the existing database of server ({session["SQL_SERVER_NAME"]}).{Environment.NewLine}A database backup file ({session["DATABASE_BACKUP_FILE_PATH"]}) was created in the default database backup location of SQL Server."
                                        , "Database Backup", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                                }
                            }
                        }

                        // This can follow the branch above in the same call, but that branch
                        // excludes IS_DB_UPGRADE and USE_LATEST_SQL_INSTANCE, so at most one of
                        // the two backups is taken.
                        if (session["IS_UPGRADE"].Equals(TRUE))
                        {
                            if (session["IS_DB_UPGRADE"].Equals(TRUE) || session["USE_LATEST_SQL_INSTANCE"].Equals(TRUE))
                            {
                                // On a database upgrade the source database is the one backed up,
                                // so the connection fields are switched to the SOURCE_ properties.
                                sqlBackUpInfo.databaseName = session["SOURCE_DATABASE_NAME"];
                                sqlBackUpInfo.serverName = session["SOURCE_SQL_SERVER_NAME"];
                                sqlBackUpInfo.userName = session["SOURCE_DATABASE_USERNAME"];
                                sqlBackUpInfo.pswd = session["SOURCE_DATABASE_PASSWORD"];
                                sqlBackUpInfo.useDefaultBackupLocation = session["DATABASE_BACKUP_DIRECTORY"].Equals("") ? true : false;

                                // No message box follows this backup; its result, success or
                                // failure, becomes the action's result.
                                result = BackupDatabaseExtn(session, sqlBackUpInfo);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions from VerifyPathIsAccessible or from the session reads also end here.
                result = UpdateLog(session, methodName, MessageType.ErrorMsg, ex);
            }


            UpdateLog(session, methodName, MessageType.CustomActionEnd);
            return result;
        }

        /// <summary>
        /// A failed backup returns the error dialog's result, and DATABASE_BACKUP_FILE_PATH is set
        /// only when the backup worked.
        /// </summary>
        static ActionResult BackupDatabaseExtn(Session session, SQLBackup sqlBackUpInfo)
        {
            ActionResult result = ActionResult.Success;
            string methodName = "BackupDatabaseExtn";

            UpdateLog(session, methodName, MessageType.CustomActionStart);
            try
            {

                // A location of "\\" is passed when the default is wanted, and the stored
                // procedure is left to resolve it.
                string backupLocation = "\\";
                // The timestamp in the name keeps repeated runs from colliding, for example
                // "EIO_20240101093000.bak".
                string backupFile = $"{sqlBackUpInfo.databaseName}_{DateTime.Now.ToString("yyyyMMddHHmmss")}.bak";
                // For a custom location FixPath supplies the trailing separator, so "D:\Backups"
                // and a database named EIO give "D:\Backups\EIO_<timestamp>.bak".
                if (!sqlBackUpInfo.useDefaultBackupLocation)
                {
                    backupLocation = session["DATABASE_BACKUP_DIRECTORY"];
                    backupLocation = Helper.FixPath(backupLocation);
                }
                // With the default location this is only a placeholder, "\" plus the file name,
                // and it is replaced once the backup succeeds.
                sqlBackUpInfo.backupFilePath = backupLocation + backupFile;

                // The helper is created from sqlBackUpInfo rather than from session properties, so
                // it carries the caller's choice of target or SOURCE_ database.
                var helper = GetHelperInstance(session, sqlBackUpInfo);

                helper.StatusMessage(string.Format("Taking backup of {0} Database from SQL Server {1}", sqlBackUpInfo.databaseName, sqlBackUpInfo.serverName));

                // A missing database is a failure here, not a skip; an upgrade whose
                // SOURCE_DATABASE_NAME matches nothing fails the action.
                if (helper.IsDatabaseExists())
                {
                    // Single quotes are doubled so the names can sit inside the SQL string
                    // literals.
                    string sqlStatement = string.Format(" EXEC [dbo].[BackupDatabase] @DatabaseName = '{0}', @BackupLocation = '{1}', @BackupName = '{2}'; ",
                        (sqlBackUpInfo.databaseName ?? string.Empty).Replace("'", "''"),
                        (backupLocation ?? string.Empty).Replace("'", "''"),
                        backupFile.Replace("'", "''"));

                    // When this returns false, the helper's ErrorMessage and Exception go to
                    // UpdateLog, whose result is returned.
                    if (helper.BackupDatabase(sqlStatement))
                    {
                        if (sqlBackUpInfo.useDefaultBackupLocation)
                        {
                            // The procedure wrote the file to the server's backup folder.
                            sqlBackUpInfo.backupFilePath = Helper.FixPath(helper.BackupFileDir) + backupFile;
                        }
                        // The path reaches the session only on success; the message boxes in
                        // BackupDatabase and the RestoreDatabaseFromBackup action read it from
                        // there.
                        session["DATABASE_BACKUP_FILE_PATH"] = sqlBackUpInfo.backupFilePath;
                    }
                    else
                    {
                        result = UpdateLog(session, methodName, MessageType.ErrorMsg, helper.ErrorMessage, helper.Exception);
                    }
                }
                else
                {
                    result = UpdateLog(session, methodName, MessageType.ErrorMsg, "Database does not exist");
                }

            }
            catch (Exception ex)
            {
                result = UpdateLog(session, methodName, MessageType.ErrorMsg, ex);
            }

            UpdateLog(session, methodName, MessageType.CustomActionEnd);
            return result;
        }

        /// <summary>
        /// Creates the configured database when it is absent and leaves an existing one in place.
        /// Nothing runs unless InstallValidate succeeds first.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateDatabase(Session session)
        {
            ActionResult result = ActionResult.Success;
            // Nothing is created unless InstallValidate succeeds; on failure its result is
            // returned without logging the start or end.
            result = InstallValidate(session, true);
            if (result.Equals(ActionResult.Success))
            {
                string methodName = "CreateDatabase";

                UpdateLog(session, methodName, MessageType.CustomActionStart);

                // An empty USE_WINDOWS_AUTH means false. Any other value must parse as true or
                // false, or Convert.ToBoolean throws, and this method has no try block to catch
                // it.
                bool blnUseWinAuthentication = (!string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]));

                // The final argument carries the backup file path in RestoreDatabaseFromBackup;
                // creating a database passes an empty string there.
                var helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], blnUseWinAuthentication, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);

                if (!helper.IsDatabaseExists())
                {
                    if (!helper.CreateDatabase())
                    {
                        // The helper reports failure through its return value, and its
                        // ErrorMessage and Exception are logged.
                        result = UpdateLog(session, methodName, MessageType.ErrorMsg, helper.ErrorMessage, helper.Exception);
                    }
                }
                else
                {
                    // An existing database is logged but not treated as an error, so the install
                    // continues with it.
                    UpdateLog(session, methodName, MessageType.SkipErrorMsg, $@"Database already exists!{Environment.NewLine}{helper.ErrorMessage}");
                }

                UpdateLog(session, methodName, MessageType.CustomActionEnd);
            }
            return result;
        }

        /// <summary>
        /// Drops the configured database if it is present. A missing database is only logged, and a
        /// failed drop returns whatever UpdateLog gives for SkipErrorMsg.
        /// </summary>
        [CustomAction]
        public static ActionResult DropDatabase(Session session)
        {
            ActionResult result = ActionResult.Success;
            string methodName = "DropDatabase";

            UpdateLog(session, methodName, MessageType.CustomActionStart);

            // USE_WINDOWS_AUTH is parsed as in CreateDatabase, and with no try block here an
            // exception from the parse or the helper leaves the action.
            bool blnUseWinAuthentication = (!string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]));

            var helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], blnUseWinAuthentication, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);

            if (!helper.IsDatabaseExists())
            {
                UpdateLog(session, methodName, MessageType.SkipErrorMsg, "Skipping Database drop. Database does not exists");
            }
            else
            {
                if (!helper.DropDatabase())
                {
                    // A failed drop is logged with SkipErrorMsg.
                    result = UpdateLog(session, methodName, MessageType.SkipErrorMsg, helper.ErrorMessage, helper.Exception);
                }
            }

            UpdateLog(session, methodName, MessageType.CustomActionEnd);
            return result;
        }

        /// <summary>
        /// Runs the whole file named by SQL_SCRIPT_FILE as one script text against the configured
        /// database.
        /// </summary>
        [CustomAction]
        public static ActionResult ExecuteDatabaseScript(Session session)
        {
            ActionResult result = ActionResult.Success;
            string methodName = "ExecuteDatabaseScript";

            UpdateLog(session, methodName, MessageType.CustomActionStart);

            try
            {
                bool blnUseWinAuthentication = (!string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]));

                var helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], blnUseWinAuthentication, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);

                helper.StatusMessage("Executing database upgrade script");

                // The file is read in one piece. A missing or unreadable file throws and is
                // reported through the same ErrorMsgWithIgnore path as a failed script.
                string strScript = System.IO.File.ReadAllText(session["SQL_SCRIPT_FILE"]);
                if (!helper.ExecuteDatabaseScript(strScript))
                {
                    // ErrorMsgWithIgnore lets the user ignore a failed script according to
                    // UpdateLog.
                    result = UpdateLog(session, methodName, MessageType.ErrorMsgWithIgnore, helper.ErrorMessage, helper.Exception);
                }
            }
            catch (Exception ex)
            {
                result = UpdateLog(session, methodName, MessageType.ErrorMsgWithIgnore, ex);
            }

            UpdateLog(session, methodName, MessageType.CustomActionEnd);
            return result;
        }
        /// <summary>
        /// Executes the validation service return script
        /// </summary>
        [CustomAction]
        public static ActionResult ExecuteValidationServiceReturnScript(Session session)
        {
            ActionResult result = ActionResult.Success;
            string methodName = "ExecuteValidationServiceReturnScript";

            UpdateLog(session, methodName, MessageType.CustomActionStart);

            try
            {
                bool blnUseWinAuthentication = (!string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]));

                var helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], blnUseWinAuthentication, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);

                helper.StatusMessage("Executing validation service return script");

                // The flow is the same as ExecuteDatabaseScript; only the script path comes from
                // VALIDATION_SERVICE_RETURN_SCRIPT.
                string strScript = System.IO.File.ReadAllText(session["VALIDATION_SERVICE_RETURN_SCRIPT"]);
                if (!helper.ExecuteDatabaseScript(strScript))
                {
                    result = UpdateLog(session, methodName, MessageType.ErrorMsgWithIgnore, helper.ErrorMessage, helper.Exception);
                }
            }
            catch (Exception ex)
            {
                result = UpdateLog(session, methodName, MessageType.ErrorMsgWithIgnore, ex);
            }

            UpdateLog(session, methodName, MessageType.CustomActionEnd);
            return result;
        }

        /// <summary>
        /// Records in DATABASE_ALREADY_EXISTS whether the target database is present. The action
        /// returns Success whenever it returns, so callers read the property rather than the
        /// result.
        /// </summary>
        [CustomAction]
        public static ActionResult IsDatabaseExists(Session session)
        {
            ActionResult result = ActionResult.Success;
            string methodName = "IsDatabaseExists";

            UpdateLog(session, methodName, MessageType.CustomActionStart);

            // The flag is reset first so a failed check never leaves an earlier TRUE behind.
            session["DATABASE_ALREADY_EXISTS"] = FALSE;

            // There is no try block here, so a bad USE_WINDOWS_AUTH value or a helper exception
            // leaves the action without the end log entry.
            bool blnUseWinAuthentication = (!string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]));
            Helper helper = null;
            // On an upgrade the check targets the existing install's database through the EXIST_
            // properties.
            if (session["IS_UPGRADE"].Equals(TRUE))
            {
                helper = GetHelperInstance(session, session["EXIST_SQL_SERVER_NAME"], blnUseWinAuthentication, session["EXIST_DATABASE_USERNAME"], session["EXIST_DATABASE_PASSWORD"], session["EXIST_DATABASE_NAME"], string.Empty);
            }
            else
            {
                helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], blnUseWinAuthentication, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], string.Empty);
            }

            if (helper.IsDatabaseExists())
            {
                session["DATABASE_ALREADY_EXISTS"] = TRUE;
            }
            else
            {
                // This repeats the reset above, and a missing database is logged as a skip rather
                // than an error.
                session["DATABASE_ALREADY_EXISTS"] = FALSE;
                UpdateLog(session, methodName, MessageType.SkipErrorMsg, $@"Database not found!{Environment.NewLine}{helper.ErrorMessage}");
            }
            UpdateLog(session, methodName, MessageType.CustomActionEnd);
            return result;
        }

        /// <summary>
        /// Restores the configured database from DATABASE_BACKUP_FILE_PATH, the file that
        /// BackupDatabaseExtn records, and runs only after InstallValidate succeeds.
        /// </summary>
        [CustomAction]
        public static ActionResult RestoreDatabaseFromBackup(Session session)
        {
            ActionResult result = ActionResult.Success;
            result = InstallValidate(session, true);

            if (result.Equals(ActionResult.Success))
            {
                string methodName = "RestoreDatabaseFromBackup";

                UpdateLog(session, methodName, MessageType.CustomActionStart);

                bool blnUseWinAuthentication = (!string.IsNullOrEmpty(session["USE_WINDOWS_AUTH"]) && Convert.ToBoolean(session["USE_WINDOWS_AUTH"]));

                // The backup path is handed to the helper here because RestoreDatabase below takes
                // no arguments.
                var helper = GetHelperInstance(session, session["SQL_SERVER_NAME"], blnUseWinAuthentication, session["DATABASE_USERNAME"], session["DATABASE_PASSWORD"], session["DATABASE_NAME"], session["DATABASE_BACKUP_FILE_PATH"]);

                // An empty path and a missing file are reported separately, and each is a failure
                // that stops the restore.
                if (!string.IsNullOrEmpty(session["DATABASE_BACKUP_FILE_PATH"]))
                {
                    // The existence check runs on the machine running the installer.
                    if (File.Exists(session["DATABASE_BACKUP_FILE_PATH"]))
                    {
                        if (!helper.RestoreDatabase())
                        {
                            result = UpdateLog(session, methodName, MessageType.ErrorMsg, helper.ErrorMessage, helper.Exception);
                        }
                    }
                    else
                    {
                        result = UpdateLog(session, methodName, MessageType.ErrorMsg, "Backup file does not exists");
                    }
                }
                else
                {
                    result = UpdateLog(session, methodName, MessageType.ErrorMsg, "Backup file path is not valid");
                }

                UpdateLog(session, methodName, MessageType.CustomActionEnd);
            }

            return result;
        }

        /// <summary>
        /// Reads the SQLConnection app setting from the installed web.config into
        /// SQL_SERVER_CONNECTION_STRING, and returns Success only when that entry is found.
        /// </summary>
        public static ActionResult GetConnectionString(Session session)
        {
            // NotExecuted stays the result unless an SQLConnection entry is found; the session
            // value is reset to "{}" first so a stale string is never reused.
            ActionResult result = ActionResult.NotExecuted;
            string methodName = "GetConnectionString";

            UpdateLog(session, methodName, MessageType.CustomActionStart);

            string strConnectionString = string.Empty;
            string configFilePath = string.Empty;
            session["SQL_SERVER_CONNECTION_STRING"] = "{}";
            try
            {
                // When EIOBOARD holds the "{}" marker the lookup is skipped, leaving the result
                // NotExecuted and the property at "{}".
                if (!session["EIOBOARD"].Equals("{}"))
                {
                    // No separator is added, so EIOBOARD is expected to end with a backslash here.
                    configFilePath = session["EIOBOARD"] + "web.config";

                    var helper = GetHelperInstance(session);
                    helper.StatusMessage("Locating Web Config");
                    string strAppSettingNodePath = @"configuration/appSettings/add";
                    // A missing web.config also leaves NotExecuted and the "{}" marker.
                    if (File.Exists(configFilePath))
                    {
                        helper.StatusMessage("Retrieving Connection String from Web Config");
                        XmlDocument doc = new XmlDocument();
                        doc.Load(configFilePath);
                        var xmlEnumerator = doc.SelectNodes(strAppSettingNodePath).GetEnumerator();
                        while (xmlEnumerator.MoveNext())
                        {
                            // The first SQLConnection entry wins; its value goes into both the
                            // local variable and the session property.
                            if ((xmlEnumerator.Current as XmlNode).Attributes["key"].Value == "SQLConnection")
                            {
                                strConnectionString = session["SQL_SERVER_CONNECTION_STRING"] = (xmlEnumerator.Current as XmlNode).Attributes["value"].Value.ToString();
                                result = ActionResult.Success;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A load or parse failure is only logged as a skip, and the result stays
                // NotExecuted.
                UpdateLog(session, methodName, MessageType.SkipErrorMsg, ex);
            }

            UpdateLog(session, methodName, MessageType.CustomActionEnd);
            return result;
        }

        /// <summary>
        /// Rebuilds the connection string from the trimmed session values while keeping any other
        /// keys already in it.
        /// </summary>
        static void SetConnectionString(Session session)
        {
            // The trimmed values are written back to the session, so later actions see them
            // trimmed; the ?. operator keeps a null property null instead of throwing.
            session["SQL_SERVER_NAME"] = session["SQL_SERVER_NAME"]?.Trim();
            session["DATABASE_USERNAME"] = session["DATABASE_USERNAME"]?.Trim();
            session["DATABASE_PASSWORD"] = session["DATABASE_PASSWORD"]?.Trim();
            session["DATABASE_NAME"] = session["DATABASE_NAME"]?.Trim();

            // All four values must be non-empty, so a Windows-authentication setup with no
            // password is rejected here.
            if (!string.IsNullOrEmpty(session["SQL_SERVER_NAME"]) &&
                !string.IsNullOrEmpty(session["DATABASE_USERNAME"]) &&
                !string.IsNullOrEmpty(session["DATABASE_PASSWORD"]) &&
                !string.IsNullOrEmpty(session["DATABASE_NAME"]))
            {

                // keyValues holds the pairs parsed from the current connection string; when there
                // are none, the string is built from scratch in the else branch.
                var keyValues = GetConnectionStringKeysAndValues(session, session["SQL_SERVER_CONNECTION_STRING"], false);
                if (keyValues.Count > 0)
                {

                    // Both spellings of a key are updated when present, and the standard spelling
                    // is added only when neither exists.
                    if (keyValues.ContainsKey("Server") || keyValues.ContainsKey("Data Source"))
                    {
                        // Starting from "Server=old;Uid=sa", Server and Uid get the new values,
                        // while Password, Initial Catalog and Min Pool Size are added because no
                        // form of them exists.
                        if (keyValues.ContainsKey("Server")) keyValues["Server"] = session["SQL_SERVER_NAME"];
                        if (keyValues.ContainsKey("Data Source")) keyValues["Data Source"] = session["SQL_SERVER_NAME"];
                    }
                    else
                    {
                        keyValues.Add("Data Source", session["SQL_SERVER_NAME"]);
                    }

                    if (keyValues.ContainsKey("Uid") || keyValues.ContainsKey("User ID"))
                    {
                        if (keyValues.ContainsKey("Uid")) keyValues["Uid"] = session["DATABASE_USERNAME"];
                        if (keyValues.ContainsKey("User ID")) keyValues["User ID"] = session["DATABASE_USERNAME"];
                    }
                    else
                    {
                        keyValues.Add("User ID", session["DATABASE_USERNAME"]);
                    }

                    if (keyValues.ContainsKey("Pwd") || keyValues.ContainsKey("Password"))
                    {
                        if (keyValues.ContainsKey("Pwd")) keyValues["Pwd"] = session["DATABASE_PASSWORD"];
                        if (keyValues.ContainsKey("Password")) keyValues["Password"] = session["DATABASE_PASSWORD"];
                    }
                    else
                    {
                        keyValues.Add("Password", session["DATABASE_PASSWORD"]);
                    }

                    if (keyValues.ContainsKey("Database") || keyValues.ContainsKey("Initial Catalog"))
                    {
                        if (keyValues.ContainsKey("Database")) keyValues["Database"] = session["DATABASE_NAME"];
                        if (keyValues.ContainsKey("Initial Catalog")) keyValues["Initial Catalog"] = session["DATABASE_NAME"];
                    }
                    else
                    {
                        keyValues.Add("Initial Catalog", session["DATABASE_NAME"]);
                    }

                    // A pool size already in the string is kept; 7 is only the default added when
                    // none is present.
                    if (!keyValues.ContainsKey("Min Pool Size"))
                    {
                        keyValues.Add("Min Pool Size", "7");
                    }

                    // Keys are joined as key=value with ";", so values that themselves contain ";"
                    // or "=" are written unquoted.
                    session["SQL_SERVER_CONNECTION_STRING"] = string.Join(";", keyValues.Select(kv => string.Format("{0}={1}", kv.Key, kv.Value != null ? kv.Value : string.Empty)));
                }
                else
                {
                    // With no existing entries, the string is built from the four values plus Min
                    // Pool Size=7.
                    session["SQL_SERVER_CONNECTION_STRING"] = $@"Data Source={session["SQL_SERVER_NAME"]};User ID={session["DATABASE_USERNAME"]};Password={session["DATABASE_PASSWORD"]};Initial Catalog={session["DATABASE_NAME"]};Min Pool Size=7";
                }

            }
            else
            {
                // On this path nothing is rebuilt, so SQL_SERVER_CONNECTION_STRING keeps whatever
                // value it had before.
                UpdateLog(session, "SetConnectionString", MessageType.ErrorMsg, "Unable to set Connection String. Reason: Invalid SQL_SERVER_NAME or DATABASE_USERNAME or DATABASE_PASSWORD or DATABASE_NAME");
            }
        }

        /// <summary>
        ///  Get the keyValue pair from connectionstring
        /// </summary>
        static Dictionary<string, string> GetConnectionStringKeysAndValues(Session session, string connectionstring)
        {
            // Passes true as the third argument, where SetConnectionString passes false.
            return GetConnectionStringKeysAndValues(session, connectionstring, true);
        }
    }
}
