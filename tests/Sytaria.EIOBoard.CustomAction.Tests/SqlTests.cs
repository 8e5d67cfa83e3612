/*
 * Exercises the SQL custom actions against instance folders that Instance writes under
 * TestHost.StandInHome. Each folder holds a server.xml with version, platform, collation, service
 * account, an sa login and its databases. Tests pass logins as KEY=value properties built by
 * Login, then read results from session properties or query databases through SMO in Query. Each
 * test uses its own instance name, such as CONN or RESTORE, so folders and databases never collide
 * between tests.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Xunit;

namespace Sytaria.EIOBoard.CustomAction.Tests
{
    /// <summary>
    /// Connection checks, databases, scripts, backups and restore against the SQL
    /// Server stand-in's instance folders.
    /// </summary>
    public class SqlTests
    {
        /// <summary>
        /// Instance writes this password for every sa login, and Login and Query use it.
        /// </summary>
        private const string Password = "Pa55word";

        [Fact]
        public void ConnectionChecksPassWithTheServersInfo()
        {
            // For the local host, Instance returns ".\CONN".
            string server = Instance("CONN", "EIO");
            string[] login = { "SQL_SERVER_NAME=" + server, "DATABASE_USERNAME=sa", "DATABASE_PASSWORD=" + Password, "DATABASE_NAME=EIO" };

            Session test = TestHost.Run("TestSqlConnection", login).Session;
            Assert.Equal("Passed", test["CUSTOM_ACTION_RESULT"]);
            // Each reported property comes from server.xml. The service name is MSSQL$ followed by
            // the instance, here MSSQL$CONN.
            Assert.Equal("False", test["IS_REMOTE_SQL_INSTANCE"]);
            Assert.Equal("15.0.2000.5", test["EXIST_SQL_SERVER_VERSION"]);
            Assert.Equal("SQL_Latin1_General_CP1_CI_AS", test["EXIST_SQL_SERVER_COLLATION"]);
            Assert.Equal("NT x64", test["EXIST_SQL_SERVER_PLATFORM"]);
            Assert.Equal("CONN", test["EXIST_SQL_SERVER_INSTANCE"]);
            Assert.Equal("MSSQL$CONN", test["EXIST_SQL_SERVER_SERVICE_NAME"]);
            Assert.Equal("Passed", TestHost.Run("TestDestinationSqlConnection", login).Session["VALID_DESTINATION_SQL_CONNECTION"]);
            Assert.Equal("Passed", TestHost.Run("VerifySqlInstance", "SQL_SERVER_DEFAULT_INSTANCE_NAME=CONN", "SQL_SERVER_SA_PASS=" + Password).Session["CUSTOM_ACTION_RESULT"]);
            // The source check also needs SHARED_BACKUP_DIRECTORY, so the same login array is
            // extended with it.
            Assert.Equal("Passed", TestHost.Run("VerifySourceSqlConnectoinInfo", login.Concat(new[] { "SHARED_BACKUP_DIRECTORY=" + TestHost.StandInHome }).ToArray()).Session["VALID_SOURCE_SQL_CONNECTION"]);

            // On a host other than local, the server name is the host alone, and it is reported as
            // remote both with sa and with Windows authentication and no credentials.
            Instance("MSSQLSERVER", "EIO", "dbhost");
            var remote = TestHost.Run("isRemoteSQLInstance", "SQL_SERVER_NAME=dbhost", "DATABASE_USERNAME=sa", "DATABASE_PASSWORD=" + Password);
            Assert.Equal(ActionResult.Success, remote.Result);
            Assert.Equal("True", remote.Session["IS_REMOTE_SQL_INSTANCE"]);
            Assert.Equal("True", TestHost.Run("isRemoteSQLInstance", "SQL_SERVER_NAME=dbhost", "USE_WINDOWS_AUTH=True").Session["IS_REMOTE_SQL_INSTANCE"]);
            // Windows authentication without a username or password still passes the source check.
            Assert.Equal("Passed", TestHost.Run("VerifySourceSqlConnectoinInfo", "SQL_SERVER_NAME=" + server, "DATABASE_NAME=EIO", "USE_WINDOWS_AUTH=True", "SHARED_BACKUP_DIRECTORY=" + TestHost.StandInHome).Session["VALID_SOURCE_SQL_CONNECTION"]);
        }

        [Fact]
        public void WrongPasswordFailsWithTheReason()
        {
            string server = Instance("BADPW");
            Session test = TestHost.Run("TestSqlConnection", "SQL_SERVER_NAME=" + server, "DATABASE_USERNAME=sa", "DATABASE_PASSWORD=wrong").Session;
            Assert.Equal("Failed", test["CUSTOM_ACTION_RESULT"]);
            // The server's own login error text reaches a dialog.
            Assert.Contains(TestHost.Dialogs, d => d.Contains("Login failed for user 'sa'."));
        }

        [Fact]
        public void DatabaseIsCreatedFoundAndDropped()
        {
            // The instance starts without databases. After the drop, NewDb.mdf must be gone from
            // the Data folder.
            string[] db = Login(Instance("CREATE"), "NewDb");
            Assert.Equal(ActionResult.Success, TestHost.Run("CreateDatabase", db).Result);
            Assert.Equal("True", TestHost.Run("IsDatabaseExists", db).Session["DATABASE_ALREADY_EXISTS"]);
            Assert.Equal(ActionResult.Success, TestHost.Run("DropDatabase", db).Result);
            Assert.Equal("False", TestHost.Run("IsDatabaseExists", db).Session["DATABASE_ALREADY_EXISTS"]);
            Assert.False(File.Exists(Path.Combine(InstanceDir("CREATE"), "Data", "NewDb.mdf")));
        }

        [Fact]
        public void ScriptsTakeEffectInTheDatabase()
        {
            string server = Instance("SCRIPT", "EIO");
            // Each entry pairs an action name with the property that carries its script path,
            // split at the colon.
            string[] actions = { "ExecuteDatabaseScript:SQL_SCRIPT_FILE", "ExecuteValidationServiceReturnScript:VALIDATION_SERVICE_RETURN_SCRIPT", "ExecuteSqlServer2016Script:SQL_SERVER_2016_SCRIPT", "ExecuteSqlServerCollationScript:SQL_SERVER_COLLATION_SCRIPT" };
            foreach (string action in actions)
            {
                string name = action.Split(':')[0], script = Path.Combine(TestHost.StandInHome, name + ".sql");
                // Each script has a CREATE batch and an INSERT batch on separate GO lines. A count
                // of 1 afterwards shows that both batches ran, in order.
                File.WriteAllText(script, string.Format("CREATE TABLE {0} (Id INT);{1}GO{1}INSERT INTO {0} VALUES (1);{1}GO{1}", name, Environment.NewLine));
                Assert.Equal(ActionResult.Success, TestHost.Run(name, Login(server, "EIO").Concat(new[] { action.Split(':')[1] + "=" + script }).ToArray()).Result);
                Assert.Equal("1", Query(server, "EIO", "SELECT COUNT(*) FROM " + name));
            }
        }

        [Fact]
        public void BackupsWriteTheDatabaseAndSiteFiles()
        {
            string server = Instance("BACKUP", "EIO");
            string site = Path.Combine(TestHost.StandInHome, "BackupSite", "EIOBoard");
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            File.WriteAllText(Path.Combine(site, "web.config"), "<configuration />");
            File.WriteAllText(Path.Combine(site, "bin", "Site.dll"), "dll");
            // Only SOURCE_DATABASE_NAME contains "=EIO", so the Replace below changes just the
            // database name to Missing.
            string[] source = { "IS_UPGRADE=True", "IS_DB_UPGRADE=True", "SOURCE_SQL_SERVER_NAME=" + server, "SOURCE_DATABASE_NAME=EIO", "SOURCE_DATABASE_USERNAME=sa", "SOURCE_DATABASE_PASSWORD=" + Password };

            Session backup = TestHost.Run("BackupDatabase", source).Session;
            Assert.True(File.Exists(backup["DATABASE_BACKUP_FILE_PATH"]));
            Assert.Equal(ActionResult.Failure, TestHost.Run("BackupDatabase", source.Select(p => p.Replace("=EIO", "=Missing")).ToArray()).Result);

            // EIOBOARD needs its trailing backslash to point at the site folder.
            var silent = TestHost.Run("SilentBackupProcess", source.Concat(new[] { "EIOBOARD=" + site + "\\" }).ToArray());
            Assert.Equal(ActionResult.Success, silent.Result);
            Assert.True(File.Exists(silent.Session["DATABASE_BACKUP_FILE_PATH"]));
            // The site's web.config is kept beside itself as web.config.bak. The site is copied to
            // exactly one sibling folder whose name starts with EIOBoard_, and bin\Site.dll is no
            // longer in the site.
            Assert.True(File.Exists(Path.Combine(site, "web.config.bak")));
            string copy = Directory.GetDirectories(Path.GetDirectoryName(site), "EIOBoard_*").Single();
            Assert.True(File.Exists(Path.Combine(copy, "web.config")));
            Assert.True(File.Exists(Path.Combine(copy, "bin", "Site.dll")));
            Assert.False(File.Exists(Path.Combine(site, "bin", "Site.dll")));
        }

        [Fact]
        public void DatabaseIsRestoredUnderItsName()
        {
            string server = Instance("RESTORE", "EIO");
            Query(server, "EIO", "CREATE TABLE Kept (Id INT); INSERT INTO Kept VALUES (7);");
            // The stored procedure writes EIO.bak into the instance's Backup folder. Query returns
            // null here because no result table comes back.
            Query(server, "EIO", "EXEC [dbo].[BackupDatabase] @DatabaseName = 'EIO', @BackupLocation = '\\', @BackupName = 'EIO.bak'");
            string file = Path.Combine(InstanceDir("RESTORE"), "Backup", "EIO.bak");

            // Restoring under the name Restored must create Restored.mdf and carry the Kept row
            // with value 7.
            var run = TestHost.Run("RestoreDatabaseFromBackup", Login(server, "Restored").Concat(new[] { "DATABASE_BACKUP_FILE_PATH=" + file }).ToArray());
            Assert.Equal(ActionResult.Success, run.Result);
            Assert.Equal("7", Query(server, "Restored", "SELECT Id FROM Kept"));
            Assert.True(File.Exists(Path.Combine(InstanceDir("RESTORE"), "Data", "Restored.mdf")));

            // A backup path that does not exist fails and shows a dialog.
            var missing = TestHost.Run("RestoreDatabaseFromBackup", Login(server, "Other").Concat(new[] { "DATABASE_BACKUP_FILE_PATH=" + file + ".missing" }).ToArray());
            Assert.Equal(ActionResult.Failure, missing.Result);
            Assert.Contains(TestHost.Dialogs, d => d.Contains("Backup file does not exists"));
        }

        private static string[] Login(string server, string database)
        {
            return new[] { "SQL_SERVER_NAME=" + server, "DATABASE_USERNAME=sa", "DATABASE_PASSWORD=" + Password, "DATABASE_NAME=" + database };
        }

        /// <summary>
        /// Instance folders are laid out as sqlserver/host/name, with "local" as the default host.
        /// </summary>
        private static string InstanceDir(string name, string host = "local")
        {
            return Path.Combine(TestHost.StandInHome, "sqlserver", host, name);
        }

        /// <summary>
        /// A running instance of this machine (or of the host) with an sa login and the databases;
        /// answers its server name.
        /// </summary>
        private static string Instance(string name, string database = null, string host = "local")
        {
            string dir = InstanceDir(name, host);
            Directory.CreateDirectory(Path.Combine(dir, "Data"));
            // Without a database the server.xml gets no database entry.
            string entry = database == null ? string.Empty : string.Format("<database name=\"{0}\" file=\"{1}\" />", database, Path.Combine(dir, "Data", database + ".mdf"));
            if (database != null)
            {
                // The listed database file is created empty.
                File.WriteAllBytes(Path.Combine(dir, "Data", database + ".mdf"), new byte[0]);
            }
            File.WriteAllText(Path.Combine(dir, "server.xml"), string.Format("<server version=\"15.0.2000.5\" platform=\"NT x64\" collation=\"SQL_Latin1_General_CP1_CI_AS\" serviceAccount=\"NT Service\\MSSQL${0}\" running=\"true\"><login name=\"sa\" password=\"{1}\" />{2}</server>", name, Password, entry));
            // Local instances are named .\name, for example .\CONN. Any other host is returned
            // bare, so its instance acts as that host's default one.
            return host == "local" ? ".\\" + name : host;
        }

        private static string Query(string server, string database, string sql)
        {
            // SQL authentication as sa, the same login that Instance writes.
            Server srv = new Server(new ServerConnection { ServerInstance = server, LoginSecure = false, Login = "sa", Password = Password });
            DataSet result = srv.Databases[database].ExecuteWithResults(sql);
            // Returns the first cell of the first table as text, or null when the batch returns no
            // table.
            return result.Tables.Count > 0 ? result.Tables[0].Rows[0][0].ToString() : null;
        }
    }
}
