/*
 * Holds the installer custom actions' shared data shapes and the code that turns SQL Server
 * settings into a configured Helper object. Settings arrive as separate values, as a SQLBackup
 * object or as a connection string. GetConnectionStringKeysAndValues splits a connection string
 * into attribute/value pairs by scanning for the names in ConnStringAttributes, and
 * GetHelperInstance copies the pieces onto a Helper tied to the installer Session. Every
 * GetHelperInstance overload finishes by calling GetSQLInstanceName on the chosen server, and
 * parsed pairs are written to the installer log with password values masked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using System.IO;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using HelperLibrary;
using System.ServiceModel.Syndication;


namespace Sytaria.EIOBoard.CustomAction
{
    public partial class CustomActions
    {
        #region globals

        /// <summary>
        /// Installation settings grouped as one value; apart from WindowsAuth, every setting,
        /// including the Skip flags and AdvancedMode, is kept as a string.
        /// </summary>
        private struct EIOBoardRegistryEntry
        {
            public string DBServer;
            public string DBName;
            public string DBUserName;
            public string DBPassword;
            public string DBBackupLocation;
            public bool WindowsAuth;
            public string AppDir;
            public string InstallationKey;
            public string WebsiteLocation;
            public string SiteBindings;
            public string SiteName;
            public string SitePhysicalPath;
            public string SiteAccessPolicy;
            public string SiteDirBrowsing;
            public string VirtualDir;
            public string AdvancedMode;
            public string SkipDB;
            public string SkipIIS;
            public string SkipWeb;
            public string SkipEBServer;
            public string Version;
        }

        /// <summary>
        /// Numbering starts at 1, so default(RegistryKeyAction), which is 0, matches none of the
        /// named actions.
        /// </summary>
        public enum RegistryKeyAction
        {
            Open = 1,
            Read = 2,
            Write = 3,
            Create = 4,
            Update = 5,
            Delete = 6,
            Import = 7,
            Export = 8

        }

        /// <summary>
        /// Same fields as EIOBoardRegistryEntry plus MigrateDB and InstallSSMS; being a struct, it
        /// is copied on assignment, so changes made to a copy do not reach the original.
        /// </summary>
        private struct InstallInfo
        {
            public string DBServer;
            public string DBName;
            public string DBUserName;
            public string DBPassword;
            public string DBBackupLocation;
            public bool WindowsAuth;
            public string AppDir;
            public string InstallationKey;
            public string WebsiteLocation;
            public string SiteBindings;
            public string SiteName;
            public string SitePhysicalPath;
            public string SiteAccessPolicy;
            public string SiteDirBrowsing;
            public string VirtualDir;
            public string AdvancedMode;
            public string SkipDB;
            public string SkipIIS;
            public string SkipWeb;
            public string SkipEBServer;
            public string Version;
            public string MigrateDB;
            public string InstallSSMS;
        }

        #endregion

        /// <summary>
        /// Input for the GetHelperInstance overload that takes a SQLBackup; that overload reads
        /// every property here except useDefaultBackupLocation.
        /// </summary>
        public class SQLBackup
        {
            public string databaseName { get; set; }
            public string serverName { get; set; }
            public string userName { get; set; }
            public string pswd { get; set; }
            public bool windowsAuth { get; set; }
            public bool useDefaultBackupLocation { get; set; }
            public string backupFilePath { get; set; }
        }

        public class SQLInstances
        {
            public string InstanceName { get; set; }
            public string Version { get; set; }
        }

        public class ConfigInfo
        {
            public string sectionGroup { get; set; }
            public string sectionName { get; set; }
            public string attribute { get; set; }
        }

        

        /// <summary>
        /// Convenience overload with no server, database or credentials: all strings are empty and
        /// WindowsAuth is false, so GetSQLInstanceName is called with an empty server name.
        /// </summary>
        private static Helper GetHelperInstance(Session session)
        {
            return GetHelperInstance(session, String.Empty, false, String.Empty, String.Empty, String.Empty, String.Empty);
        }

        /// <summary>
        /// Null or empty server, user, password and database arguments all become String.Empty, but
        /// backupFilePath is copied as given, so it may stay null.
        /// </summary>
        private static Helper GetHelperInstance(Session session, string sqlServername, bool windowsAuth, string dbUsername, string dbPassword, string dbName, string backupFilePath)
        {
            Helper helper = new Helper();

            helper.CurrentSession = session;
            helper.Server = string.IsNullOrEmpty(sqlServername) ? String.Empty : sqlServername;
            helper.WindowsAuth = windowsAuth;
            helper.Username = string.IsNullOrEmpty(dbUsername) ? String.Empty : dbUsername;
            helper.Password = string.IsNullOrEmpty(dbPassword) ? String.Empty : dbPassword;
            helper.Database = string.IsNullOrEmpty(dbName) ? String.Empty : dbName;
            helper.BackupFilePath = backupFilePath;

            // Runs last because it depends on helper.Server already being normalised to a non-null
            // string.
            helper.SQLService = GetSQLInstanceName(helper.Server);

            return helper;
        }

        /// <summary>
        /// Same mapping as the string-argument overload, taking the values from a SQLBackup; a null
        /// sqlBackUpInfo throws NullReferenceException on the first property read.
        /// </summary>
        private static Helper GetHelperInstance(Session session, SQLBackup sqlBackUpInfo)
        {
            Helper helper = new Helper();

            helper.CurrentSession = session;
            helper.Server = string.IsNullOrEmpty(sqlBackUpInfo.serverName) ? String.Empty : sqlBackUpInfo.serverName;
            helper.WindowsAuth = sqlBackUpInfo.windowsAuth;
            helper.Username = string.IsNullOrEmpty(sqlBackUpInfo.userName) ? String.Empty : sqlBackUpInfo.userName;
            helper.Password = string.IsNullOrEmpty(sqlBackUpInfo.pswd) ? String.Empty : sqlBackUpInfo.pswd;
            helper.Database = string.IsNullOrEmpty(sqlBackUpInfo.databaseName) ? String.Empty : sqlBackUpInfo.databaseName;
            helper.BackupFilePath = sqlBackUpInfo.backupFilePath;

            helper.SQLService = GetSQLInstanceName(helper.Server);

            return helper;
        }

        /// <summary>
        /// Splits a connection string into a dictionary by searching for each name in
        /// ConnStringAttributes; a name's value runs from just after it up to the earliest
        /// following name that is itself preceded by ";". Keys are the array spellings unless
        /// updateAttrName is true, in which case GetKeyName folds synonyms. Any exception is logged
        /// and the pairs found so far are returned; null or empty input yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> GetConnectionStringKeysAndValues(Session session, string connectionstring, bool updateAttrName = false)
        {
            Dictionary<string, string> keyValues = new Dictionary<string, string>();
            try
            {
                if (!string.IsNullOrEmpty(connectionstring))
                {
                    int startIndex = 0; int index = 0;
                    // The leading ";" lets the first attribute pass the same preceded-by-semicolon
                    // test as the others, e.g. "Server=db1;Database=App" becomes
                    // ";Server=db1;Database=App".
                    connectionstring = string.Format(";{0}", connectionstring.Trim());
                    string connStrAtt = connectionstring;
                    string connValue = connStrAtt;

                    foreach (string attribute in ConnStringAttributes)
                    {
                        startIndex = index = 0;
                        // Matching ignores case, and only the first occurrence of the name is
                        // tested; if the text before it does not end in ";", the name is skipped.
                        if (connectionstring.ToLower().Contains(attribute.ToLower()))
                        {
                            index = connectionstring.IndexOf(attribute, StringComparison.InvariantCultureIgnoreCase);
                            var substrConnstr = connectionstring.Substring(0, index).Trim();

                            if (substrConnstr.EndsWith(";"))
                            {
                                startIndex = connectionstring.IndexOf(attribute, StringComparison.InvariantCultureIgnoreCase);
                                connStrAtt = connectionstring.Substring(startIndex + attribute.Length).Trim();
                                connValue = connStrAtt;

                                // Each later name found cuts connStrAtt back to the text before
                                // it, so the remainder shrinks to the first value. Trace: for
                                // "Server", the remainder "=db1;Database=App;User ID=sa" is cut at
                                // "User ID" to "=db1;Database=App;" and then at "Database" to
                                // "=db1;".
                                foreach (string otherAttribute in ConnStringAttributes)
                                {
                                    index = 0;
                                    if (connStrAtt.ToLower().Contains(otherAttribute.ToLower()))
                                    {
                                        index = connStrAtt.IndexOf(otherAttribute, StringComparison.InvariantCultureIgnoreCase);
                                        substrConnstr = connStrAtt.Substring(0, index).Trim();

                                        if (substrConnstr.EndsWith(";"))
                                        {
                                            connStrAtt = substrConnstr;
                                            connValue = connStrAtt;
                                        }
                                    }
                                }

                                // Strips the leading "=" and one trailing ";", so "=db1;" becomes
                                // "db1"; the Trim calls also remove spaces around "=", so "Server
                                // = db1" gives "db1" as well.
                                connValue = connValue.Trim();
                                if (connValue.StartsWith("=")) { connValue = connValue.Substring(1); }
                                if (connValue.EndsWith(";")) { connValue = connValue.Remove(connValue.Length - 1); }

                                // With updateAttrName true, "Data Source" and "Server" both become
                                // "Server"; the Contains check below keeps the first in
                                // ConnStringAttributes order, so the "Data Source" value wins.
                                var keyname = updateAttrName ? GetKeyName(attribute) : attribute;

                                if (!keyValues.Keys.Contains(keyname))
                                    keyValues.Add(keyname, connValue.Trim());
                            }

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged rather than thrown, so callers cannot tell a failed parse from
                // a string that simply has fewer attributes.
                UpdateLog(session, "GetConnectionStringKeysAndValues", HelperLibrary.MessageType.ErrorMsg, ex);
            }
            finally
            {
                // Runs on success and failure alike, logging every parsed pair; values under the
                // keys "Password" or "Pwd", in any case, are replaced by asterisks.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=============================Connection Information=======================");
                sb.AppendLine();
                foreach (KeyValuePair<string, string> val in keyValues)
                {
                    bool isSecret = val.Key.Equals("Password", StringComparison.OrdinalIgnoreCase) || val.Key.Equals("Pwd", StringComparison.OrdinalIgnoreCase);
                    sb.AppendLine(String.Format("Key: {0} || Value: {1}", val.Key, isSecret ? "********" : val.Value));
                }
                sb.AppendLine();
                sb.AppendLine("==========================================================================");
                sb.AppendLine();
                session.Log(sb.ToString());
            }


            return keyValues;
        }


        /// <summary>
        /// Formats key name in conn string to new format
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string GetKeyName(string key)
        {
            //Remove = & ; and convert to lower string
            key = key.Replace(";", "").Replace("=", "").ToLower();

            // Names not listed fall through unchanged apart from the stripping and lowercasing
            // above, e.g. "Min Pool Size" becomes "min pool size".
            switch (key)
            {
                case "data source":
                case "server":
                    key = "Server";
                    break;

                case "user id":
                case "uid":
                    key = "User ID";
                    break;

                case "password":
                case "pwd":
                    key = "Password";
                    break;

                case "initial catalog":
                case "database":
                    key = "Database";
                    break;
            }

            return key;
        }


        /// <summary>
        /// Returns true only when Server, User ID, Password and Database are all present with
        /// non-empty values; any exception is swallowed and gives false.
        /// </summary>
        public static bool isValidConnectionString(Session session, string strCon)
        {
            bool result = false;
            try
            {
                // The two-argument overload maps synonyms first ("Data Source", "Uid", "Pwd" and
                // "Initial Catalog" become "Server", "User ID", "Password" and "Database"), so
                // either spelling passes the check.
                var keyValues = GetConnectionStringKeysAndValues(session, strCon);

                // Dictionary lookups use the default ordinal, case-sensitive comparer, so the keys
                // must match these exact spellings.
                if (keyValues.Keys.Contains("Server") && keyValues.Keys.Contains("User ID")
                        && keyValues.Keys.Contains("Password") && keyValues.Keys.Contains("Database"))
                    if (!string.IsNullOrEmpty(keyValues["Server"]) && !string.IsNullOrEmpty(keyValues["User ID"])
                        && !string.IsNullOrEmpty(keyValues["Password"]) && !string.IsNullOrEmpty(keyValues["Database"]))
                    {
                        result = true;
                    }
            }
            catch (Exception)
            {
                //do nothing
            }

            return result;
        }

        /// <summary>
        /// Parses a SQL-authenticated connection string; missing parts become String.Empty and
        /// WindowsAuth is always false. Synonyms such as "Data Source" or "Uid" are mapped to
        /// "Server", "User ID", "Password" and "Database" first.
        /// </summary>
        private static Helper GetHelperInstance(Session session, string strCon)
        {
            // updateAttrName is left false here, so keys carry the spellings from
            // ConnStringAttributes and only entries named exactly Server, User ID, Password and
            // Database are copied; any field without such an entry stays empty.
            var keyValues = GetConnectionStringKeysAndValues(session, strCon);

            Helper helper = new Helper();

            helper.CurrentSession = session;
            helper.Server = keyValues.Keys.Contains("Server") ? keyValues["Server"] : String.Empty;
            // Connection-string input is always treated as SQL login credentials, and this
            // overload leaves BackupFilePath unset.
            helper.WindowsAuth = false;
            helper.Username = keyValues.Keys.Contains("User ID") ? keyValues["User ID"] : String.Empty;
            helper.Password = keyValues.Keys.Contains("Password") ? keyValues["Password"] : String.Empty;
            helper.Database = keyValues.Keys.Contains("Database") ? keyValues["Database"] : String.Empty;

            helper.SQLService = GetSQLInstanceName(helper.Server);

            return helper;
        }

        /// <summary>
        /// A site name with a list of per-site settings; AccessPolicy is nullable, so an unset
        /// value can be told apart from 0.
        /// </summary>
        public class SiteConfig
        {
            public string Name { get; set; }
            public List<ConfigProperty> Values { get; set; }
        }

        public class ConfigProperty
        {
            public int? AccessPolicy { get; set; }
            public string DirectoryBrowsing { get; set; }
        }

        /// <summary>
        /// Order matters: it sets the order in which attributes are parsed and, for keys that
        /// collide after GetKeyName, which synonym is kept. Because the array is public, static and
        /// mutable, a change made anywhere affects every later parse.
        /// </summary>
        public static string[] ConnStringAttributes = new string[] {
            "Data Source", "Server", "User ID", "Uid", "Password", "Pwd", "Initial Catalog", "Database",
                "Min Pool Size", "Max Pool Size", "Integrated Security", "Persist Security Info", "Trusted_Connection",
                "Encrypt", "Connection Timeout", "Application Name", "Async", "AttachDBFilename", "extended properties",
                "Initial File Name", "Connect Timeout", "Connection Lifetime", "Context Connection", "Connection Reset",
                "Current Language", "Address", "Addr", "Network Address", "Enlist", "Failover Partner", "Load Balance Timeout",
                "MultipleActiveResultSets", "Network Library", "Net", "Packet Size", "Pooling", "Replication", "Transaction Binding",
                "TrustServerCertificate", "Type System Version", "User Instance", "Workstation ID"
        };

        /// <summary>
        /// Maps SQL Server release years to their major version numbers, 9 for 2005 and 10 for
        /// 2008.
        /// </summary>
        public static Dictionary<string, int> UnsupportedSQLVersions = new Dictionary<string, int> { { "2005", 9 }, { "2008", 10 } };
    }
}
