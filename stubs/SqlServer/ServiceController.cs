// Stand-in for the Service Control Manager's System.ServiceProcess: the services of the SQL
// Server instances of a machine (instance folders under $STANDIN_HOME/sqlserver/<host>).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Smo;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    /// <summary>
    /// The service of one instance: MSSQLSERVER for the default instance, else MSSQL$NAME.
    /// </summary>
    public class ServiceController
    {
        private readonly string xmlFile;

        private ServiceController(string dir)
        {
            string name = Path.GetFileName(dir);
            xmlFile = Path.Combine(dir, "server.xml");
            ServiceName = name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "MSSQLSERVER" : "MSSQL$" + name;
            DisplayName = string.Format("SQL Server ({0})", name);
            Refresh();
        }

        public string ServiceName { get; private set; }

        public string DisplayName { get; private set; }

        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices(string machineName)
        {
            string host = SqlInstance.Find(SqlInstance.Home, SqlInstance.HostFolder(machineName));
            return host == null ? new ServiceController[0] : Directory.GetDirectories(host).Where(d => File.Exists(Path.Combine(d, "server.xml"))).Select(d => new ServiceController(d)).ToArray();
        }

        public void Refresh()
        {
            Status = (bool?)XElement.Load(xmlFile).Attribute("running") == true ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// Marks the instance running; Status shows it after Refresh.
        /// </summary>
        public void Start()
        {
            XElement xml = XElement.Load(xmlFile);
            xml.SetAttributeValue("running", "true");
            xml.Save(xmlFile);
        }
    }
}
