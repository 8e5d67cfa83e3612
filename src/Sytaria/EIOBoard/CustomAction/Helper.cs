using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Text.RegularExpressions;
using System.Management;
using Microsoft.Deployment.WindowsInstaller;

namespace Sytaria.EIOBoard.CustomAction
{
    /// <summary>
    /// Helper class
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Property to store exception raised, if any
        /// </summary>
        public Exception Exception { get; set; }
        /// <summary>
        /// Property to store error message
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Property to store Server name
        /// </summary>
        public string Server { get; set; }
        /// <summary>
        /// Property to store authentication type
        /// </summary>
        public bool WindowsAuth { get; set; }
        /// <summary>
        /// Property to store Username to access SQL Server
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Property to store Password to access SQL Server
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// Property to store Database name
        /// </summary>
        public string Database { get; set; }
        /// <summary>
        /// Property to store Backup File Path
        /// </summary>
        public string BackupFilePath { get; set; }
        public string OrganizationSys { get; set; }
        public string OrganizationName { get; set; }
        public string RegistrationCode { get; set; }
        /// <summary>
        /// Property to store SQL Server Server Collation
        /// </summary>
        public string SQLCollation { get; set; }
        /// <summary>
        /// Property to store SQL Server Version
        /// </summary>
        public string SQLVersion { get; set; }
        /// <summary>
        /// Property to store SQL Server Platform
        /// </summary>
        public string SQLPlatform { get; set; }
        /// <summary>
        /// Property to store SQL Server Service Account
        /// </summary>
        public string SQLServiceAccount { get; set; }
        /// <summary>
        /// Property to store SQL Server Instance
        /// </summary>
        public string SQLInstance { get; set; }
        /// <summary>
        /// Property to store SQL Server Service Name
        /// </summary>
        public string SQLService { get; set; }
        /// <summary>
        /// Property to store Backup File Directory
        /// </summary>
        public string BackupFileDir { get; set; }
        /// <summary>
        /// Property to check AND set SQL Instance service runnung status
        /// </summary>
        public bool SkipSQLServiceRunningCheck { get; set; }

        /// <summary>
        /// Property to take an instance of Current Session running in MSI/EXE
        /// </summary>
        public Session CurrentSession { get; set; }

        /// <summary>
        /// Method to check SQL Server service running or not
        /// </summary>
        /// <param name="service">SQL Server Instance</param>
        /// <returns>true if Service is running, else false</returns>
        public bool IsSQLServiceRunning(string service)
        {
            // The check waits 5 seconds after Start, shows a message, then waits 10 more before
            // the final status check, so a slow start blocks for at least 15 seconds plus the time
            // the message box is open.
            bool instanceFound = false, namedInstanceFound = false;
            bool result = false;
            ErrorMessage = string.Empty;
            string message = string.Empty, serviceName = service.ToUpper();

            // Named instances run as "MSSQL$NAME", so "SQLEXPRESS" is looked up as
            // "MSSQL$SQLEXPRESS" and the bare name still matches a default "MSSQLSERVER" service.
            string namedInstanceService = string.Format("MSSQL${0}", serviceName);
            try
            {
                ServiceController[] scServices = ServiceController.GetServices(Environment.MachineName);
                SQLService = serviceName;
                foreach (ServiceController scTemp in scServices)
                {
                    if (scTemp.DisplayName.ToUpper().Contains("SQL SERVER"))
                    {
                        // The service name is matched first as given, then as "MSSQL$" plus the
                        // name; the second match also sets namedInstanceFound, so SQLService
                        // becomes the prefixed name.
                        instanceFound = (scTemp.ServiceName.ToUpper().Equals(serviceName) ? true : (namedInstanceFound = scTemp.ServiceName.ToUpper().Equals(namedInstanceService)));
                        if (instanceFound)
                        {
                            if (namedInstanceFound)
                            {
                                SQLService = namedInstanceService;
                            }

                            // If found Service is not running
                            if (!scTemp.Status.Equals(ServiceControllerStatus.Running))
                            {
                                // Start throws if the caller lacks rights to control the service;
                                // the catch below records that as the error rather than letting it
                                // escape.
                                scTemp.Start();
                                Thread.Sleep(5000);
                                scTemp.Refresh();
                                // A service that is running by now needs no message and no
                                // further wait.
                                if (!scTemp.Status.Equals(ServiceControllerStatus.Running))
                                {
                                    // If Still Server not even started
                                    if (scTemp.Status.Equals(ServiceControllerStatus.StartPending))
                                    {
                                        message = string.Format("SQL Server Service [{0}] is starting now.{1}Please wait for few second(s)", SQLService, Environment.NewLine);
                                    }
                                    else
                                    {
                                    message = string.Format("SQL Server Service [{0}] is not running.{1}Installer is starting it now. Please wait for few second(s)", SQLService, Environment.NewLine);
                                    }
                                    MessageBox.Show(message,
                                        string.Format("SQL Server Service [{0}]", SQLService),
                                         MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                                    Thread.Sleep(10000);
                                    scTemp.Refresh();
                                }
                            }
                            // After SQL Server Service is up and running
                            if (!scTemp.Status.Equals(ServiceControllerStatus.Running))
                            {
                                // The loop stops at the first matching service even when it failed
                                // to start, so no other entry is tried.
                                break;

                            }
                            result = true;
                            break;
                        }
                    }
                }
                // instanceFound tells "exists but stopped" apart from "not found", which selects
                // one of the two messages below.
                if (!result)
                {
                    if (instanceFound)
                    {
                        ErrorMessage = string.Format("SQL Server Service [{0}] is not running.{1}Please start it manually", SQLService, Environment.NewLine);
                    }
                    else
                    {
                        ErrorMessage = string.Format("SQL Server [{0}] not found", SQLService);
                    }
                }
            }
            catch (Exception exe)
            {
                result = false;
                Exception = exe;
                ErrorMessage = exe.GetBaseException().Message;
            }
            return result;            
        }

        /// <summary>
        /// Method to Test SQL Server connection 
        /// </summary>
        /// <returns>true if connection has been established successfully else return false</returns>
        public bool TestConnection()
        {
            bool result = false;
            try
            {
                // When the running check is skipped, a stopped local service surfaces as a
                // connection error from SMO instead of the friendlier service message.
                if (SkipSQLServiceRunningCheck || (!SkipSQLServiceRunningCheck && IsSQLServiceRunning(SQLService)))
                {
                    Server server = GetServer();
                    // SMO connects lazily; reading the version forces a round trip so a bad server
                    // or login fails here inside the try.
                    string verString = server.Information.Version.ToString();// To make sure, SqlServer Object creation response
                    GetServerInfo(server);
                    result = true;
                    ErrorMessage = string.Empty;
                }
            }
            catch (Exception exe)
            {
                result = false;
                this.Exception = exe;
                this.ErrorMessage = exe.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// Method to check Database exists or not
        /// </summary>
        /// <returns>true if database exists, else false</returns>
        public bool IsDatabaseExists()
        {
            bool result = false;
            try
            {
                Server server = GetServer();
                GetServerInfo(server);
                result = server.Databases.Contains(this.Database);
                if (!result)
                {
                    ErrorMessage = string.Format("EIOBoard Database [{0}] not found at SQL Server [{1}]",
                        this.Database, this.Server);
                }
            }
            catch (Exception exe)
            {
                result = false;
                this.Exception = exe;
                this.ErrorMessage = exe.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// Method to create Database
        /// </summary>
        /// <returns>True if creates successfull</returns>
        public bool CreateDatabase()
        {
            bool result = false;
            try
            {
                // An existing database counts as success, so the method can be called again
                // without failing.
                if (!IsDatabaseExists())
                {
                    StatusMessage("Executing database creation process");
                    Server server = GetServer();
                    // Closing brackets are doubled so a name containing "]" stays inside the
                    // bracketed identifier; a null name becomes empty, which the server rejects.
                    server.Databases["master"].ExecuteNonQuery(string.Format("CREATE DATABASE [{0}] COLLATE SQL_Latin1_General_CP1_CI_AS; ", (this.Database ?? string.Empty).Replace("]", "]]")));
                }
                result = true;
                ErrorMessage = string.Empty;
            }
            catch (Exception exe)
            {
                result = false;
                this.Exception = exe;
                this.ErrorMessage = exe.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// Method to drop database
        /// </summary>
        /// <returns>True on successful database drop</returns>
        public bool DropDatabase()
        {
            bool result = false;
            try
            {
                // A missing database also counts as success.
                if (IsDatabaseExists())
                {
                    StatusMessage("Executing database removal process");
                    Server server = GetServer();
                    Database databaseToDrop = server.Databases[this.Database];
                    if (databaseToDrop != null)
                    {
                        // Open connections would make Drop fail, so every session on the database
                        // is killed first.
                        server.KillAllProcesses(Database);
                        databaseToDrop.Drop();
                    }
                }
                result = true;
                ErrorMessage = string.Empty;
            }
            catch (Exception exe)
            {
                result = false;
                this.Exception = exe;
                this.ErrorMessage = exe.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// Method to execute database script
        /// </summary>
        /// <param name="sql">SQL script to execute</param>
        /// <returns>True on successful execution</returns>
        public bool ExecuteDatabaseScript(string sql)
        {
            bool result = false;
            try
            {
                Server server = GetServer();
                GetServerInfo(server);
                if (server.Databases.Contains(this.Database))
                {
                    server.Databases[this.Database].ExecuteNonQuery(sql);
                    result = true;
                    ErrorMessage = string.Empty;
                }
                else
                {
                    result = false;
                    ErrorMessage = "Database " + this.Database + " not found.";
                }
            }
            catch (Exception exe)
            {
                result = false;
                this.Exception = exe;
                this.ErrorMessage = exe.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// Method to check remote instance of SQL Server
        /// </summary>
        /// <param name="sql">SQL script to execute</param>
        /// <returns>True on successful execution</returns>
        public bool isRemoteSQLInstance(string sql)
        {
            bool result = false;
            try
            {
                Server server = GetServer();
                GetServerInfo(server);
                // The "not found" message names this.Database even though the check is against
                // master.
                if (server.Databases.Contains("master"))
                {
                    DataTable dataTableResult = server.Databases["master"].ExecuteWithResults(sql).Tables[0];
                    // The query must return client_net_address and local_net_address columns; only
                    // the first row is read, and "<local machine>" or equal addresses mean a local
                    // client.
                    if (dataTableResult != null && dataTableResult.Rows.Count > 0 &&
                        dataTableResult.Columns.IndexOf("client_net_address") != -1 &&
                        dataTableResult.Columns.IndexOf("local_net_address") != -1 &&
                        !dataTableResult.Rows[0]["client_net_address"].ToString().Equals("<local machine>") &&
                        !dataTableResult.Rows[0]["client_net_address"].ToString().Equals(dataTableResult.Rows[0]["local_net_address"].ToString()))
                    {
                        result = true;
                    }
                    ErrorMessage = string.Empty;
                }
                else
                {
                    result = false;
                    ErrorMessage = "Database " + this.Database + " not found.";
                }
            }
            catch (Exception exe)
            {
                result = false;
                this.Exception = exe;
                this.ErrorMessage = exe.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// Method to checl Installation code
        /// </summary>
        /// <param name="sql">SQL script to execute</param>
        /// <returns>True on successful execution</returns>
        public bool GetInstallationKey(string sql)
        {
            // Cleared first so a failed or empty lookup never leaves values from an earlier call.
            this.RegistrationCode = "";
            this.OrganizationName = "";
            this.OrganizationSys = "";

            // Starts true, so an empty result still reports success with blank values.
            bool result = true;
            try
            {
                Server server = GetServer();
                GetServerInfo(server);
                if (server.Databases.Contains(this.Database))
                {
                    // Columns are read by position: 0 organisation sys, 1 organisation name, 2
                    // registration code when present. With several rows the last one wins; no rows
                    // leave all three empty.
                    DataTable dataTableResult = server.Databases[this.Database].ExecuteWithResults(sql).Tables[0];
                    if (dataTableResult != null)
                    {
                        foreach (System.Data.DataRow drTemp in dataTableResult.Rows)
                        {
                            if (drTemp != null && drTemp.Table.Columns.Count > 0)
                            {
                                this.OrganizationSys = drTemp[0].ToString();
                                this.OrganizationName = drTemp[1].ToString();
                                if (drTemp.Table.Columns.Count > 2)
                                {
                                    this.RegistrationCode = drTemp[2].ToString();
                                }
                            }
                        }
                    }
                    ErrorMessage = string.Empty;
                }
                else
                {
                    result = false;
                    ErrorMessage = "Database " + this.Database + " not found.";
                }
            }
            catch (Exception exe)
            {
                result = false;
                this.Exception = exe;
                this.ErrorMessage = exe.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// Method to get Server information needed by Installer
        /// </summary>
        /// <param name="server">SQL Server Instance</param>
        public void GetServerInfo(Server server)
        {
            this.SQLCollation = server.Collation;
            this.SQLVersion = server.Information.Version.ToString();
            this.SQLPlatform = server.Information.Platform;
            this.SQLServiceAccount = server.ServiceAccount;
            this.SQLInstance = server.InstanceName;
            this.SQLService = server.ServiceName;
            this.BackupFileDir = server.BackupDirectory;
        }

        public bool BackupDatabase(string sql)
        {
            bool result = false;

            StatusMessage("Please Wait! - Database Backup in progress - this may take some time.");
            try
            {
                Server server = GetServer();
                GetServerInfo(server);
                
                // Success only needs the script to return at least one row; an indexer on a
                // missing database yields null and the call throws into the catch.
                DataTable dataTableResult = server.Databases[this.Database].ExecuteWithResults(sql).Tables[0];
                
                if (dataTableResult != null && dataTableResult.Rows.Count > 0)
                {
                   result = true;
                }
            }
            catch (Exception exe)
            {
                result = false;
                this.Exception = exe;
                this.ErrorMessage = exe.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// Method to evalute database backup progress
        /// </summary>
        /// <param name="sender">Parent object</param>
        /// <param name="e">PercentCompleteEventArgs object</param>
        private void backup_PercentComplete(object sender, PercentCompleteEventArgs e)
        {
            // Not subscribed by BackupDatabase, which runs a script instead of an SMO Backup.
            IncrementProgressBar(e.Percent);
        }

        /// <summary>
        /// Method to execute database restore process
        /// </summary>
        /// <returns>True on successful execution</returns>
        public bool RestoreDatabase()
        {
            bool result = false;
            StatusMessage("Executing database restore process");
            // The progress total is 100 because the restore PercentComplete handler reports
            // percentages.
            ResetProgressBar(100);
            restorePercent = 0;
            try
            {
                Server server = GetServer();
                // Existing sessions block a replacing restore, so they are killed when the
                // database already exists.
                if (server.Databases[this.Database] != null)
                {
                    server.KillAllProcesses(Database);
                }

                Restore restore = new Restore();
                restore.Action = RestoreActionType.Database;
                restore.Database = this.Database;
                // ReplaceDatabase lets the restore overwrite an existing database of the same
                // name.
                restore.ReplaceDatabase = true;
                restore.PercentComplete += new PercentCompleteEventHandler(restore_PercentComplete);
                BackupDeviceItem backupDeviceItem = new BackupDeviceItem(this.BackupFilePath, DeviceType.File);
                restore.Devices.Add(backupDeviceItem);
                // Rows of the file list follow the backup's file order; the code assumes row 0 is
                // the data file and row 1 the log file, and column 0 is the logical name.
                DataTable dataTableResult = restore.ReadFileList(server);
                if (dataTableResult.Rows.Count > 0)
                {
                    // relocate data file into default data folder under Database name
                    string strfilenameFROM = dataTableResult.Rows[0][0].ToString();
                    // Example: DefaultFile "D:\Data" and Database "EIO" gives "D:\Data\EIO.mdf".
                    string strfilenameTO = FixPath(server.DefaultFile) + this.Database + ".mdf";
                    restore.RelocateFiles.Add(new RelocateFile(strfilenameFROM, strfilenameTO));
                }
                if (dataTableResult.Rows.Count > 1)
                {
                    // relocate log file into default log folder under Database name
                    string strfilenameFROM = dataTableResult.Rows[1][0].ToString();
                    string strfilenameTO = FixPath(server.DefaultLog) + this.Database + "_log.ldf";
                    restore.RelocateFiles.Add(new RelocateFile(strfilenameFROM, strfilenameTO));
                }
                restore.SqlRestore(server);
                result = true;
            }
            catch (Exception exe)
            {
                result = false;
                this.Exception = exe;
                this.ErrorMessage = exe.GetBaseException().Message;
            }
            return result;
        }
        
        /// <summary>
        /// Method to evalute restore progress
        /// </summary>
        /// <param name="sender">Parent Object</param>
        /// <param name="e">PercentCompleteEventArgs</param>
        private void restore_PercentComplete(object sender, PercentCompleteEventArgs e)
        {
            // SMO raises this at intervals with the cumulative percent; the bar advances by the
            // part that is new since the last report.
            IncrementProgressBar(e.Percent - restorePercent);
            restorePercent = e.Percent;
        }

        /// <summary>
        /// The restore's percent complete at its last report
        /// </summary>
        private int restorePercent;

        /// <summary>
        /// Method to return server instance
        /// </summary>
        /// <returns>Returns Server instance</returns>
        private Server GetServer()
        {
            Server server;
            // Windows authentication uses the installer's own identity; otherwise the stored login
            // and password are sent.
            if (this.WindowsAuth)
            {
                server = new Server(this.Server);
            }
            else
            {
                server = new Server(GetConnection());
            }
            // Zero removes the statement timeout so long creates, restores and scripts are not cut
            // off.
            server.ConnectionContext.StatementTimeout = 0;
            return server;
        }

        /// <summary>
        /// Method to get server connection
        /// </summary>
        /// <returns>Returns ServerConnection object</returns>
        private ServerConnection GetConnection()
        {
            ServerConnection connection = new ServerConnection();
            connection.ServerInstance = this.Server;
            connection.LoginSecure = false;
            connection.Login = this.Username;
            connection.Password = this.Password;
            return connection;
        }

        /// <summary>
        /// MEthod and update UI status message on Node Setup EXE
        /// </summary>
        /// <param name="status">Status message</param>
        public void StatusMessage(string status)
        {
            Record record = new Microsoft.Deployment.WindowsInstaller.Record(3);
            // Field 1 is read by the setup UI as a command name, field 2 carries the text shown.
            record[1] = "callAddProgressInfo";
            record[2] = status;
            record[3] = "Incrementing tick [1] of [2]";
            this.CurrentSession.Message(InstallMessage.ActionData, record);
            // Pumps Windows messages so the UI can repaint while the calling thread is busy.
            Application.DoEvents();
        }

        /// <summary>
        /// Method to restart progressbat control on Node Setup EXE
        /// </summary>
        /// <param name="totalStatements">Total number of steps</param>
        /// <returns></returns>
        public MessageResult ResetProgressBar(int totalStatements)
        {
            Record record = new Microsoft.Deployment.WindowsInstaller.Record(3);
            // Progress record type 0 resets the bar with field 2 as the total tick count.
            record[1] = 0;
            record[2] = totalStatements;
            record[3] = 0;
            return this.CurrentSession.Message(InstallMessage.Progress, record);
        }

        /// <summary>
        /// Method to increment progressbar on Node Setup EXE
        /// </summary>
        /// <param name="progressPercentage">Steps to increment by</param>
        /// <returns></returns>
        public MessageResult IncrementProgressBar(int progressPercentage)
        {
            Record record = new Microsoft.Deployment.WindowsInstaller.Record(3);
            // Progress record type 2 advances the bar by field 2 ticks.
            record[1] = 2;
            record[2] = progressPercentage;
            record[3] = 0;
            return this.CurrentSession.Message(InstallMessage.Progress, record);
        }

        /// <summary>
        /// Method to validate Application Pool or Web Site Root, Node Root Physical and TemplateUI Physical
        /// </summary>
        /// <param name="path">Check the passed valid path is accessable</param>
        /// <param name="caption">Used in Message string</param>
        /// <param name="message">ref parameter for MessageBox display text</param>
        /// <returns></returns>
        public static bool IsPathWritable(string path, string caption, out string message)
        {
            bool result = false;
            message = string.Empty;
            // A timestamped name keeps the probe file from clashing with existing files; it is
            // written then deleted to prove write access.
            string testFileName = System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".temp";
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    path = FixPath(path);
                    DirectoryInfo dirInfo = new DirectoryInfo(path);
                    if (dirInfo.Exists)
                    {
                        // A null Parent means the path is a drive root, which is rejected.
                        if (dirInfo.Parent != null)
                        {
                            string testFilePath = path + testFileName;
                            using (TextWriter tw = new StreamWriter(testFilePath, true))
                            {
                                tw.Write("test");
                            }
                            File.Delete(testFilePath);
                            result = true;
                        }
                        else
                        {
                            message = "Root drive is not valid.";
                        }
                    }
                    else
                    {
                        message = "Folder does not exists.";
                    }
                }
                else
                {
                    message = "\"" + caption + "\" path is not valid.";
                }
            }
            catch (Exception exe)
            {
                result = false;
                message = exe.Message;
                if (!string.IsNullOrEmpty(message))
                {
                    // The probe file name is stripped from the exception text so the user sees
                    // only the folder.
                    if (message.Contains(testFileName))
                    {
                        message = message.Replace(testFileName, string.Empty);
                    }
                    message = "\"" + caption + "\" path is not valid." + Environment.NewLine + message;
                }
                
            }

            return result;
        }

        /// <summary>
        /// Converts NT_Account names not using the SID format to SID format
        /// </summary>
        /// <param name="Account"></param>
        /// <returns></returns>
        public static string FixAccountName(string Account)
        {
            // "LocalSystem" maps to NT AUTHORITY\SYSTEM, a bare name gets the current user's
            // domain, and ".\name" swaps the dot for that domain.
            if (Account.ToLower().Contains("localsystem"))
            {
                Account = "NT AUTHORITY\\SYSTEM";
            }
            else if (!Account.Contains("\\"))
            {
                Account = string.Format("{0}\\{1}", Environment.UserDomainName, Account);
            }
            else if (Account.Contains(".\\"))
            {
                Account = Account.Replace(".\\", string.Format("{0}\\", Environment.UserDomainName));
            }
            return Account;
        }

        /// <summary>
        /// Adding Full Control Permission to passed Folder for passed Account
        /// </summary>
        /// <param name="dirInfo"></param>
        /// <param name="Account"></param>
        /// <returns></returns>
        public static bool SetACL(DirectoryInfo dirInfo, string Account)
        {
            bool isModified = false;

            System.Security.AccessControl.DirectorySecurity directorySecurity = dirInfo.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
            System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.FullControl;
            System.Security.AccessControl.FileSystemAccessRule newRule;

            // The first rule gives full control on the folder itself only; Set replaces this
            // account's existing allow rules.
            newRule = new System.Security.AccessControl.FileSystemAccessRule(
                    Account,
                    rights,
                    System.Security.AccessControl.InheritanceFlags.None,
                    System.Security.AccessControl.PropagationFlags.NoPropagateInherit,
                    System.Security.AccessControl.AccessControlType.Allow);
            directorySecurity.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Set, newRule, out isModified);
            if (!isModified)
            {
                return false;
            }

            isModified = false;
            System.Security.AccessControl.InheritanceFlags inherit = System.Security.AccessControl.InheritanceFlags.ObjectInherit;
            inherit = inherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit;
            inherit = inherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
            // The second rule is inherit-only, so it grants full control to child files and
            // folders but not the folder again.
            newRule = new System.Security.AccessControl.FileSystemAccessRule(
                    Account,
                    rights,
                    inherit,
                    System.Security.AccessControl.PropagationFlags.InheritOnly,
                    System.Security.AccessControl.AccessControlType.Allow);
            directorySecurity.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, newRule, out isModified);
            if (!isModified)
            {
                return false;
            }

            // Nothing is written to disk unless both rule changes succeeded.
            dirInfo.SetAccessControl(directorySecurity);
            return true;
        }

        /// <summary>
        /// Validate passed Directory path exists or not
        /// </summary>
        /// <param name="dirPath">Folder path to check</param>
        /// <param name="caption">For the Message string</param>
        /// <param name="message">ref Message string</param>
        /// <returns></returns>
        public static bool IsValidDir(string dirPath, string caption, out string message)
        {
            message = string.Format("{0} path is not valid.", caption);
            // "{}" is treated like an empty path, as an unset installer value.
            if (!string.IsNullOrEmpty(dirPath) && !dirPath.Equals("{}"))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
                if (dirInfo.Exists)
                {
                    if(dirInfo.Parent==null)
                        message = string.Format("{0} [{1}] is a root drive, so path is not valid.", caption, dirPath);
                    else
                    {
                        message = string.Empty;
                        return true;
                    }
                }
                else
                {
                    message = string.Format("{0} [{1}] does not exists.", caption, dirPath);
                }
            }
            return false;
        }

        /// <summary>
        /// Validate passed folder present and accessable by Account (Group, Computer, domain user account)
        /// </summary>
        /// <param name="dirPath">Folder path to check</param>
        /// <param name="caption">Message string caption</param>
        /// <param name="sqlServer">SQL Server Instance</param>
        /// <param name="Account">Name of User account to access folder</param>
        /// <param name="message">Return Message</param>
        /// <returns></returns>
        public static bool IsPathAccessible(string dirPath, string caption, string sqlServer, string Account, out string message)
        {
            message = string.Empty;
            try
            {
                // "{}" marks a name that could not be turned into a SID, which skips the ACL check
                // and returns false.
                string AccountSID = "{}";
                Account = FixAccountName(Account);
                NTAccount AccountObj = new NTAccount(Account);
                message = string.Format("[{0}] of SQL Server [{1}]", Account, sqlServer);
                if (AccountObj.IsValidTargetType(typeof(SecurityIdentifier)))
                {
                    AccountSID = AccountObj.Translate(typeof(SecurityIdentifier)).Value;
                }
                
                if (!AccountSID.Equals("{}"))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
                    System.Security.AccessControl.AuthorizationRuleCollection acl = dirInfo.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access)
                        .GetAccessRules(true, true, typeof(SecurityIdentifier));
                    foreach (System.Security.AccessControl.FileSystemAccessRule ace in acl)
                    {
                        // Only an allow rule holding every full-control bit counts; inherited
                        // rules are included by GetAccessRules(true, true).
                        if ((ace.IdentityReference.Value == AccountSID) 
                            && (ace.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                            && ((ace.FileSystemRights & System.Security.AccessControl.FileSystemRights.FullControl) == System.Security.AccessControl.FileSystemRights.FullControl))
                        {
                            message = string.Empty;
                            return true;
                        }
                    }
                    // message is always non-empty here, so missing access always leads to granting
                    // it.
                    if (!message.Equals(string.Empty))
                    {
                        if (SetACL(dirInfo, Account))
                        {
                            message = string.Empty;
                            return true;
                        }
                    }
                }
            }
            catch (Exception exe)
            {
                message = string.Format("{0} [Reason: {1}]", message, exe.Message);
            }
            return false;
        }

        /// <summary>
        /// To fix Drive name or Server name, always end with "\\"
        /// </summary>
        /// <param name="path">path is passed, to return always valid path with "\\" end charactor</param>
        /// <returns></returns>
        public static string FixPath(string path)
        {
            if (!string.IsNullOrEmpty(path) && !path.EndsWith("\\"))
            {
                path = path + "\\";
            }
            return path;
        }

        /// <summary>
        /// Convert r_SqlServer, r_SqlDatabase, r_SqlUsername, r_SqlPassword into Data Source, Initial Catalog, User ID, Password respectively
        /// </summary>
        /// <param name="strCon"></param>
        /// <returns></returns>
        public static string FixConnectionString(string strCon)
        {
            if (!strCon.Equals("{}"))
            {
                // Only keys are replaced, at the start or after a ";" and before "=", so values are
                // kept; the match is case sensitive.
                strCon = Regex.Replace(strCon, @"(?<=(^|;)\s*)(server|database|uid|pwd)(?=\s*=)", key => key.Value == "server" ? "Data Source" : key.Value == "database" ? "Initial Catalog" : key.Value == "uid" ? "User ID" : "Password");
            }
            return strCon;
        }

        /// <summary>
        /// Method to replace System Drive to physical path like "C:\\"
        /// </summary>
        /// <param name="path">path is passed to return physical value of path</param>
        /// <returns></returns>
        public static string FixWebSitePath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (!path.EndsWith("\\"))
                {
                    path = path + "\\";
                }
                if (path.Contains("%SystemDrive%\\"))
                {
                    // Example: "%SystemDrive%\inetpub" becomes "C:\inetpub\" when Windows is on
                    // C:.
                    path = path.Replace("%SystemDrive%\\", Path.GetPathRoot(Environment.SystemDirectory));
                }
            }
            return path;
        }

        public static string GetOSVersion()
        {
            string returnVal = string.Empty;
            Microsoft.Win32.RegistryKey registryKeyRegistration = CustomActions.GetRegistryKey(@"Software\Microsoft\Windows NT\CurrentVersion", Microsoft.Win32.RegistryHive.LocalMachine, true);
            if (registryKeyRegistration != null)
            {
                object value = CustomActions.GetRegistryKeyValue(registryKeyRegistration, "CurrentVersion");
                if (value != null)
                {
                    returnVal = value.ToString();
                }
                if (returnVal.Contains("."))
                {
                    // Example: "6.1" becomes "601".
                    returnVal = returnVal.Replace(".", "0");
                }
            }
            return returnVal;
        }

        public static string GetOSUsername()
        {
            return Environment.UserName;
        }

        public static string GetComputerName()
        {
            return Environment.MachineName;
        }

        public static string GetMacAddress()
        {
            foreach (System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                {
                    if (n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        // Only the first Ethernet interface that is up is used; none found gives
                        // an empty string.
                        return n.GetPhysicalAddress().ToString();
                    }
                }
            }
            return string.Empty;
        }

        public static bool IsPortInUse(int port)
        {
            bool isInUse = false;
            System.Net.NetworkInformation.IPGlobalProperties IPGP = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            System.Net.IPEndPoint[] alistenendpoints = IPGP.GetActiveTcpListeners();

            foreach (System.Net.IPEndPoint endPoint in alistenendpoints)
            {
                if (endPoint.Port == port)
                {
                    isInUse = true;
                    break;
                }
            }
            return isInUse;
        }
    }
}
