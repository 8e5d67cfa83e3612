// Stand-in for SMO's Server, Database and their collections (Microsoft.SqlServer.Management.Smo),
// working on the instance folders of SqlInstance.
using System;
using System.Data;
using System.IO;
using Microsoft.SqlServer.Management.Common;
using Mono.Data.Sqlite;

namespace Microsoft.SqlServer.Management.Smo
{
    /// <summary>
    /// A SQL Server instance; connects on first use, as SMO does.
    /// </summary>
    public class Server
    {
        private SqlInstance instance;

        public Server(string name)
            : this(new ServerConnection { ServerInstance = name })
        {
        }

        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; private set; }

        internal SqlInstance Instance
        {
            get
            {
                return instance ?? (instance = SqlInstance.Connect(ConnectionContext.ServerInstance, ConnectionContext.LoginSecure ? null : ConnectionContext.Login, ConnectionContext.Password));
            }
        }

        public Information Information
        {
            // Only Version and Platform are filled in here, while SMO's Information has many more
            // properties.
            get { return new Information { Version = new Version(Instance.Attribute("version")), Platform = Instance.Attribute("platform") }; }
        }

        public string Collation { get { return Instance.Attribute("collation"); } }

        public string ServiceAccount { get { return Instance.Attribute("serviceAccount"); } }

        /// <summary>
        /// Empty for the default instance.
        /// </summary>
        public string InstanceName { get { return Instance.Name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? string.Empty : Instance.Name; } }

        public string ServiceName { get { return InstanceName.Length == 0 ? "MSSQLSERVER" : "MSSQL$" + Instance.Name; } }

        public string BackupDirectory { get { return Instance.BackupDir; } }

        public string DefaultFile { get { return Instance.DataDir; } }

        /// <summary>
        /// This is the same folder as DefaultFile in this stub, whereas SMO reads the instance's
        /// own default log setting.
        /// </summary>
        public string DefaultLog { get { return Instance.DataDir; } }

        public DatabaseCollection Databases { get { return new DatabaseCollection(this); } }

        /// <summary>
        /// Closes every connection open to the database.
        /// </summary>
        public void KillAllProcesses(string databaseName)
        {
            string file = Instance.FileOf(databaseName);
            if (file != null)
            {
                SqlInstance.Kill(file);
            }
        }
    }

    public class Information
    {
        public Version Version { get; internal set; }

        public string Platform { get; internal set; }
    }

    public class DatabaseCollection
    {
        private readonly Server server;

        internal DatabaseCollection(Server server)
        {
            this.server = server;
        }

        public bool Contains(string name)
        {
            return server.Instance.FileOf(name) != null;
        }

        /// <summary>
        /// The database of that name, or null.
        /// </summary>
        public Database this[string name]
        {
            get { return Contains(name) ? new Database(server, name) : null; }
        }
    }

    public class Database
    {
        private readonly Server server;
        private SqliteConnection connection;

        internal Database(Server server, string name)
        {
            this.server = server;
            Name = name;
        }

        public string Name { get; private set; }

        public void ExecuteNonQuery(string sqlCommand)
        {
            Execute(sqlCommand);
        }

        public DataSet ExecuteWithResults(string sqlCommand)
        {
            return Execute(sqlCommand);
        }

        /// <summary>
        /// Deletes the database and its file.
        /// </summary>
        public void Drop()
        {
            string file = File();
            SqlInstance.Kill(file);
            System.IO.File.Delete(SqlInstance.Native(file));
            server.Instance.Register(Name, null);
        }

        private DataSet Execute(string sql)
        {
            if (connection == null || connection.State != ConnectionState.Open)
            {
                connection = SqlInstance.Open(File());
            }
            return server.Instance.Run(connection, sql);
        }

        private string File()
        {
            string file = server.Instance.FileOf(Name);
            if (file == null)
            {
                throw new Exception(string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", Name));
            }
            return file;
        }
    }
}
