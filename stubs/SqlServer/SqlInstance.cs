// Stand-in for a SQL Server instance as SMO reaches it: the folder
// $STANDIN_HOME/sqlserver/<host>/<instance>/ with its server.xml (version, platform, collation,
// service account, running flag, SQL logins, databases), its databases as SQLite files in Data
// and its backups in Backup. Runs the T-SQL that the installer sends.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Common;
using Mono.Data.Sqlite;

namespace Microsoft.SqlServer.Management.Smo
{
    /// <summary>
    /// One instance folder, reached through a server name such as ".\SQLEXPRESS".
    /// </summary>
    internal class SqlInstance
    {
        private static readonly Dictionary<string, List<SqliteConnection>> connections = new Dictionary<string, List<SqliteConnection>>();

        public string Dir { get; private set; }
        public string Host { get; private set; }
        public string Name { get; private set; }
        public string DataDir { get { return Path.Combine(Dir, "Data"); } }
        public string BackupDir { get { return Path.Combine(Dir, "Backup"); } }
        private string XmlFile { get { return Path.Combine(Dir, "server.xml"); } }

        public static string Home
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("STANDIN_HOME") ?? ".", "sqlserver"); }
        }

        /// <summary>
        /// The host folder of a machine name: "local" for this machine.
        /// </summary>
        public static string HostFolder(string host)
        {
            string[] local = { ".", "(local)", "localhost", "127.0.0.1", Environment.MachineName };
            return local.Any(l => l.Equals(host, StringComparison.OrdinalIgnoreCase)) ? "local" : host;
        }

        /// <summary>
        /// The sub folder of that name (names are not case sensitive), or null.
        /// </summary>
        public static string Find(string parent, string name)
        {
            return parent != null && Directory.Exists(parent) ? Directory.GetDirectories(parent).FirstOrDefault(d => Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase)) : null;
        }

        public static string Native(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Connects as SQL Server does; a null login is integrated security.
        /// </summary>
        public static SqlInstance Connect(string serverName, string login, string password)
        {
            string[] parts = (serverName ?? string.Empty).Split('\\');
            string host = HostFolder(parts[0].Trim());
            string name = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : "MSSQLSERVER";
            string dir = Find(Find(Home, host), name);
            XElement xml = dir != null && File.Exists(Path.Combine(dir, "server.xml")) ? XElement.Load(Path.Combine(dir, "server.xml")) : null;
            if (xml == null || (bool?)xml.Attribute("running") != true)
            {
                throw Fail(serverName, "A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: SQL Network Interfaces, error: 26 - Error Locating Server/Instance Specified)");
            }
            // Any caller with a null login is accepted, unlike SQL Server, which rejects a Windows
            // account that has no login on the instance; SQL logins match a name and plain-text
            // password stored in server.xml.
            if (login != null && !xml.Elements("login").Any(l => login.Equals((string)l.Attribute("name"), StringComparison.OrdinalIgnoreCase) && (string)l.Attribute("password") == password))
            {
                throw Fail(serverName, string.Format("Login failed for user '{0}'.", login));
            }
            return new SqlInstance { Dir = dir, Host = host, Name = Path.GetFileName(dir) };
        }

        private static ConnectionFailureException Fail(string serverName, string reason)
        {
            return new ConnectionFailureException(string.Format("Failed to connect to server {0}.", serverName), new Exception(reason));
        }

        public string Attribute(string name)
        {
            return (string)XElement.Load(XmlFile).Attribute(name);
        }

        /// <summary>
        /// The file of the database of that name, or null when there is none; master always exists.
        /// </summary>
        public string FileOf(string database)
        {
            if ("master".Equals(database, StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(DataDir, "master.mdf");
            }
            XElement entry = XElement.Load(XmlFile).Elements("database").FirstOrDefault(d => ((string)d.Attribute("name")).Equals(database, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : (string)entry.Attribute("file");
        }

        /// <summary>
        /// Records the database's file in server.xml; a null file removes the database.
        /// </summary>
        public void Register(string database, string file)
        {
            XElement xml = XElement.Load(XmlFile);
            xml.Elements("database").Where(d => ((string)d.Attribute("name")).Equals(database, StringComparison.OrdinalIgnoreCase)).Remove();
            if (file != null)
            {
                xml.Add(new XElement("database", new XAttribute("name", database), new XAttribute("file", Native(file))));
            }
            xml.Save(XmlFile);
        }

        /// <summary>
        /// Opens a connection (a session) to the database file, kept until closed or killed.
        /// </summary>
        public static SqliteConnection Open(string file)
        {
            SqliteConnection connection = OpenFile(file);
            lock (connections)
            {
                if (!connections.ContainsKey(Native(file)))
                {
                    connections[Native(file)] = new List<SqliteConnection>();
                }
                connections[Native(file)].Add(connection);
            }
            return connection;
        }

        public static SqliteConnection OpenFile(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Native(file)));
            SqliteConnection connection = new SqliteConnection("Data Source=" + Native(file));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Closes every open connection to the database file.
        /// </summary>
        public static void Kill(string file)
        {
            lock (connections)
            {
                List<SqliteConnection> open;
                if (connections.TryGetValue(Native(file), out open))
                {
                    open.ForEach(c => c.Close());
                    connections.Remove(Native(file));
                }
            }
        }

        /// <summary>
        /// Runs the script batch by batch (batches are split on lines reading GO) and returns the
        /// result sets.
        /// </summary>
        public DataSet Run(SqliteConnection connection, string sql)
        {
            DataSet result = new DataSet();
            // Only GO splitting and SELECT TOP are translated; every other batch runs as SQLite
            // SQL, unlike SQL Server, which runs T-SQL natively.
            foreach (string batch in Regex.Split(sql, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim().Length > 0))
            {
                DataTable table;
                if (RunInstalled(batch, out table))
                {
                    if (table != null)
                    {
                        result.Tables.Add(table);
                    }
                    continue;
                }
                // SELECT TOP n ... becomes SELECT ... LIMIT n.
                string translated = Regex.Replace(batch, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+(.*?)[\s;]*$", "SELECT $2 LIMIT $1", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                using (SqliteCommand command = new SqliteCommand(translated, connection))
                using (IDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            table = new DataTable();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                table.Columns.Add(reader.GetName(i), typeof(object));
                            }
                            while (reader.Read())
                            {
                                object[] values = new object[reader.FieldCount];
                                reader.GetValues(values);
                                table.Rows.Add(values);
                            }
                            result.Tables.Add(table);
                        }
                    }
                    while (reader.NextResult());
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the statements that stand for SQL Server itself: CREATE DATABASE, the connection
        /// query on sys.dm_exec_connections and the installer's BackupDatabase procedure.
        /// </summary>
        private bool RunInstalled(string batch, out DataTable table)
        {
            table = null;
            Match match = Regex.Match(batch, @"^\s*CREATE\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string name = match.Groups[1].Value.Replace("]]", "]");
                if (FileOf(name) != null)
                {
                    throw new Exception(string.Format("Database '{0}' already exists. Choose a different database name.", name));
                }
                string file = Path.Combine(DataDir, name + ".mdf");
                Directory.CreateDirectory(DataDir);
                // CREATE DATABASE leaves an empty data file and a server.xml entry, unlike SQL
                // Server, which creates data and log files from model.
                File.WriteAllBytes(file, new byte[0]);
                Register(name, file);
                return true;
            }
            if (Regex.IsMatch(batch, @"\bFROM\s+sys\.dm_exec_connections\b", RegexOptions.IgnoreCase))
            {
                table = new DataTable();
                table.Columns.Add("client_net_address");
                table.Columns.Add("local_net_address");
                // The stub answers with one fixed row built from host names, unlike SQL Server,
                // which lists the network addresses of each open connection.
                table.Rows.Add(Host == "local" ? "<local machine>" : Environment.MachineName, Host == "local" ? Environment.MachineName : Host);
                return true;
            }
            match = Regex.Match(batch, @"^\s*EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?BackupDatabase\]?\s+@DatabaseName\s*=\s*'((?:[^']|'')*)'\s*,\s*@BackupLocation\s*=\s*'((?:[^']|'')*)'\s*,\s*@BackupName\s*=\s*'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string name = match.Groups[1].Value.Replace("''", "'"), location = match.Groups[2].Value.Replace("''", "'");
                string backup = location == "\\" ? Path.Combine(BackupDir, match.Groups[3].Value.Replace("''", "'")) : Native(location + match.Groups[3].Value.Replace("''", "'"));
                string file = FileOf(name);
                if (file == null)
                {
                    throw new Exception(string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
                }
                Directory.CreateDirectory(BackupDir);
                // The installer's BackupDatabase procedure is not run here: the stub copies the
                // database file and adds a backup_header table, unlike a real backup, which writes
                // SQL Server's backup format.
                File.Copy(Native(file), backup, true);
                // The backup carries its header (database and data file) as SQL Server's does.
                using (SqliteConnection connection = OpenFile(backup))
                using (SqliteCommand command = new SqliteCommand("CREATE TABLE backup_header (database_name TEXT, physical_name TEXT); INSERT INTO backup_header VALUES (@name, @file);", connection))
                {
                    command.Parameters.Add(new SqliteParameter("@name", name));
                    command.Parameters.Add(new SqliteParameter("@file", Native(file)));
                    command.ExecuteNonQuery();
                }
                table = new DataTable();
                table.Columns.Add("BackupFile");
                table.Rows.Add(backup);
                return true;
            }
            return false;
        }
    }
}
