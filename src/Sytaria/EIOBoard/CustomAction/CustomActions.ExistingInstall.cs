/*
 * Inspects an existing installation during setup and records what it finds in installer session
 * properties, using "{}" as the marker for a value that is not set. LocateWebSite scans the IIS
 * sites for an application whose path contains "/WebService", works out the site kind, physical
 * path and bindings, then calls isValidInstall. That method runs a chain of checks (web.config,
 * connection string, SQL Server reachable, database found, installation key) and sets an IS_* flag
 * as each one passes. RetrieveOldEIOBoardInstallInfo finds older product versions through WMI, and
 * ResetAllValues restores the defaults these checks compare against. The remaining custom actions
 * check the SQL media path length, uninstall the old product and old SQL Server, and report the
 * install status to a remote service.
 */
namespace Sytaria.EIOBoard.CustomAction
{
    using System;
    using System.Text;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using Microsoft.Deployment.WindowsInstaller;
    using System.ServiceProcess;
    using Microsoft.Win32;
    using System.IO;
    using Microsoft.Web.Administration;
    using System.Security.Cryptography.X509Certificates;
    using System.Linq;
    using System.Windows.Forms;

    public partial class CustomActions
    {
        #region Custom Actions

        /// <summary>
        /// Runs the checks in a fixed order, each only if the one before it passed, and sets
        /// IS_SITE_EXISTS, IS_SITE_VALID, IS_CONSTR_VALID, IS_SQL_SERVER_RUNNING and IS_DB_VALID to
        /// TRUE one by one. Flags already set are left as they are when a later step fails, so
        /// callers can see how far the chain got. The result is true once the database is located,
        /// whatever the installation key check returns.
        /// </summary>
        public static bool isValidInstall(Session session)
        {
            const string methodName = "isValidInstall";
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionStart);
            bool retVal = false;
            bool validKey = false;
            try
            {
                // EIOBOARD holds the install folder; "{}" means no location is known, and the
                // whole chain is skipped.
                string existingLocation = session["EIOBOARD"];

                // The fixed path is joined to "web.config" by plain string concatenation, so the
                // folder string must end in a separator for the file test to find the file.
                if (!existingLocation.Equals("{}") && File.Exists(Helper.FixWebSitePath(existingLocation) + "web.config"))
                {
                    session["IS_SITE_EXISTS"] = TRUE;
                    if (GetConnectionString(session).Equals(ActionResult.Success))
                    {
                        // The "{}" default is overwritten at once by the property that
                        // GetConnectionString has just reported success for; the "{}" test below
                        // still catches the case where no string was stored.
                        string connectionString = "{}";
                        session["IS_SITE_VALID"] = TRUE;
                        connectionString = session["SQL_SERVER_CONNECTION_STRING"];

                        if (!connectionString.Equals("{}") && isValidConnectionString(session, connectionString))
                        {
                            session["IS_CONSTR_VALID"] = TRUE;
                            Helper helper = GetHelperInstance(session, connectionString);

                            // The remote flag read on the next line is consulted only after
                            // isRemoteSQLInstance has succeeded.
                            if (isRemoteSQLInstance(session, helper).Equals(ActionResult.Success))
                            {
                                helper.StatusMessage("Attempting to check SQL Server is running on this server");
                                // For a remote SQL instance, the test skips the check that a SQL
                                // service is running on this machine, because that service would
                                // not be local.
                                helper.SkipSQLServiceRunningCheck = (session["IS_REMOTE_SQL_INSTANCE"].Equals(TRUE));
                                if (helper.TestConnection())
                                {
                                    session["IS_SQL_SERVER_RUNNING"] = TRUE;
                                    session["EXIST_SQL_SERVER_SERVICE_NAME"] = helper.SQLService;
                                    // LocateDB copies the server, database and credential details
                                    // into the session when it succeeds, which the key checks
                                    // below may read.
                                    if (LocateDB(session, connectionString).Equals(ActionResult.Success))
                                    {
                                        session["IS_DB_VALID"] = TRUE;
                                        // Success is fixed here, before the key is looked at, so a
                                        // missing or invalid key does not make the install check
                                        // fail.
                                        retVal = true;
                                        // An existing key is verified first. If none was entered,
                                        // or it fails, FindInstallKey tries to find one and the
                                        // verification is repeated.
                                        if (!session["INSTALLATION_KEY"].Equals(""))
                                        {
                                            validKey = VerifyInstallationKey(session).Equals(ActionResult.Success);
                                        }
                                        if (!validKey)
                                        {
                                            if (FindInstallKey(session).Equals(ActionResult.Success))
                                            {
                                                validKey = VerifyInstallationKey(session).Equals(ActionResult.Success);
                                            }
                                        }
                                        // Both the verify result and the PASSED marker in
                                        // INSTALLATION_KEY_VERIFIED are required before the
                                        // validation script is generated.
                                        if (validKey && session["INSTALLATION_KEY_VERIFIED"].Equals(PASSED))
                                        {
                                            GenerateValidationServiceReturnSqlScript(session);
                                        }
                                    }
                                    else
                                    {
                                        // Exposes the helper's error text to the retry dialog when
                                        // the database could not be located.
                                        session["RETRY_MSG"] = helper.ErrorMessage;
                                    }
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception, the result is taken from the logging call: true unless
                // UpdateLog reports Failure.
                retVal = !UpdateLog(session, methodName, HelperLibrary.MessageType.ErrorMsg, ex).Equals(ActionResult.Failure);
            }
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionEnd);
            return retVal;
        }

        public static bool isValidVersion(string strVersion, out Version version)
        {
            Version curVersion = new Version(0, 0, 0, 0);
            version = curVersion;
            if (!strVersion.Equals("0"))
            {
                if (Version.TryParse(strVersion, out curVersion))
                {
                    version = curVersion;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wraps the long-path report in an Exception. The outer message explains the 133-character
        /// limit and how to shorten the path, and the inner exception carries msg, which is the
        /// detailed report built by isValidSQLMediaPath.
        /// </summary>
        public static Exception GetLongPathException(string sqlVersion, string msg)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(string.Format("SQL Server {0} Installation media path check failed because total length of path on a network share or in a custom folder exceeds 133 characters.", sqlVersion));
            sb.AppendLine("To correct this issue, shorten the path name to the SQL Server setup.exe file.");
            sb.AppendLine("Please refer the following link, https://www.support.example/knowledge-base/sql-server-express-fails-to-install-during-on-premise-installation-how-to-troubleshoot-and-available-options");

            return new Exception(sb.ToString(), new Exception(msg));
        }

        /// <summary>
        /// Returns the TRUE constant when the SQL Server setup path is short enough. Otherwise it
        /// returns a multi-line report, and IS_VALID_SQL_MEDIA_PATH tells callers which case
        /// happened.
        /// </summary>
        public static string isValidSQLMediaPath(Session session)
        {
            // The chained assignment sets the session property and the return value to TRUE in one
            // step. Both change only if the length check fails.
            string retVal = session["IS_VALID_SQL_MEDIA_PATH"] = TRUE;
            string OSArchitecture = GetOSProperty("OSArchitecture");

            // The media path is built under the system drive root, for example
            // C:\Sytaria\prereqs\..., so its length depends on the drive letter and the folder
            // names below.
            var installerPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Sytaria\\prereqs");
            // Only version numbers 12 and 14 add a setup.exe path. For any other version,
            // installerPath stays the bare prereqs folder, which is far under the limit, so the
            // check passes.
            switch (GetSQLVersionNo(session["SQL_SERVER_VERSION"]).ToString())
            {
                case "12":
                    // Any architecture string containing "86" or "32", such as "32-bit", selects
                    // the x86 media; "64-bit" contains neither and takes the x64 path. With root
                    // C:\, the x64 path is
                    // C:\Sytaria\prereqs\SQLServerExpress2\SQLEXPR_x64_ENU\Setup.exe, which is 62
                    // characters.
                    if (OSArchitecture.ToUpper().Contains("86") || OSArchitecture.ToUpper().Contains("32")) // 32-bit
                    {
                        installerPath = Path.Combine(installerPath, "SQLServerExpress2_2\\SQLEXPR_x86_ENU\\Setup.exe");
                    }
                    else
                    {
                        installerPath = Path.Combine(installerPath, "SQLServerExpress2\\SQLEXPR_x64_ENU\\Setup.exe");
                    }
                    break;
                case "14":
                    installerPath = Path.Combine(installerPath, "SQLServerExpress2_1\\SQLEXPR_2017_x64_ENU\\Setup.exe");
                    break;
            }

            // Above 133 characters, the flag becomes FALSE and the return value is replaced with a
            // report showing the path and its length.
            if (installerPath.Length > 133)
            {
                session["IS_VALID_SQL_MEDIA_PATH"] = FALSE;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("Global Rule: Long path names to files on SQL Server installation media");
                sb.AppendLine($"Installer Path: {installerPath}");
                sb.AppendLine($"Length: {installerPath.Length.ToString()} characters");
                sb.AppendLine("Status: failed");
                retVal = sb.ToString();
            }

            return retVal;
        }


        /// <summary>
        /// Logs the long-path problem without aborting and always returns Success. Later steps must
        /// read IS_VALID_SQL_MEDIA_PATH, which isValidSQLMediaPath set, to learn the outcome.
        /// </summary>
        [CustomAction]
        public static ActionResult IsValidSQLMediaPath(Session session)
        {
            const string methodName = "IsValidSQLMediaPath";
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionStart);

            string longPathMsg = isValidSQLMediaPath(session);

            // The helper returns either the TRUE constant or the report text, so any value other
            // than TRUE means the path was too long.
            if (!longPathMsg.Equals(TRUE))
            {
                UpdateLog(session, methodName, HelperLibrary.MessageType.ErrorMsgWithNoAction, GetLongPathException(session["SQL_SERVER_VERSION"], longPathMsg));
            }

            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionEnd);
            return ActionResult.Success;
        }

        /// <summary>
        /// Checks through a helper built from strCon whether the database exists. On success it
        /// copies the server, database and login details into three sets of session properties and
        /// decides whether the current SQL Server is kept. On failure it logs with SkipErrorMsg and
        /// returns Failure instead of throwing.
        /// </summary>
        public static ActionResult LocateDB(Session session, string strCon)
        {
            ActionResult retVal = ActionResult.NotExecuted;
            const string methodName = "LocateDB";
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                Helper helper = GetHelperInstance(session, strCon);
                helper.StatusMessage("Attempting to locate the database using the connection string from web.config");
                if (helper.IsDatabaseExists())
                {
                    // Each chained assignment gives the same value to the SOURCE_, EXIST_ and
                    // plain properties. Collation, version, platform, service account and instance
                    // below go only into the SOURCE_ and EXIST_ sets.
                    session["SOURCE_SQL_SERVER_NAME"] = session["EXIST_SQL_SERVER_NAME"] = session["SQL_SERVER_NAME"] = helper.Server;
                    session["SOURCE_DATABASE_NAME"] = session["EXIST_DATABASE_NAME"] = session["DATABASE_NAME"] = helper.Database;
                    session["SOURCE_DATABASE_USERNAME"] = session["EXIST_DATABASE_USERNAME"] = session["DATABASE_USERNAME"] = helper.Username;
                    session["SOURCE_DATABASE_PASSWORD"] = session["EXIST_DATABASE_PASSWORD"] = session["DATABASE_PASSWORD"] = helper.Password;
                    session["SOURCE_SQL_SERVER_COLLATION"] = session["EXIST_SQL_SERVER_COLLATION"] = helper.SQLCollation;
                    session["SOURCE_SQL_SERVER_VERSION"] = session["EXIST_SQL_SERVER_VERSION"] = helper.SQLVersion;
                    session["SOURCE_SQL_SERVER_PLATFORM"] = session["EXIST_SQL_SERVER_PLATFORM"] = helper.SQLPlatform;
                    session["SOURCE_SQL_SERVER_SERVICE_ACCOUNT"] = session["EXIST_SQL_SERVER_SERVICE_ACCOUNT"] = helper.SQLServiceAccount;
                    session["SOURCE_SQL_SERVER_INSTANCE"] = session["EXIST_SQL_SERVER_INSTANCE"] = helper.SQLInstance;
                    session["USE_WINDOWS_AUTH"] = "false";
                    // Success is set before the version decision, so the outcome of
                    // RemoveOldSQLInstance does not change the result.
                    retVal = ActionResult.Success;

                    // On an older SQL Server, the old instance is handed to RemoveOldSQLInstance.
                    // On the latest version, the database is marked as existing and the UI option
                    // to use the existing server is preselected.
                    if (!isLatestSQLVersion(session))
                    {
                        RemoveOldSQLInstance(session);
                    }
                    else
                    {
                        session["DATABASE_ALREADY_EXISTS"] = TRUE;
                        session["UPGRADE_SQLSERVER"] = "rdoUseExistingSQLServer";
                    }
                }
                else
                {
                    retVal = ActionResult.Failure;
                    // Logs the helper's exception when it has one, otherwise its error text.
                    if (helper.Exception != null)
                    {
                        UpdateLog(session, methodName, HelperLibrary.MessageType.SkipErrorMsg, helper.Exception);
                    }
                    else
                    {
                        UpdateLog(session, methodName, HelperLibrary.MessageType.SkipErrorMsg, helper.ErrorMessage);
                    }
                }
            }
            catch (Exception e)
            {
                retVal = ActionResult.Failure;
                UpdateLog(session, methodName, HelperLibrary.MessageType.SkipErrorMsg, e);
            }
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionEnd);
            return retVal;
        }

        /// <summary>
        /// Walks every IIS site and application via ServerManager to find one whose path contains
        /// "/WebService". It records the site name, physical path and kind ("virtDir", "new" or
        /// "existing"), plus the HTTP and HTTPS binding strings of that site. A later match
        /// overwrites an earlier one, except that scanning stops after a site classified "new". If
        /// isValidInstall then accepts the location, the site choice and bindings are written to
        /// the session for the UI. The collected log text is always written, even on an exception.
        /// </summary>
        public static ActionResult LocateWebSite(Session session)
        {
            ActionResult retVal = ActionResult.Success;
            const string methodName = "LocateWebSite";
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionStart);
            StringBuilder log = new StringBuilder();
            try
            {
                Helper helper = GetHelperInstance(session);
                helper.StatusMessage("Attempting to locate the website");
                // The location a default install would use: APPDIR followed by
                // EIOBoard\WebService\. It is compared with the site path below to tell a "new"
                // site from an "existing" one.
                string defaultWebAppPath = Helper.FixWebSitePath(session["APPDIR"]) + "EIOBoard\\WebService\\";
                string webSiteType = string.Empty;
                string webSite = string.Empty;
                string virtDir = string.Empty;
                string siteLocation = string.Empty;
                string httpBindInfo = string.Empty;
                string httpsBindInfo = string.Empty;
                string appPathPrefix = string.Empty;

                log.AppendLine("defaultWebAppPath :" + defaultWebAppPath);
                // The using block disposes the ServerManager after the scan; nothing is committed,
                // because the configuration is only read.
                using (ServerManager serverManager = new ServerManager())
                {
                    foreach (Site site in serverManager.Sites)
                    {
                        log.AppendLine("Site :" + site.Name);

                        foreach (Microsoft.Web.Administration.Application app in site.Applications)
                        {
                            log.AppendLine("\tApp Path: " + app.Path);

                            // Contains matches "/WebService" anywhere in the application path, not
                            // only at its end.
                            if (app.Path.Contains("/WebService"))
                            {
                                foreach (VirtualDirectory virtualDirectory in app.VirtualDirectories)
                                {
                                    log.AppendLine("\t\tVirtual Phy Path: " + virtualDirectory.PhysicalPath);

                                    // For each virtual directory, the site name and location are
                                    // overwritten, so the last directory of the last matching
                                    // application wins.
                                    webSite = site.Name;
                                    siteLocation = Helper.FixWebSitePath(virtualDirectory.PhysicalPath);
                                    // For an app path such as "/EIOBoard/WebService", appPathPrefix is
                                    // "/EIOBoard" and the virtual directory name becomes
                                    // "EIOBoard".
                                    appPathPrefix = app.Path.Substring(0, app.Path.IndexOf("/WebService"));

                                    if (!string.IsNullOrEmpty(appPathPrefix))
                                    {
                                        log.AppendLine("\t\tVirtual Directory: " + appPathPrefix);
                                        webSiteType = "virtDir";
                                        // Substring(1) drops the leading slash from the prefix.
                                        virtDir = appPathPrefix.Substring(1);
                                    }
                                    else
                                    {
                                        // An application at the site root is "new" when its path
                                        // equals the default path. The second test also accepts a
                                        // path made only of the default path minus its first
                                        // character, for example ":\App\EIOBoard\WebService\"
                                        // against "C:\App\EIOBoard\WebService\". Any other
                                        // root-level location is "existing".
                                        if (defaultWebAppPath.Equals(siteLocation) || (siteLocation.Replace(defaultWebAppPath.Substring(1), string.Empty).Length).Equals(0))
                                        {
                                            webSiteType = "new";
                                        }
                                        else
                                        {
                                            webSiteType = "existing";
                                        }
                                    }
                                }
                            }
                        }

                        // The bindings are read only from the matching site, so after the loop they
                        // hold the values of the site in webSite.
                        if (site.Name.Equals(webSite))
                        {
                            foreach (Microsoft.Web.Administration.Binding binding in site.Bindings)
                            {
                                if (binding.Protocol.Equals("http"))
                                {
                                    httpBindInfo = binding.BindingInformation;
                                    log.AppendLine("\\tBind Info: (HTTP)" + binding.BindingInformation);
                                }
                                else if (binding.Protocol.Equals("https"))
                                {
                                    httpsBindInfo = binding.BindingInformation;
                                    log.AppendLine("\\tBind Info: (HTTPS)" + binding.BindingInformation);
                                }
                            }
                        }

                        // Stops scanning further sites, so the values of the "new" site are the
                        // ones kept. Its WebSiteType line is therefore not logged.
                        if (webSiteType == "new")
                        {
                            break;
                        }

                        log.AppendLine("\t\tWebSiteType: " + webSiteType);
                    }
                }

                // Requires a classified site with a non-empty location; otherwise the session is
                // left unchanged and the result stays Success.
                if (!webSiteType.Equals(string.Empty) && !string.IsNullOrEmpty(siteLocation) && siteLocation.Length > 0)
                {
                    // Turns the WebService folder into the site root, for example
                    // D:\Sites\EIOBoard\WebService\ becomes D:\Sites\EIOBoard\.
                    siteLocation = siteLocation.Replace("\\WebService\\", "\\");
                    log.AppendLine("\t\ttSitePhysicalPath: " + siteLocation);
                    session["SITE_PATH"] = siteLocation;

                    // Only an "existing" site redirects EIOBOARD, so isValidInstall looks for
                    // web.config there. For "new" and "virtDir", EIOBOARD keeps its earlier value,
                    // such as the APPDIR-based default from ResetAllValues.
                    if (webSiteType.Equals("existing"))
                    {
                        session["EIOBOARD"] = session["SITE_PATH"];
                    }

                    if (isValidInstall(session))
                    {
                        session["SITE_NAME"] = webSite;

                        // Each kind maps to a UI radio-button value and the property naming the
                        // site or virtual directory.
                        switch (webSiteType)
                        {
                            case "virtDir":
                                session["WEB_SITE_LOCATION"] = "rdoVirtualDirectory";
                                session["SELECTED_VIRTUAL_DIR_PARENT_WEBSITE"] = webSite;
                                session["VIRTUAL_DIR_NAME"] = virtDir;
                                break;
                            case "new":
                                session["WEB_SITE_LOCATION"] = "rdoNewWebSite";
                                session["NEW_WEBSITE_DESCRIPTION"] = webSite;
                                break;
                            case "existing":
                                session["WEB_SITE_LOCATION"] = "rdoExstingWebSite";
                                session["SELECTED_EXISTING_WEBSITE"] = webSite;
                                break;
                            default:
                                break;
                        }
                        // An empty string means no binding of that protocol was found; a real IIS
                        // binding string such as "*:80:" is longer than two characters.
                        if (httpBindInfo.Length > 2 || httpsBindInfo.Length > 2)
                        {
                            if (httpBindInfo.Length > 2)
                            {
                                string httpIpAddress = ExtractBindingInfo(httpBindInfo, "IPADDRESS");
                                if (!string.IsNullOrEmpty(httpIpAddress))
                                {
                                    session["IP_ADDRESS_HTTP"] = httpIpAddress;
                                }

                                string httpPort = ExtractBindingInfo(httpBindInfo, "PORT");
                                if (!string.IsNullOrEmpty(httpPort))
                                {
                                    session["TCP_PORT"] = httpPort;
                                }
                            }

                            if (httpsBindInfo.Length > 2)
                            {
                                // The HTTPS address is taken only when IP_ADDRESS is empty. After
                                // ResetAllValues it holds "*", so in that case the existing value
                                // is kept.
                                if (string.IsNullOrEmpty(session["IP_ADDRESS"]))
                                {
                                    string httpsIpAddress = ExtractBindingInfo(httpsBindInfo, "IPADDRESS");
                                    if (!string.IsNullOrEmpty(httpsIpAddress))
                                    {
                                        session["IP_ADDRESS"] = httpsIpAddress;
                                    }
                                }

                                string httpsPort = ExtractBindingInfo(httpsBindInfo, "PORT");
                                if (!string.IsNullOrEmpty(httpsPort))
                                {
                                    session["SSL_PORT"] = httpsPort;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The result of the action comes from the logging call for the caught exception.
                retVal = UpdateLog(session, methodName, HelperLibrary.MessageType.ErrorMsg, e);
            }
            finally
            {
                // Writes the collected scan log in finally, so the sites seen are recorded even
                // when the scan throws.
                UpdateLog(session, methodName, HelperLibrary.MessageType.LogInfo, log.ToString());
            }
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionEnd);
            return retVal;
        }

        /// <summary>
        /// Delegates to ResetAllValues, so both names give the same reset.
        /// </summary>
        public static void ReInitializeInstallInfo(Session session)
        {
            ResetAllValues(session);
        }

        /// <summary>
        /// Restores every install property to its default. "{}" marks unset values, which
        /// isValidInstall, LocateWebSite and RetrieveOldEIOBoardInstallInfo test against. The IS_*
        /// flags are set to FALSE here, and isValidInstall raises them one at a time.
        /// </summary>
        public static void ResetAllValues(Session session)
        {
            session["RETRY_MSG_HEADER"] = session["RETRY_MSG"] = "{}";
            // The default install folder is APPDIR followed by EIOBoard\; it is replaced only when
            // LocateWebSite finds an "existing" site.
            session["EIOBOARD"] = string.Format("{0}EIOBoard\\", Helper.FixPath(session["APPDIR"]));
            session["CAN_INSTALL_SQLSERVER"] = session["CAN_INSTALL_SSMS"] = "{}";
            session["INSTALLATION_KEY"] = "";
            session["ORGANIZATION_NAME"] = "";
            session["ORGANIZATION_SYS"] = "0";
            session["INSTALLATION_KEY_VERIFIED"] = FAILED;
            session["IS_DB_UPGRADE"] = session["USE_LATEST_SQL_INSTANCE"] = "{}";
            session["SQL_SERVER_NAME"] = "";
            session["DATABASE_NAME"] = "";
            session["DATABASE_USERNAME"] = "";
            session["DATABASE_PASSWORD"] = "";
            session["MIGRATE_DATABASE"] = "";
            session["DATABASE_BACKUP_FILE_PATH"] = "";
            session["USE_WINDOWS_AUTH"] = FALSE;
            session["DATABASE_ALREADY_EXISTS"] = FALSE;
            session["SQL_SERVER_CONNECTION_STRING"] = "{}";
            session["SOURCE_SQL_SERVER_NAME"] = session["EXIST_SQL_SERVER_NAME"] = "{}";
            session["SOURCE_DATABASE_NAME"] = session["EXIST_DATABASE_NAME"] = "{}";
            session["SOURCE_DATABASE_USERNAME"] = session["EXIST_DATABASE_USERNAME"] = "{}";
            session["SOURCE_DATABASE_PASSWORD"] = session["EXIST_DATABASE_PASSWORD"] = "{}";
            session["SOURCE_SQL_SERVER_PLATFORM"] = session["EXIST_SQL_SERVER_PLATFORM"] = "{}";
            session["SOURCE_SQL_SERVER_COLLATION"] = session["EXIST_SQL_SERVER_COLLATION"] = "{}";
            // "0" here is what isValidVersion treats as no version.
            session["SOURCE_SQL_SERVER_VERSION"] = session["EXIST_SQL_SERVER_VERSION"] = "0";
            session["SOURCE_SQL_SERVER_INSTANCE"] = session["EXIST_SQL_SERVER_INSTANCE"] = "{}";
            session["SOURCE_SQL_SERVER_SERVICE_ACCOUNT"] = session["EXIST_SQL_SERVER_SERVICE_ACCOUNT"] = "{}";
            session["EXIST_SQL_SERVER_SERVICE_NAME"] = "{}";
            session["REMOVE_SQL_INSTANCE"] = NO;
            session["WEB_SITE_LOCATION"] = "{}";
            session["SITE_NAME"] = "{}";
            session["SITE_PATH"] = "{}";
            session["SELECTED_VIRTUAL_DIR_PARENT_WEBSITE"] = "{}";
            session["SELECTED_EXISTING_WEBSITE"] = "{}";
            session["VIRTUAL_DIR_NAME"] = "EIOBoard";
            session["NEW_WEBSITE_DESCRIPTION"] = "EIOBoard";
            // "*" is the IIS wildcard for all unassigned addresses, which ALL_UNASSIGNED below
            // agrees with.
            session["IP_ADDRESS"] = "*";
            session["IP_ADDRESS_HTTP"] = "*";
            session["ALL_UNASSIGNED"] = TRUE;
            session["TCP_PORT"] = "801";
            session["SSL_PORT"] = "1";
            session["CERT_HASH"] = "";
            session["CERT_STORE"] = "";
            session["HOST_NAME"] = "";
            session["HOST_NAME_HTTP"] = "";
            session["HAS_VALID_CERTIFICATE"] = FALSE;
            session["IS_SITE_EXISTS"] = FALSE;
            session["IS_SITE_VALID"] = FALSE;
            session["IS_CONSTR_VALID"] = FALSE;
            session["IS_DB_VALID"] = FALSE;
            session["IS_SQL_SERVER_RUNNING"] = FALSE;
        }
        
        /// <summary>
        /// Searches the installed products through WMI for an older version, in order: the old
        /// product with a 7.x, 8.x or 9.x version; then the old product with any other version;
        /// then the other old product name with a version outside 7, 8 and 9. The later queries run
        /// only when the earlier ones find nothing. Afterwards it reads INSTALLED_LOCATION and
        /// LAST_INSTALLED_VERSION to set APPDIR and the upgrade flags. The registry export and
        /// import settings are always computed in finally.
        /// </summary>
        [CustomAction]
        public static ActionResult RetrieveOldEIOBoardInstallInfo(Session session)
        {
            ActionResult retVal = ActionResult.Success;
            const string methodName = "RetrieveOldEIOBoardInstallInfo";
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionStart);

            session["IS_SYTARIA_WORKPLACE_SERVER"] = FALSE;

            try
            {
                Helper helper = GetHelperInstance(session);
                helper.StatusMessage(string.Format("Looking for old version of {0}", OLD_PRODUCT_NAME));
                // LIKE '7%' matches any version string beginning with 7, such as "7.5.0". A "10.x"
                // version begins with 1 and so falls to the NOT query.
                string wqlQueryString = string.Format("SELECT * FROM Win32_Product WHERE Name = '{0}' AND (Version LIKE '7%' OR Version LIKE '8%' OR Version LIKE '9%')", OLD_PRODUCT_NAME);

                if (!CheckEIOBoardInstalled(session, wqlQueryString, true))
                {
                    wqlQueryString = string.Format("SELECT * FROM Win32_Product WHERE Name = '{0}' AND NOT (Version LIKE '7%' OR Version LIKE '8%' OR Version LIKE '9%')", OLD_PRODUCT_NAME);

                    if (!CheckEIOBoardInstalled(session, wqlQueryString, true))
                    {
                        helper.StatusMessage(string.Format("Looking for old version of {0}", OLD_SW_PRODUCT_NAME));
                        wqlQueryString = string.Format("SELECT * FROM Win32_Product WHERE Name = '{0}' AND NOT (Version LIKE '7%' OR Version LIKE '8%' OR Version LIKE '9%')", OLD_SW_PRODUCT_NAME);

                        // Only a match in this third query marks the install as the
                        // workplace-server product, which GetProductName uses.
                        if (CheckEIOBoardInstalled(session, wqlQueryString, false))
                        {
                            session["IS_SYTARIA_WORKPLACE_SERVER"] = TRUE;
                        }
                    }
                }

                // When an old install location is known, APPDIR is pointed at it so the upgrade
                // reuses that folder.
                if (!session["INSTALLED_LOCATION"].Equals("{}"))
                {
                    session["APPDIR"] = session["INSTALLED_LOCATION"];
                }

                if (!session["LAST_INSTALLED_VERSION"].Equals("{}"))
                {
                    session["IS_UPGRADE"] = TRUE;
                    Version curVersion = new Version(0, 0, 0, 0);

                    // An empty version is replaced by "0", which isValidVersion rejects. For
                    // example, "10.1.3" has major version 10 and sets IS_LATEST_INSTALLER, while
                    // "9.2" leaves it unchanged.
                    if (isValidVersion(!string.IsNullOrEmpty(session["LAST_INSTALLED_VERSION"]) ? session["LAST_INSTALLED_VERSION"] : "0", out curVersion))
                    {
                        if (curVersion.Major >= 10)
                        {
                            session["IS_LATEST_INSTALLER"] = TRUE;
                        }
                    }
                }
                else
                {
                    session["IS_UPGRADE"] = FALSE;
                }
            }
            catch (Exception e)
            {
                retVal = UpdateLog(session, methodName, HelperLibrary.MessageType.SkipErrorMsg, e);
            }
            finally
            {
                // Runs even after a failure, so the export and import settings always exist. The
                // key file is placed in the current user's roaming application data folder.
                session["REG_KEY_FILE_PATH"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + session["REG_KEY_FILE_NAME"];
                // The key to export is the default key when CheckVersionInDefaultRegistryKey is
                // true, otherwise its AddLLC variant. Imports always go to the default key.
                session["REG_KEY_TO_EXPORT"] = CheckVersionInDefaultRegistryKey(session) ? REGISTRY_SUB_KEY_FOR_EBSERVER_SETTINGS : AddLLC(REGISTRY_SUB_KEY_FOR_EBSERVER_SETTINGS);
                session["REG_KEY_TO_IMPORT"] = REGISTRY_SUB_KEY_FOR_EBSERVER_SETTINGS;
            }

            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionEnd);
            return retVal;
        }

        /// <summary>
        /// Chooses the text for the uninstall error kind, with a general message for any other
        /// value. The box is shown with ServiceNotification, which puts it on the active desktop
        /// instead of under an owner window.
        /// </summary>
        public static void ShowErrorOnSQLUninstallation(string sqlVersion, HelperLibrary.UnInstallSQLError error)
        {
            string caption, txt;
            caption = txt = string.Empty;

            caption = string.Format("Uninstalling SQL Server {0}", sqlVersion);

            switch (error)
            {
                case HelperLibrary.UnInstallSQLError.PACKAGE_NOT_FOUND:
                    txt = string.Format("Installer didn't find the Installation package of SQL Server {0}.{1}If you wish to do so, please remove it manually.", sqlVersion, Environment.NewLine);
                    break;

                case HelperLibrary.UnInstallSQLError.PENDING_REBOOT:
                    txt = string.Format("Installer will not uninstall SQL Server {0}{1}because pending reboot check is failed. Please uninstall it manually.", sqlVersion, Environment.NewLine);
                    break;

                case HelperLibrary.UnInstallSQLError.ARCHIVE_ATTRIBUTE_ON:
                    txt = string.Format("Installer can't uninstall SQL Server {0}.{1}Please call our support department at(555) 010 - 0100", sqlVersion, Environment.NewLine);
                    break;

                default:
                    txt = string.Format("Installer can't uninstall SQL Server {0}.{1}If you wish to do so, please remove it manually.", sqlVersion, Environment.NewLine);
                    break;
            }

            MessageBox.Show(txt, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
            MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
        }

        /// <summary>
        /// Returns the second old product name only when IS_SYTARIA_WORKPLACE_SERVER is exactly
        /// TRUE; otherwise it returns the first.
        /// </summary>
        public static string GetProductName(Session session)
        {
            return (!session["IS_SYTARIA_WORKPLACE_SERVER"].Equals(TRUE) ? OLD_PRODUCT_NAME : OLD_SW_PRODUCT_NAME);
        }

        /// <summary>
        /// Exports the old settings registry key first and runs the UninstallOldVersion custom
        /// action only if the export succeeded. A failed export is returned as the result, and the
        /// uninstall is skipped.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallOldProduct(Session session)
        {
            ActionResult retVal = ActionResult.Success;
            const string methodName = "UninstallOldProduct";
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                retVal = ExportRegistryKey(session);
                if (ActionResult.Success.Equals(retVal))
                {
                    GetHelperInstance(session).StatusMessage(string.Format("Uninstalling {0} version {1}", GetProductName(session), session["LAST_INSTALLED_VERSION"]));
                    session.DoAction("UninstallOldVersion");
                }
            }
            catch (Exception)
            {
                // Any exception is replaced by a message naming the product and version. It is
                // logged with SuppressErrorMsg, and the action's result comes from that logging
                // call.
                string strMsg = string.Format("{0} version [{1}] cannot be uninstalled.{2}Please call our support department at(555) 010 - 0100.", GetProductName(session), session["LAST_INSTALLED_VERSION"], Environment.NewLine);
                retVal = UpdateLog(session, methodName, HelperLibrary.MessageType.SuppressErrorMsg, strMsg);
            }
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionEnd);
            return retVal;
        }

        /// <summary>
        /// Uninstalls the old SQL Server through the UninstallSQLServer custom action unless a
        /// reboot is pending. Errors are shown in message boxes or logged, and the method always
        /// returns Success because retVal is never changed.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallOldSQLServer(Session session)
        {
            ActionResult retVal = ActionResult.Success;
            const string methodName = "UninstallSQLServer";
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionStart);

            try
            {
                bool sqlPermitted = false;

                Helper helper = GetHelperInstance(session);
                string sqlVersion = session["SOURCE_SQL_SERVER_VERSION"];
                helper.StatusMessage(string.Format("Uninstalling SQL Server {0}", sqlVersion));

                if (isPendingReboot(session))
                {
                    ShowErrorOnSQLUninstallation(sqlVersion, HelperLibrary.UnInstallSQLError.PENDING_REBOOT);
                }
                else
                {
                    // For SQL Server 2008, the Archive attribute is cleared on these fixed program
                    // folders before the uninstall and set again afterwards.
                    string[] folders = new string[] { @"C:\Program Files\Microsoft SQL Server", @"C:\Program Files (x86)\Microsoft SQL Server" };

                    try
                    {
                        try
                        {
                            if (sqlVersion.Equals("2008"))
                            {
                                foreach (var folder in folders)
                                {
                                    UnSetFolderAttribute(folder, FileAttributes.Archive);
                                }
                            }

                            // Set only after the attributes were cleared, so any exception above
                            // leaves it false and the uninstall below is skipped.
                            sqlPermitted = true;
                        }
                        catch (Exception)
                        {
                            ShowErrorOnSQLUninstallation(sqlVersion, HelperLibrary.UnInstallSQLError.ARCHIVE_ATTRIBUTE_ON);
                        }
                    }
                    finally
                    {
                        // The nested finally blocks make sure the Archive attribute is restored
                        // whether the uninstall ran, was skipped or threw.
                        try
                        {
                            try
                            {
                                if (sqlPermitted)
                                {
                                    session.DoAction("UninstallSQLServer");
                                }
                            }
                            catch (Exception e)
                            {
                                UpdateLog(session, methodName, HelperLibrary.MessageType.SkipErrorMsg, e);
                            }
                        }
                        finally
                        {
                            try
                            {
                                // The attribute is set again even when clearing failed earlier; a
                                // failure here shows the same Archive error box.
                                if (sqlVersion.Equals("2008"))
                                {
                                    foreach (var folder in folders)
                                    {
                                        SetFolderAttribute(folder, FileAttributes.Archive);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                ShowErrorOnSQLUninstallation(sqlVersion, HelperLibrary.UnInstallSQLError.ARCHIVE_ATTRIBUTE_ON);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                UpdateLog(session, methodName, HelperLibrary.MessageType.SkipErrorMsg, e);
            }

            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionEnd);
            return retVal;
        }

        /// <summary>
        /// Reports the install status to the remote service only when an internet connection is
        /// found. Repair and Uninstalled are reported by the machine's MAC address, and every other
        /// status by INSTALLATION_TOKEN.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdateInstallationStatus(Session session)
        {
            ActionResult retVal = ActionResult.Success;
            const string methodName = "UpdateInstallationStatus";
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                if (IsConnectedToInternet())
                {
                    string installationToken = session["INSTALLATION_TOKEN"];

                    // INSTALLATION_STATUS must hold the numeric value of an InstallStatus. Any
                    // text that is not an integer throws, and the catch below logs it.
                    HelperLibrary.InstallStatus status = (HelperLibrary.InstallStatus)Convert.ToInt32(session["INSTALLATION_STATUS"]);

                    ServiceHelper service = new ServiceHelper();

                    if (status == HelperLibrary.InstallStatus.Repair || status == HelperLibrary.InstallStatus.Uninstalled)
                    {
                        service.UpdateInstallMACStatus(Helper.GetMacAddress(), status);
                    }
                    else
                    {
                        service.UpdateInstallStatus(installationToken, status);
                    }
                }
                else
                {
                    // With no connection, nothing is sent. The action's result comes from logging
                    // INTERNET_NOT_FOUND as an error.
                    retVal = UpdateLog(session, methodName, HelperLibrary.MessageType.ErrorMsg, INTERNET_NOT_FOUND);
                }
            }
            catch (Exception e)
            {
                retVal = UpdateLog(session, methodName, HelperLibrary.MessageType.ErrorMsg, e);
            }
            UpdateLog(session, methodName, HelperLibrary.MessageType.CustomActionEnd);
            return retVal;
        }

        #endregion
    }
}
