// Stand-in for IIS's ServerManager (Microsoft.Web.Administration): the sites, applications,
// virtual directories, bindings and application pools of $STANDIN_HOME/iis/applicationHost.config,
// its configuration sections and the sites' web.config files.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Opens IIS's applicationHost.config; CommitChanges writes it back.
    /// </summary>
    public sealed class ServerManager : IDisposable
    {
        private readonly string path;
        private readonly XmlDocument document = new XmlDocument() { PreserveWhitespace = true };

        /// <summary>
        /// Loads $STANDIN_HOME/iis/applicationHost.config.
        /// </summary>
        public ServerManager()
        {
            path = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_HOME") ?? string.Empty, "iis", "applicationHost.config");
            document.Load(path);
            Sites = new ConfigurationElementCollectionBase<Site>(document.SelectNodes("/configuration/system.applicationHost/sites/site"), "name", e => new Site(e));
            ApplicationPools = new ConfigurationElementCollectionBase<ApplicationPool>(document.SelectNodes("/configuration/system.applicationHost/applicationPools/add"), "name", e => new ApplicationPool(e));
        }

        public ConfigurationElementCollectionBase<Site> Sites { get; }

        public ConfigurationElementCollectionBase<ApplicationPool> ApplicationPools { get; }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(document);
        }

        /// <summary>
        /// The web.config in the physical folder that the site's path maps to (empty when there is none).
        /// </summary>
        public Configuration GetWebConfiguration(string siteName)
        {
            return GetWebConfiguration(siteName, "/");
        }

        public Configuration GetWebConfiguration(string siteName, string virtualPath)
        {
            string wanted = virtualPath.TrimEnd('/');
            string mapped = string.Empty;
            string folder = null;
            foreach (Application app in Sites[siteName].Applications)
            {
                foreach (VirtualDirectory dir in app.VirtualDirectories)
                {
                    string full = (app.Path.TrimEnd('/') + dir.Path).TrimEnd('/');
                    if ((folder == null || full.Length > mapped.Length) && (wanted.Equals(full, StringComparison.OrdinalIgnoreCase) || wanted.StartsWith(full + "/", StringComparison.OrdinalIgnoreCase)))
                    {
                        mapped = full;
                        folder = Environment.ExpandEnvironmentVariables(dir.PhysicalPath);
                    }
                }
            }

            XmlDocument webConfig = new XmlDocument();
            string file = Path.Combine(folder, wanted.Substring(mapped.Length).Trim('/'), "web.config");
            if (File.Exists(file))
            {
                webConfig.Load(file);
            }
            return new Configuration(webConfig);
        }

        public void CommitChanges()
        {
            // Only applicationHost.config is saved. Documents from GetWebConfiguration are never
            // written back, unlike IIS's ServerManager, whose CommitChanges also writes pending
            // web.config changes.
            document.Save(path);
        }

        public void Dispose()
        {
        }
    }

    public sealed class Site : ConfigurationElement
    {
        internal Site(XmlElement element) : base(element)
        {
            Applications = new ConfigurationElementCollectionBase<Application>(element.SelectNodes("application"), "path", e => new Application(e));
            Bindings = new ConfigurationElementCollectionBase<Binding>(element.SelectNodes("bindings/binding"), null, e => new Binding(e));
        }

        public string Name => (string)this["name"];

        public ConfigurationElementCollectionBase<Application> Applications { get; }

        public ConfigurationElementCollectionBase<Binding> Bindings { get; }
    }

    public sealed class Application : ConfigurationElement
    {
        internal Application(XmlElement element) : base(element)
        {
            VirtualDirectories = new ConfigurationElementCollectionBase<VirtualDirectory>(element.SelectNodes("virtualDirectory"), "path", e => new VirtualDirectory(e));
        }

        public string Path => (string)this["path"];

        public ConfigurationElementCollectionBase<VirtualDirectory> VirtualDirectories { get; }
    }

    public sealed class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XmlElement element) : base(element)
        {
        }

        public string Path => (string)this["path"];

        /// <summary>
        /// As written in the file, environment variables such as %SystemDrive% unexpanded.
        /// </summary>
        public string PhysicalPath => (string)this["physicalPath"];
    }

    public sealed class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XmlElement element) : base(element)
        {
        }

        public string Name => (string)this["name"];
    }

    /// <summary>
    /// A site binding; bindingInformation is "address:port:host", the address "*" for all.
    /// </summary>
    public sealed class Binding : ConfigurationElement
    {
        internal Binding(XmlElement element) : base(element)
        {
        }

        public string Protocol => (string)this["protocol"];

        public string BindingInformation => (string)this["bindingInformation"];

        public string Host => BindingInformation.Substring(BindingInformation.LastIndexOf(':') + 1);

        /// <summary>
        /// Null for bindings that are not address:port:host.
        /// </summary>
        public System.Net.IPEndPoint EndPoint
        {
            get
            {
                string[] parts = BindingInformation.Split(':');
                System.Net.IPAddress address = System.Net.IPAddress.Any;
                int port;
                if (parts.Length != 3 || !int.TryParse(parts[1], out port) || (parts[0] != "*" && parts[0] != string.Empty && !System.Net.IPAddress.TryParse(parts[0], out address)))
                {
                    return null;
                }
                return new System.Net.IPEndPoint(address, port);
            }
        }

        /// <summary>
        /// The certificateHash attribute's hex digits as bytes, null when there is none.
        /// </summary>
        public byte[] CertificateHash
        {
            get
            {
                string hex = (string)this["certificateHash"];
                return string.IsNullOrEmpty(hex) ? null : Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
        }

        public string CertificateStoreName => (string)this["certificateStoreName"];
    }
}
