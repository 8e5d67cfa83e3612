/*
 * Drives the installer's Next and Back dialog navigation, builds the pre-install summary, and
 * shows error and migration message boxes, mostly by reading and writing MSI session properties.
 * LaunchDialog dispatches on BTN_ACTION to GotoNext, which picks the next dialog from CURRENT_DLG
 * and the SHOW_* flags, or to GotoPrevious, which pops the history; both publish their choice in
 * GO_TO_DLG. DLG_SEQUENCE is the shared ';'-separated history: GotoNext resets it at the welcome
 * dialog and appends each step, and GotoPrevious trims its last entry. LoadActionInfo settles the
 * SQL, web site and access properties and writes the summary to ACTION_PREVIEW. The remaining
 * helpers map error-box answers to action results, locate SQL Server setup logs and forward to
 * UpdateLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using System.Management;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.ServiceProcess;
using Sytaria.EIOBoard.CustomAction.Properties;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace Sytaria.EIOBoard.CustomAction
{
    public partial class CustomActions
    {
        #region Navigation

        /// <summary>
        /// Custom Action to Navigate to Next Dialog
        /// </summary>
        /// <param name="session">MSI Session</param>
        /// <returns>ActionResult</returns>
        public static ActionResult GotoNext(Session session)
        {
            // Picks the next dialog from CURRENT_DLG and the SHOW_* flags, writes its name to
            // GO_TO_DLG and appends it to DLG_SEQUENCE, which GotoPrevious later pops. Always
            // returns Success: any exception is only logged, and when Enum.Parse fails on a
            // CURRENT_DLG that names no Dialog member, GO_TO_DLG and DLG_SEQUENCE are left as they
            // were.
            ActionResult actionResult = ActionResult.Success;
            String actionMethod = "GotoNext";

            // Start and end log entries bracket the try, so the end entry is written even when the
            // body fails.
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                HelperLibrary.Dialog nextDlg = HelperLibrary.Dialog.UnknownDlg;
                HelperLibrary.Dialog curDlg = HelperLibrary.Dialog.UnknownDlg;

                // Get Current Dialog
                object parsedDlg = Enum.Parse(curDlg.GetType(), session["CURRENT_DLG"]);
                if (parsedDlg is HelperLibrary.Dialog)
                {
                    curDlg = (HelperLibrary.Dialog)parsedDlg;
                }

                // Get Next Dialog based on the Current dialog
                if (curDlg != HelperLibrary.Dialog.UnknownDlg)
                {
                    // The outer switch splits the database and web-site dialogs (first group) from
                    // the opening dialogs handled under default; each group then switches again on
                    // the same value. When no inner case sets nextDlg, as for VerifyReadyDlg or a
                    // RETRY_MSG other than "{}", the name "UnknownDlg" is what gets written to
                    // GO_TO_DLG and appended.
                    switch (curDlg)
                    {
                        case HelperLibrary.Dialog.DatabaseRestoreDlg:
                        case HelperLibrary.Dialog.SqlConnectionDlg:
                        case HelperLibrary.Dialog.WebSiteLocationDlg:
                        case HelperLibrary.Dialog.VirtualDirectoryDlg:
                        case HelperLibrary.Dialog.VirtualDirectoryWebSiteDlg:
                        case HelperLibrary.Dialog.NewWebSiteDlg:
                        case HelperLibrary.Dialog.ExistingWebSiteDlg:
                        case HelperLibrary.Dialog.NewSqlConnectionDlg:
                        case HelperLibrary.Dialog.VerifyReadyDlg:
                            switch (curDlg)
                            {
                                // From the SQL connection dialog the order is: database restore
                                // when MIGRATE_DATABASE is "checked", else web location when
                                // SHOW_WEBLOC_DIALOG is "1", else VerifyReadyDlg when RETRY_MSG
                                // equals "{}".
                                case HelperLibrary.Dialog.SqlConnectionDlg:
                                    if (session["MIGRATE_DATABASE"].Equals("checked"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.DatabaseRestoreDlg;
                                    }
                                    else if (session["SHOW_WEBLOC_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.WebSiteLocationDlg;
                                    }
                                    else if (session["RETRY_MSG"].Equals("{}"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.VerifyReadyDlg;
                                    }
                                    break;
                                case HelperLibrary.Dialog.DatabaseRestoreDlg:
                                    if (session["SHOW_WEBLOC_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.WebSiteLocationDlg;
                                    }
                                    else if (session["RETRY_MSG"].Equals("{}"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.VerifyReadyDlg;
                                    }
                                    break;
                                case HelperLibrary.Dialog.WebSiteLocationDlg:
                                    // The web-location radio value picks the site dialog; it must
                                    // match one of these three strings exactly, including
                                    // "rdoExstingWebSite", which LoadActionInfo also matches.
                                    if (session["WEB_SITE_LOCATION"].Equals("rdoVirtualDirectory"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.VirtualDirectoryWebSiteDlg;
                                    }
                                    else if (session["WEB_SITE_LOCATION"].Equals("rdoNewWebSite"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.NewWebSiteDlg;
                                    }
                                    else if (session["WEB_SITE_LOCATION"].Equals("rdoExstingWebSite"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.ExistingWebSiteDlg;
                                    }
                                    break;
                                // The virtual-directory path takes two steps: site choice first,
                                // then VirtualDirectoryDlg, which like the other leaf dialogs
                                // below goes on to VerifyReadyDlg.
                                case HelperLibrary.Dialog.VirtualDirectoryWebSiteDlg:
                                    if (session["RETRY_MSG"].Equals("{}"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.VirtualDirectoryDlg;
                                    }
                                    break;
                                case HelperLibrary.Dialog.VirtualDirectoryDlg:
                                case HelperLibrary.Dialog.NewWebSiteDlg:
                                case HelperLibrary.Dialog.ExistingWebSiteDlg:
                                case HelperLibrary.Dialog.NewSqlConnectionDlg:
                                    if (session["RETRY_MSG"].Equals("{}"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.VerifyReadyDlg;
                                    }
                                    break;
                            }

                            // Example: from WebSiteLocationDlg with "rdoNewWebSite", GO_TO_DLG
                            // becomes "NewWebSiteDlg" and a DLG_SEQUENCE of
                            // "WelcomeDlg;WebSiteLocationDlg" grows to
                            // "WelcomeDlg;WebSiteLocationDlg;NewWebSiteDlg", so its last entry is
                            // always the dialog about to show.
                            session["GO_TO_DLG"] = nextDlg.ToString();

                            session["DLG_SEQUENCE"] += ";" + nextDlg.ToString();
                            break;
                        default:
                            switch (curDlg)
                            {
                                case HelperLibrary.Dialog.WelcomeDlg:
                                    // SetDialogsVisibility runs before any SHOW_* flag is read
                                    // here, and the history is reset to "WelcomeDlg" so a Next
                                    // from the welcome dialog starts a fresh DLG_SEQUENCE.
                                    // Example: with SHOW_ADVANCED_DIALOG "0" and SHOW_KEY_DIALOG
                                    // "1", GO_TO_DLG becomes "InstallationKeyDlg" and DLG_SEQUENCE
                                    // "WelcomeDlg;InstallationKeyDlg".
                                    SetDialogsVisibility(session);
                                    session["DLG_SEQUENCE"] = HelperLibrary.Dialog.WelcomeDlg.ToString();
                                    if (session["SHOW_ADVANCED_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.AdvancedOptionsDlg;
                                    }
                                    else if (session["SHOW_KEY_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.InstallationKeyDlg;
                                    }
                                    else if (session["SHOW_FOLDER_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.FolderDlg;
                                    }
                                    else if (session["SHOW_DB_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.SqlConnectionDlg;
                                    }
                                    else if (session["SHOW_WEBLOC_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.WebSiteLocationDlg;
                                    }
                                    else if (session["SHOW_NEW_DBSERVER_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.NewSqlConnectionDlg;
                                    }
                                    else if (session["RETRY_MSG"].Equals("{}"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.VerifyReadyDlg;
                                    }
                                    break;
                                case HelperLibrary.Dialog.AdvancedOptionsDlg:
                                    // SetDialogsVisibility runs again after the advanced options,
                                    // before the same chain, minus the advanced step, is
                                    // evaluated; the history is not reset here.
                                    SetDialogsVisibility(session);
                                    if (session["SHOW_KEY_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.InstallationKeyDlg;
                                    }
                                    else if (session["SHOW_FOLDER_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.FolderDlg;
                                    }
                                    else if (session["SHOW_DB_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.SqlConnectionDlg;
                                    }
                                    else if (session["SHOW_WEBLOC_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.WebSiteLocationDlg;
                                    }
                                    else if (session["SHOW_NEW_DBSERVER_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.NewSqlConnectionDlg;
                                    }
                                    else if (session["RETRY_MSG"].Equals("{}"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.VerifyReadyDlg;
                                    }
                                    break;
                                case HelperLibrary.Dialog.InstallationKeyDlg:
                                    // Each later opening dialog tests only the SHOW_* flags of
                                    // dialogs further down the welcome chain.
                                    if (session["SHOW_FOLDER_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.FolderDlg;
                                    }
                                    else if (session["SHOW_DB_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.SqlConnectionDlg;
                                    }
                                    else if (session["SHOW_WEBLOC_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.WebSiteLocationDlg;
                                    }
                                    else if (session["SHOW_NEW_DBSERVER_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.NewSqlConnectionDlg;
                                    }
                                    else if (session["RETRY_MSG"].Equals("{}"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.VerifyReadyDlg;
                                    }
                                    break;
                                // Unlike the opening dialogs above, FolderDlg does not test
                                // SHOW_NEW_DBSERVER_DIALOG, so from here NewSqlConnectionDlg is
                                // never chosen.
                                case HelperLibrary.Dialog.FolderDlg:
                                    if (session["SHOW_DB_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.SqlConnectionDlg;
                                    }
                                    else if (session["SHOW_WEBLOC_DIALOG"].Equals("1"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.WebSiteLocationDlg;
                                    }
                                    else if (session["RETRY_MSG"].Equals("{}"))
                                    {
                                        nextDlg = HelperLibrary.Dialog.VerifyReadyDlg;
                                    }
                                    break;
                            }

                            // Same publish-and-append step as the first group; both writes are
                            // needed because GotoPrevious finds Back targets only from
                            // DLG_SEQUENCE.
                            session["GO_TO_DLG"] = nextDlg.ToString();

                            session["DLG_SEQUENCE"] += ";" + nextDlg.ToString();
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                // Logged with SkipErrorMsg, and the action still returns Success below.
                UpdateLog(session, actionMethod, HelperLibrary.MessageType.SkipErrorMsg, exception);
            }
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// Custom Action to Navigate to Previous Dialog
        /// </summary>
        /// <param name="session">MSI Session</param>
        /// <returns>ActionResult</returns>
        public static ActionResult GotoPrevious(Session session)
        {
            // Back is driven entirely by DLG_SEQUENCE, whose last entry is the dialog on screen:
            // that entry is dropped and the new last entry becomes GO_TO_DLG. Example:
            // "WelcomeDlg;FolderDlg;SqlConnectionDlg" becomes "WelcomeDlg;FolderDlg" with
            // GO_TO_DLG "FolderDlg".
            ActionResult actionResult = ActionResult.Success;
            String actionMethod = "GotoPrevious";

            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                HelperLibrary.Dialog curDlg = HelperLibrary.Dialog.UnknownDlg;

                // An empty history falls back to the welcome dialog in the else branch.
                if (session["DLG_SEQUENCE"].Length > 0)
                {
                    Boolean goPrev = false;
                    object parsedDlg;
                    String[] dlgSequence = session["DLG_SEQUENCE"].Split(';');

                    if (dlgSequence.Length > 0)
                    {
                        // The last entry is parsed as a check: a name that is not a Dialog member
                        // makes Enum.Parse throw, and the catch leaves both properties unchanged.
                        parsedDlg = Enum.Parse(curDlg.GetType(), dlgSequence[dlgSequence.Length - 1]);
                        if (parsedDlg is HelperLibrary.Dialog)
                        {
                            curDlg = (HelperLibrary.Dialog)parsedDlg;
                        }

                        if (curDlg != HelperLibrary.Dialog.UnknownDlg)
                        {
                            // GO_TO_DLG is first set to the current dialog; if the trim below
                            // throws, this value stands. With DLG_SEQUENCE "WelcomeDlg" there is
                            // no ';', LastIndexOf gives -1, Substring(0, -1) throws, and Back
                            // stays on WelcomeDlg with the history unchanged.
                            session["GO_TO_DLG"] = curDlg.ToString();
                            goPrev = true;
                            if (goPrev)
                            {
                                session["DLG_SEQUENCE"] = session["DLG_SEQUENCE"].Substring(0, session["DLG_SEQUENCE"].LastIndexOf(";"));

                                // Reads the last entry after the trim, so GO_TO_DLG names the
                                // dialog before the removed one; with one entry left LastIndexOf
                                // is -1 and the whole string is taken.
                                session["GO_TO_DLG"] = session["DLG_SEQUENCE"].Substring(session["DLG_SEQUENCE"].LastIndexOf(";") + 1);
                            }
                        }
                    }
                }
                else
                {
                    // Both properties are reset together so a later Next or Back starts from a
                    // one-entry history.
                    session["DLG_SEQUENCE"] = HelperLibrary.Dialog.WelcomeDlg.ToString();
                    session["GO_TO_DLG"] = HelperLibrary.Dialog.WelcomeDlg.ToString();
                }
            }
            catch (Exception exception)
            {
                UpdateLog(session, actionMethod, HelperLibrary.MessageType.SkipErrorMsg, exception);
            }
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// Custom Action for Launching the Dialog based on "NEXT" or "BACK"
        /// </summary>
        /// <param name="session">MSI Session</param>
        /// <returns>ActionResult</returns>
        [CustomAction]
        public static ActionResult LaunchDialog(Session session)
        {
            // Single entry point for the Next and Back buttons: BTN_ACTION must be exactly "next"
            // or "back", case included; any other value runs neither and GO_TO_DLG is left
            // unchanged. The result of GotoNext or GotoPrevious is ignored and Success is always
            // returned.
            ActionResult actionResult = ActionResult.Success;
            String actionMethod = "LaunchDialog";

            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);
            switch (session["BTN_ACTION"])
            {
                case "next":
                    GotoNext(session);
                    break;
                case "back":
                    GotoPrevious(session);
                    break;
            }
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// Custom Action for Loging Information before Executing Install Sequence
        /// </summary>
        /// <param name="session">MSI Session</param>
        /// <returns>ActionResult</returns>
        [CustomAction]
        public static ActionResult LoadActionInfo(Session session)
        {
            // Besides building the summary stored in ACTION_PREVIEW, this settles the SQL,
            // database, IP, port, site and access properties in the same pass. An exception skips
            // the remaining steps and ACTION_PREVIEW is not written; the error is logged with
            // ErrorMsgWithIgnore and Success is still returned, while
            // InitializeFeatureInstallState runs in every case.
            ActionResult actionResult = ActionResult.Success;
            String actionMethod = "LoadActionInfo";

            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionStart);
            try
            {
                StringBuilder preview = new StringBuilder();
                if (session["SHOW_ADVANCED_DIALOG"].Equals("1"))
                {
                    preview.AppendLine("Advanced Mode");
                    preview.AppendLine(String.Format("      Skip EBServer: {0}", session["SKIP_EBSERVER"].Equals("checked") ? YES.ToUpper() : NO.ToUpper()));
                    preview.AppendLine(String.Format("      Skip Web Deploy: {0}", session["SKIP_WEB_DEPLOY"].Equals("checked") ? YES.ToUpper() : NO.ToUpper()));
                    preview.AppendLine(String.Format("      Skip IIS: {0}", session["SKIP_IIS"].Equals("checked") ? YES.ToUpper() : NO.ToUpper()));
                    preview.AppendLine(String.Format("      Skip DB: {0}", session["SKIP_DB"].Equals("checked") ? YES.ToUpper() : NO.ToUpper()));
                    // AppendLine(Environment.NewLine) adds the line break twice, leaving a blank
                    // line between summary sections.
                    preview.AppendLine(Environment.NewLine);
                }

                // Prerequisite
                StringBuilder preReq = new StringBuilder();
                // The redistributable is listed when IS_VCPP_REDIST_INSTALLED is blank after
                // trimming, so any non-blank text counts as installed.
                if (session["IS_VCPP_REDIST_INSTALLED"].Trim().Equals(""))
                {
                    preReq.AppendLine("      Visual C++ Redistributable");
                }


                // Database prerequisites are listed only when SKIP_DB is not "checked". For a new
                // server, SQL Server is listed unless IS_SQL_INSTALLED trims to TRUE; for both
                // server choices, Management Studio is listed when either SSMS checkbox is set and
                // the version-specific property, e.g. IS_SSMS_18_INSTALLED for SSMS_VERSION "18",
                // is blank.
                if (!session["SKIP_DB"].Equals("checked"))
                {
                    if (session["INSTALL_SQLSERVER"].Equals("rdoInstallSQLServer"))
                    {
                        // Microsoft SQL Server 
                        if (!session["IS_SQL_INSTALLED"].Trim().Equals(TRUE))
                        {
                            preReq.AppendLine(String.Format("      SQL Server Express {0}", session["SQL_SERVER_VERSION"]));
                        }

                        // Microsoft SQL Server Management Studio
                        if ((session["INSTALL_SSMS"].Equals("checked") || session["INSTALL_NEW_SSMS"].Equals("checked")) && session[String.Format("IS_SSMS_{0}_INSTALLED", session["SSMS_VERSION"])].Trim().Equals(""))
                        {
                            preReq.AppendLine(String.Format("            SQL Server Management Studio {0}", session["SSMS_VERSION"]));
                        }
                    }
                    else if (session["INSTALL_SQLSERVER"].Equals("rdoUseExistingSQLServer"))
                    {
                        // Microsoft SQL Server Management Studio
                        if (session["INSTALL_SSMS"].Equals("checked") || session["INSTALL_NEW_SSMS"].Equals("checked"))
                        {
                            if (session[String.Format("IS_SSMS_{0}_INSTALLED", session["SSMS_VERSION"])].Trim().Equals(""))
                            {
                                preReq.AppendLine(String.Format("      SQL Server Management Studio {0}", session["SSMS_VERSION"]));
                            }
                        }
                    }
                }

                // The Prerequisites heading appears only when at least one item was added.
                if (preReq.Length > 0)
                {
                    preview.AppendLine(String.Format("Prerequisites"));
                    preview.AppendLine(preReq.ToString());
                }

                // The application folder line is printed on every run, from APPDIR as it stands.
                preview.AppendLine(String.Format("Application Folder"));
                preview.AppendLine(String.Format("      Path : {0}", session["APPDIR"]));

                preview.AppendLine(Environment.NewLine);

                // SQL properties are settled only when the database is not skipped and
                // INSTALL_SQLSERVER is not the literal "{}"; a value matching neither radio string
                // still prints the heading and the credential lines from whatever is already in
                // session.
                if (!session["SKIP_DB"].Equals("checked") && !session["INSTALL_SQLSERVER"].Equals("{}"))
                {
                    preview.AppendLine(String.Format("SQL Server Instance"));
                    if (session["INSTALL_SQLSERVER"].Equals("rdoInstallSQLServer"))
                    {
                        #region New SQL Server

                        preview.AppendLine(String.Format("      Use Instance of : New SQL Server"));

                        // For the latest instance or a database upgrade, the server comes from
                        // NEW_SQL_SERVER_NAME and the instance computed next is overwritten in
                        // both branches below. Example: "EIOSQL" has no backslash, so the instance
                        // becomes "EIOSQL" and the server ".\EIOSQL"; a name with a backslash
                        // keeps the server as typed and takes its instance from
                        // GetSQLInstanceName.
                        if (session["USE_LATEST_SQL_INSTANCE"].Equals(TRUE) || session["IS_DB_UPGRADE"].Equals(TRUE))
                        {
                            session["SQL_SERVER_NAME"] = session["NEW_SQL_SERVER_NAME"];
                            session["SQL_SERVER_INSTANCE"] = session["SQL_SERVER_DEFAULT_INSTANCE_NAME"] + session["SQL_SERVER_VERSION"];

                            if (session["SQL_SERVER_NAME"].IndexOf(@"\") == -1)
                            {
                                session["SQL_SERVER_INSTANCE"] = session["SQL_SERVER_NAME"];
                                session["SQL_SERVER_NAME"] = String.Format(@".\{0}", session["SQL_SERVER_NAME"]);
                            }
                            else
                            {
                                session["SQL_SERVER_INSTANCE"] = GetSQLInstanceName(session["SQL_SERVER_NAME"]);
                            }
                        }
                        else
                        {
                            // Otherwise the instance is the default name with the version
                            // appended, and the server is its local form; e.g. "ABC" and "15" give
                            // instance "ABC15" and server ".\ABC15".
                            session["SQL_SERVER_INSTANCE"] = session["SQL_SERVER_DEFAULT_INSTANCE_NAME"] + session["SQL_SERVER_VERSION"];
                            session["SQL_SERVER_NAME"] = String.Format(@".\{0}", session["SQL_SERVER_INSTANCE"]);
                        }

                        // A new server always takes the DEFAULT_DATABASE_* name and credentials,
                        // replacing whatever was entered.
                        session["DATABASE_NAME"] = session["DEFAULT_DATABASE_NAME"];
                        session["DATABASE_USERNAME"] = session["DEFAULT_DATABASE_USERNAME"];
                        session["DATABASE_PASSWORD"] = session["DEFAULT_DATABASE_PASSWORD"];

                        #endregion
                    }
                    else if (session["INSTALL_SQLSERVER"].Equals("rdoUseExistingSQLServer"))
                    {
                        #region Existing SQL Server

                        preview.AppendLine(String.Format("      Use Instance of : Existing SQL Server"));

                        // For an existing server the EXIST_* values are copied only in
                        // latest-instance or upgrade mode; otherwise SQL_SERVER_NAME and
                        // DATABASE_* already in session are used unchanged.
                        if (session["USE_LATEST_SQL_INSTANCE"].Equals(TRUE) || session["IS_DB_UPGRADE"].Equals(TRUE))
                        {
                            session["SQL_SERVER_NAME"] = session["EXIST_SQL_SERVER_NAME"];
                            session["DATABASE_NAME"] = session["EXIST_DATABASE_NAME"];
                            session["DATABASE_USERNAME"] = session["EXIST_DATABASE_USERNAME"];
                            session["DATABASE_PASSWORD"] = session["EXIST_DATABASE_PASSWORD"];
                        }

                        #endregion
                    }

                    // Any MIGRATE_DATABASE value other than "checked" is set to empty, so only
                    // "checked" or empty remains.
                    if (String.IsNullOrEmpty(session["MIGRATE_DATABASE"]) || !session["MIGRATE_DATABASE"].Equals("checked"))
                    {
                        session["MIGRATE_DATABASE"] = "";
                    }

                    preview.AppendLine("      SQL Server Name : " + session["SQL_SERVER_NAME"]);
                    preview.AppendLine("      Database Name : " + session["DATABASE_NAME"]);
                    preview.AppendLine("      User ID : " + session["DATABASE_USERNAME"]);
                    // The password is masked in the summary and in ACTION_PREVIEW.
                    preview.AppendLine("      Password : ********");

                    preview.AppendLine(Environment.NewLine);

                    // FORCE_SQL_CREDENTIAL and the settled server, database and credential
                    // properties are all in place before SetConnectionString runs.
                    session["FORCE_SQL_CREDENTIAL"] = TRUE;

                    SetConnectionString(session);
                }

                // The web-site section also receives the AccessPolicy and directory-browsing lines
                // appended after the location switch.
                preview.AppendLine(String.Format("EIOBoard Web Site"));

                // An empty IP_ADDRESS becomes "*" and also sets ALL_UNASSIGNED; a filled-in
                // IP_ADDRESS leaves ALL_UNASSIGNED as it was.
                if (String.IsNullOrEmpty(session["IP_ADDRESS"]))
                {
                    session["IP_ADDRESS"] = "*";
                    session["ALL_UNASSIGNED"] = TRUE;
                }

                if (String.IsNullOrEmpty(session["IP_ADDRESS_HTTP"]))
                {
                    session["IP_ADDRESS_HTTP"] = "*";
                }

                // On a fresh install IP_ADDRESS_HTTP is replaced by IP_ADDRESS, so its own "*"
                // default only survives on upgrades. Example: empty IP_ADDRESS with IS_UPGRADE not
                // TRUE gives "*" for both.
                if (!session["IS_UPGRADE"].Equals(TRUE))
                {
                    session["IP_ADDRESS_HTTP"] = session["IP_ADDRESS"];
                }

                // Port defaults apply only when the property is empty; an entered value is kept as
                // is, with no range check here.
                if (String.IsNullOrEmpty(session["SSL_PORT"]))
                {
                    session["SSL_PORT"] = "1";
                }

                if (String.IsNullOrEmpty(session["TCP_PORT"]))
                {
                    session["TCP_PORT"] = "801";
                }

                // On upgrades the site name and path are left as found and only printed.
                // WEB_SITE_LOCATION must match the same radio strings as GotoNext; otherwise
                // "Information Not Found!" is printed and no site property changes.
                switch (session["WEB_SITE_LOCATION"])
                {
                    case "rdoVirtualDirectory":
                        if (!session["IS_UPGRADE"].Equals(TRUE))
                        {
                            session["SITE_NAME"] = session["SELECTED_VIRTUAL_DIR_PARENT_WEBSITE"];
                            // The site path comes from the chosen parent site's physical path;
                            // EIOBOARD itself is not changed for a virtual directory, unlike the
                            // existing-site case below.
                            session["SITE_PATH"] = Helper.FixWebSitePath(GetSitePhysicalPath(session["SITE_NAME"]));
                        }

                        preview.AppendLine("      Location : Virtual Directory");
                        preview.AppendLine(String.Format("      Site Name : {0}", session["SITE_NAME"]));
                        preview.AppendLine(String.Format("      Physical Path : {0}", session["EIOBOARD"]));
                        preview.AppendLine(String.Format("      Virtual Directory : {0}", session["VIRTUAL_DIR_NAME"]));

                        break;
                    case "rdoExstingWebSite":
                        if (!session["IS_UPGRADE"].Equals(TRUE))
                        {
                            session["SITE_NAME"] = session["SELECTED_EXISTING_WEBSITE"];
                            session["SITE_PATH"] = Helper.FixWebSitePath(GetSitePhysicalPath(session["SITE_NAME"]));

                            // For an existing site the install folder EIOBOARD is redirected to
                            // that site's physical path, so the Physical Path line and
                            // WEB_CONFIG_FILE_PATH below follow it.
                            session["EIOBOARD"] = session["SITE_PATH"];
                        }

                        preview.AppendLine("      Location : Existing Web Site");
                        preview.AppendLine(String.Format("      Site Name : {0}", session["SITE_NAME"]));
                        preview.AppendLine(String.Format("      Physical Path : {0}", session["EIOBOARD"]));
                        break;
                    case "rdoNewWebSite":
                        if (!session["IS_UPGRADE"].Equals(TRUE))
                        {
                            session["SITE_NAME"] = session["NEW_WEBSITE_DESCRIPTION"];
                            // A new site takes its name from the description and its path from
                            // EIOBOARD.
                            session["SITE_PATH"] = session["EIOBOARD"];
                        }

                        preview.AppendLine("      Location : New Web Site");
                        preview.AppendLine(String.Format("      Site Name : {0}", session["SITE_NAME"]));
                        preview.AppendLine(String.Format("      Physical Path : {0}", session["EIOBOARD"]));
                        preview.AppendLine(String.Format("      IP Address : {0}", session["IP_ADDRESS"]));
                        preview.AppendLine(String.Format("      SSL Port : {0}", session["SSL_PORT"]));
                        preview.AppendLine(String.Format("      TCP Port : {0}", session["TCP_PORT"]));
                        break;
                    default:
                        preview.AppendLine("      Information Not Found!");
                        break;
                }

                // The condition reduces to: IS_UPGRADE is TRUE or the location is not a new web
                // site, so GetSiteProperties is skipped only for a fresh install onto a new site.
                if (session["IS_UPGRADE"].Equals(TRUE) || (!session["IS_UPGRADE"].Equals(TRUE) && !session["WEB_SITE_LOCATION"].Equals("rdoNewWebSite")))
                {
                    GetSiteProperties(session);
                }

                // Update Access Flags Value based on Checkboxes
                String accessFlags = String.Format("{0}{1}{2}{3}", session["LA_READ"] ?? "", session["LA_WRITE"] ?? "", session["LA_SCRIPT"] ?? "", session["LA_EXECUTE"] ?? "");

                // Remove Trailing Commas
                if (accessFlags.EndsWith(","))
                {
                    // Null checkbox values become empty through ??, so any subset of flags can be
                    // set. TrimEnd removes every trailing comma, not just one; e.g. pieces "A,"
                    // and "B," give "A,B," and then "A,B".
                    accessFlags = accessFlags.TrimEnd(',');
                }

                // When no flag is set, ACCESS_FLAGS_VALUES keeps its earlier value and no
                // AccessPolicy line is printed.
                if (!String.IsNullOrEmpty(accessFlags))
                {
                    session["ACCESS_FLAGS_VALUES"] = accessFlags;
                    preview.AppendLine(String.Format("      AccessPolicy : {0}", session["ACCESS_FLAGS_VALUES"]));
                }

                // An empty or null UA_EDBROWSING is replaced by FALSE before being stored.
                String enableDirBrowsing = session["UA_EDBROWSING"];
                if (String.IsNullOrEmpty(enableDirBrowsing))
                {
                    enableDirBrowsing = FALSE;
                }

                session["ENABLE_DIR_BROWSING"] = enableDirBrowsing;
                // Built after EIOBOARD may have been redirected above, so for an existing site it
                // points into that site's folder.
                session["WEB_CONFIG_FILE_PATH"] = Helper.FixPath(session["EIOBOARD"]) + "web.config";

                preview.AppendLine(String.Format("      Enable Directory Browsing : {0}", session["ENABLE_DIR_BROWSING"]));
                preview.AppendLine(Environment.NewLine);

                // Runs after SQL_SERVER_NAME and SQL_SERVER_INSTANCE are settled, and only when
                // IS_LATEST_INSTALLER is not TRUE.
                if (!session["IS_LATEST_INSTALLER"].Equals(TRUE))
                {
                    SaveNewSQLInstanceInfoInRegistry(session);
                }

                // ACTION_PREVIEW is written last, so it is set only when every step above
                // succeeded.
                session["ACTION_PREVIEW"] = preview.ToString();
            }
            catch (Exception exception)
            {
                UpdateLog(session, actionMethod, HelperLibrary.MessageType.ErrorMsgWithIgnore, exception);
            }
            finally
            {
                // Runs even after an exception, seeing whatever properties were settled up to that
                // point.
                InitializeFeatureInstallState(session);
            }
            UpdateLog(session, actionMethod, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        #endregion

        #region Error Handler

        /// <summary>
        /// Shows Error Dialog
        /// </summary>
        /// <param name="session">MSI Session</param>
        /// <param name="actionMethod">Custom Action Method</param>
        /// <param name="errMsg">Error Message</param>
        /// <param name="msgType">HelperLibrary.MessageType</param>
        /// <returns>ActionResult</returns>
        private static ActionResult ShowErrorDialog(Session session, String actionMethod, HelperLibrary.MessageType msgType, String errMsg, Exception exception)
        {
            // Maps the user's answer to an error box into an ActionResult: Cancel gives Failure,
            // OK and Ignore give Success, Retry reruns the action, and any other answer keeps this
            // initial Success. An exception while showing the box or retrying yields Failure and a
            // plain message box.
            ActionResult result = ActionResult.Success;
            try
            {
                DialogResult dialogResult;
                String captionMsg = String.Empty, dialogHeader = String.Empty;

                bool isNetEx = false;

                // A message mentioning "Internet connection" marks a network problem, which is
                // never escalated to an ignorable error below.
                if (!String.IsNullOrEmpty(errMsg) && errMsg.Contains("Internet connection")) {
                    isNetEx = true;
                }

                // Escalation to ErrorMsgWithIgnore needs all four: RETRY_MSG equals "{}", not a
                // network error, IS_ADVANCED_MODE is TRUE, and the type is not already
                // ErrorMsgWithIgnore.
                if (session["RETRY_MSG"].Equals("{}") && !isNetEx && session["IS_ADVANCED_MODE"].Equals(TRUE) && !msgType.Equals(HelperLibrary.MessageType.ErrorMsgWithIgnore)) {
                    msgType = HelperLibrary.MessageType.ErrorMsgWithIgnore;
                }

                // The log file path is passed as the dialog header; the caption says "failed!"
                // only for the three error message types, e.g. actionMethod "LoadActionInfo" with
                // ErrorMsg gives a caption ending "Custom Action [LoadActionInfo] failed!".
                dialogHeader = session["LOG_FULL_PATH"];
                captionMsg = msgType.Equals(HelperLibrary.MessageType.ErrorMsg) || msgType.Equals(HelperLibrary.MessageType.ErrorMsgWithIgnore) || msgType.Equals(HelperLibrary.MessageType.ErrorMsgWithNoAction) ?
                    String.Format("Custom Action [{0}] failed!", actionMethod) : String.Format("Custom Action [{0}]", actionMethod);
                captionMsg = String.Format("Sytaria Workplace Server Installer: {0}", captionMsg);

                // With an exception the box shows the exception; without one it shows errMsg
                // prefixed with "Info: ".
                if (exception != null)                {
					dialogResult = AdvMessageBoxExt.Show(exception, captionMsg, msgType, dialogHeader);
				} else {
					dialogResult = AdvMessageBoxExt.Show(String.Format("Info: {0}", errMsg), captionMsg, msgType, dialogHeader);
				}

                switch (dialogResult)
                {
                    case DialogResult.Retry:
                        // Retry looks up the failed action by name and runs it again, so
                        // actionMethod must be the name of a public static method of this class
                        // taking only a Session. The retried run's result becomes this call's.
                        result = (ActionResult)typeof(CustomActions).GetMethod(actionMethod).Invoke(null, new Object[] { session });
                        break;
                    case DialogResult.Cancel:
                        result = ActionResult.Failure;
                        break;
                    case DialogResult.Ignore:
                        result = ActionResult.Success;
                        // In advanced mode, ignoring an error also sets SKIP_DB to "checked",
                        // which the SKIP_DB checks in LoadActionInfo then read.
                        if (session["IS_ADVANCED_MODE"].Equals(TRUE))
                        {
                            session["SKIP_DB"] = "checked";
                        }
                        break;
                    case DialogResult.OK:
                        result = ActionResult.Success;
                        break;                    
                }
            }
            catch (Exception exInner)
            {
                // Exceptions from a reflected Retry arrive wrapped in an outer exception, so the
                // inner exception's message is shown when present.
                result = ActionResult.Failure;
                MessageBox.Show((exInner.InnerException ?? exInner).Message, "Error");
            }

            return result;
        }

        /// <summary>
        /// Shows Alert Message if Old SQL Instance is Found
        /// </summary>
        /// <param name="oldInstance">Old SQL Instance Name</param>
        /// <param name="oldInstanceVersion">Old SQL Instance Version</param>
        /// <param name="isDefaultInstance">Whether the Old SQL Instance is the Default Instance</param>
        /// <returns>DialogResult</returns>
        public static DialogResult ShowMigrationAlert(String oldInstance, String oldInstanceVersion, Boolean isDefaultInstance)
        {
            // Warns about an unsupported old SQL instance. For a default instance the user chooses
            // Uninstall (Yes), Don't Uninstall (No) or Cancel; otherwise only Continue (OK) or
            // Cancel is offered, so callers must handle both button sets.
            StringBuilder message = new StringBuilder();
            String caption = string.Empty;
            DialogResult dialogResult;

            if (isDefaultInstance)
            {
                message.AppendLine(String.Format("The current instance of SQL Server \"{0}\", is SQL version {1}.", oldInstance, oldInstanceVersion));
                message.AppendLine();
                message.AppendLine("This version is no longer supported by EIOBoard. You must either install a new instance of SQL, or migrate your EIOBoard database to an existing, more recent instance.");
                message.AppendLine();
                message.AppendLine(String.Format("If you choose to uninstall the {0} instance \"{1}\", ", oldInstanceVersion, oldInstance));
                message.AppendLine("The EIOBoard database will be backed up, all databases on that instance will be deleted.");
                message.AppendLine();
                message.AppendLine(String.Format("If you choose to not uninstall the {0} instance \"{1}\", ", oldInstanceVersion, oldInstance));
                message.AppendLine("It will not be impacted.");
                message.AppendLine("After the upgrade, you may remove it manually if desired.");

                String alertMessage = message.ToString();

                // Button captions are assigned before Register, and Unregister follows straight
                // after Show, so the relabeling brackets this one box.
                MessageBoxManager.Yes = "Uninstall";
                MessageBoxManager.No = "Don't Uninstall";
                MessageBoxManager.Cancel = "Cancel";

                MessageBoxManager.Register();

                dialogResult = MessageBox.Show(alertMessage, String.Format("Uninstall SQL Server {0}", oldInstanceVersion),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1,
                (MessageBoxOptions)0x00040000);

                MessageBoxManager.Unregister();
            }
            else
            {
                message.AppendLine(String.Format("The current instance of SQL Server \"{0}\", is SQL version {1}.", oldInstance, oldInstanceVersion));
                message.AppendLine();
                message.AppendLine("This version is no longer supported by EIOBoard. You must either install a new instance of SQL, or migrate your EIOBoard database to a more recent instance.");
                message.AppendLine();
                message.AppendLine(String.Format("The {0} instance \"{1}\" will not impacted.", oldInstanceVersion, oldInstance));
                message.AppendLine("After the upgrade, you may remove it manually if desired.");

                String alertMessage = message.ToString();

                MessageBoxManager.OK = "Continue";
                MessageBoxManager.Cancel = "Cancel";

                MessageBoxManager.Register();

                dialogResult = MessageBox.Show(alertMessage, String.Format("Uninstall SQL Server {0}", oldInstanceVersion),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1,
                (MessageBoxOptions)0x00040000);

                MessageBoxManager.Unregister();
            }

            return dialogResult;
        }

        #region Util Functions

        /// <summary>
        /// Finds the Detail.txt of the newest SQL Server setup run through the registry's Bootstrap
        /// entry and returns its path, or "{}" when any step finds nothing or throws.
        /// GetSQLVersionNo runs before the try, so its exceptions are not caught here.
        /// </summary>
        public static String GetInstallLogPath(String version, String Platform)
        {
            String logDetailsPath = "{}";
            Boolean installedFromSQlExpress = false;

            String bootstrapPath = "{}";
            String bootstrapReleaseFullPath = logDetailsPath;

            String sqlServerVersion = GetSQLVersionNo(version).ToString();

            try
            {
                String registrySubKey;

                String bootstrapFullPath = "{}";

                // Platform strings containing "86" or "32", such as "x86" or "Win32", select the
                // 32-bit key; anything else, such as "x64", selects the 64-bit key. A null
                // Platform throws and the catch returns "{}".
                if (Platform.ToUpper().Contains("86") || Platform.ToUpper().Contains("32"))
                {
                    registrySubKey = REGISTRY_SUB_KEY_FOR_SQL_SERVER_X86;
                }
                else
                {
                    registrySubKey = REGISTRY_SUB_KEY_FOR_SQL_SERVER_X64;
                }

                // The version number gets a trailing "0" as the key segment; e.g. if
                // GetSQLVersionNo gives 15, the key ends "\150\".
                registrySubKey = registrySubKey + "\\" + sqlServerVersion + "0\\";
                bootstrapFullPath = registrySubKey + "Bootstrap";

                String sqlServerVersionFullReleaseName = registrySubKey + "Bootstrap Release";
                String sqlServerVersionFullReleaseName2 = registrySubKey + "SQLServer" + version;
                String sqlServerVersionFullReleaseName3 = registrySubKey + "SQL" + version;

                //Check Bootstrap Key Exist or Not
                if (isRegistryKeyExists(bootstrapFullPath))
                {
                    // Get Bootstrap DIR
                    bootstrapPath = GetRegistryKeyValue(bootstrapFullPath, BOOTSTRAP_DIR);

                    // A "{}" result from GetRegistryKeyValue is handled as no Bootstrap directory,
                    // and "{}" is returned.
                    if (!bootstrapPath.Equals("{}"))
                    {
                        bootstrapPath = Helper.FixPath(bootstrapPath);

                        // Get Releases LOG path
                        if (isRegistryKeyExists(sqlServerVersionFullReleaseName))
                        {
                            // Any one of three release keys counts: "Bootstrap Release",
                            // "SQLServer" plus version, or "SQL" plus version, all under the same
                            // version key.
                            installedFromSQlExpress = true;
                        }
                        else if (isRegistryKeyExists(sqlServerVersionFullReleaseName2))
                        {
                            installedFromSQlExpress = true;
                        }
                        else if (isRegistryKeyExists(sqlServerVersionFullReleaseName3))
                        {
                            installedFromSQlExpress = true;
                        }

                        if (installedFromSQlExpress)
                        {
                            bootstrapPath = String.Format("{0}\\log", bootstrapPath);

                            // Get Current Dir
                            if (Directory.Exists(bootstrapPath))
                            {
                                // Only the most recently created folder under the log directory,
                                // as chosen by GetLastCreatedDirectory, is checked for Detail.txt.
                                String lastDirCreated = GetLastCreatedDirectory(bootstrapPath);
                                if (!String.IsNullOrEmpty(lastDirCreated))
                                {
                                    bootstrapReleaseFullPath = String.Format(@"{0}\{1}\Detail.txt", bootstrapPath, lastDirCreated);

                                    if (File.Exists(bootstrapReleaseFullPath))
                                    {
                                        logDetailsPath = bootstrapReleaseFullPath;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Exceptions in the try are swallowed; the result is then "{}", since logDetailsPath
            // is assigned only as the very last step.
            return logDetailsPath;
        }

        /// <summary>
        /// Same search without the registry: fixed Setup Bootstrap\Log folders under Program Files
        /// on drive C, preferring the 64-bit one, with the version number plus "0" as the folder
        /// name.
        /// </summary>
        public static String GetInstallLogDefaultPath(String version, String Platform)
        {
            String logPath, x86LogDir, x64LogDir, logDetailsPath;
            String sqlServerVersion = GetSQLVersionNo(version).ToString();

            logDetailsPath = logPath = "{}";
            String newVersionLogFileDir = String.Empty;

            x86LogDir = String.Format(@"C:\Program Files (x86)\Microsoft SQL Server\{0}0\Setup Bootstrap\Log", sqlServerVersion);
            x64LogDir = String.Format(@"C:\Program Files\Microsoft SQL Server\{0}0\Setup Bootstrap\Log", sqlServerVersion);

            try
            {
                // If neither folder exists, logPath keeps "{}" and is passed to Directory.Exists
                // as it is.
                if (Directory.Exists(x64LogDir))
                {
                    logPath = x64LogDir;
                }
                else if (Directory.Exists(x86LogDir))
                {
                    logPath = x86LogDir;
                }

                // Get Current Dir
                if (Directory.Exists(logPath))
                {
                    newVersionLogFileDir = GetLastCreatedDirectory(logPath);
                    if (!String.IsNullOrEmpty(newVersionLogFileDir))
                    {
                        // logPath is reused for the candidate file; e.g. a newest folder "R1"
                        // gives ...\Log\R1\Detail.txt, returned only if that file exists.
                        logPath = String.Format(@"{0}\{1}\Detail.txt", logPath, newVersionLogFileDir);

                        if (File.Exists(logPath))
                        {
                            logDetailsPath = logPath;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return logDetailsPath;
        }


        #endregion

        #endregion

        #region Logging

        /// <summary>
        /// Shortcut overloads: a missing message becomes "" and a missing exception becomes null
        /// before the five-argument UpdateLog is called.
        /// </summary>
        private static ActionResult UpdateLog(Session session, String actionMethod, HelperLibrary.MessageType msgType)
        {
            return UpdateLog(session, actionMethod, msgType, "");
        }

        private static ActionResult UpdateLog(Session session, String actionMethod, HelperLibrary.MessageType msgType, String msg)
        {
            return UpdateLog(session, actionMethod, msgType, msg, null);
        }

        #endregion
    }
}
