// Stand-in for SMO's Restore and its helper types (Microsoft.SqlServer.Management.Smo): a backup
// is a copy of the database's SQLite file carrying a backup_header table.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum RestoreActionType
    {
        Database
    }

    public enum DeviceType
    {
        File
    }

    public class BackupDeviceItem
    {
        public BackupDeviceItem(string name, DeviceType deviceType)
        {
            Name = name;
            DeviceType = deviceType;
        }

        public string Name { get; private set; }

        public DeviceType DeviceType { get; private set; }
    }

    public class RelocateFile
    {
        public RelocateFile(string logicalFileName, string physicalFileName)
        {
            LogicalFileName = logicalFileName;
            PhysicalFileName = physicalFileName;
        }

        public string LogicalFileName { get; private set; }

        public string PhysicalFileName { get; private set; }
    }

    public class PercentCompleteEventArgs : EventArgs
    {
        public PercentCompleteEventArgs(int percent)
        {
            Percent = percent;
        }

        public int Percent { get; private set; }
    }

    public delegate void PercentCompleteEventHandler(object sender, PercentCompleteEventArgs e);

    /// <summary>
    /// Restores a database from the backup file of its first device.
    /// </summary>
    public class Restore
    {
        /// <summary>
        /// Action and ReplaceDatabase are stored but never read in this stub, unlike SMO, which
        /// builds them into the RESTORE statement.
        /// </summary>
        public RestoreActionType Action { get; set; }

        public string Database { get; set; }

        public bool ReplaceDatabase { get; set; }

        public List<BackupDeviceItem> Devices { get; } = new List<BackupDeviceItem>();

        public List<RelocateFile> RelocateFiles { get; } = new List<RelocateFile>();

        public event PercentCompleteEventHandler PercentComplete;

        /// <summary>
        /// The backup's files: LogicalName, PhysicalName and Type (D data, L log).
        /// </summary>
        public DataTable ReadFileList(Server srv)
        {
            string[] header = Header(srv);
            DataTable list = new DataTable();
            list.Columns.Add("LogicalName");
            list.Columns.Add("PhysicalName");
            list.Columns.Add("Type");
            // There are always these two rows and three columns, whereas SMO returns one row per
            // file in the backup, with many more columns.
            list.Rows.Add(header[0], header[1], "D");
            list.Rows.Add(header[0] + "_log", Path.ChangeExtension(header[1], null) + "_log.ldf", "L");
            return list;
        }

        /// <summary>
        /// Copies the backup to the (relocated) data file and registers the database.
        /// </summary>
        public void SqlRestore(Server srv)
        {
            string[] header = Header(srv);
            string data = header[1];
            foreach (RelocateFile relocate in RelocateFiles)
            {
                if (relocate.LogicalFileName.Equals(header[0], StringComparison.OrdinalIgnoreCase))
                {
                    data = relocate.PhysicalFileName;
                }
                else if (!relocate.LogicalFileName.Equals(header[0] + "_log", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception(string.Format("Logical file '{0}' is not part of database '{1}'. Use RESTORE FILELISTONLY to list the logical file names.", relocate.LogicalFileName, Database));
                }
            }
            SqlInstance.Kill(srv.Instance.FileOf(Database) ?? data);
            Directory.CreateDirectory(Path.GetDirectoryName(SqlInstance.Native(data)));
            // Only the first device is read and only the data file is copied, and a relocated log
            // file is ignored. SMO restores every file from all devices.
            File.Copy(SqlInstance.Native(Devices[0].Name), SqlInstance.Native(data), true);
            using (SqliteConnection connection = SqlInstance.OpenFile(data))
            using (SqliteCommand command = new SqliteCommand("DROP TABLE backup_header", connection))
            {
                command.ExecuteNonQuery();
            }
            srv.Instance.Register(Database, data);
            if (PercentComplete != null)
            {
                // The event is raised only once, at 100, unlike SMO, which reports progress at
                // intervals.
                PercentComplete(this, new PercentCompleteEventArgs(100));
            }
        }

        /// <summary>
        /// The database name and data file that the backup holds.
        /// </summary>
        private string[] Header(Server srv)
        {
            SqlInstance instance = srv.Instance;
            string file = Devices[0].Name;
            if (!File.Exists(SqlInstance.Native(file)))
            {
                throw new Exception(string.Format("Cannot open backup device '{0}'. Operating system error 2(The system cannot find the file specified.).", file));
            }
            try
            {
                using (SqliteConnection connection = SqlInstance.OpenFile(file))
                using (SqliteCommand command = new SqliteCommand("SELECT database_name, physical_name FROM backup_header", connection))
                using (IDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    return new[] { reader.GetString(0), reader.GetString(1) };
                }
            }
            catch (Exception)
            {
                throw new Exception(string.Format("The media family on device '{0}' is incorrectly formed. SQL Server cannot process this media family.", file));
            }
        }
    }
}
