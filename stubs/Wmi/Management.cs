// Stand-in for WMI (System.Management): ManagementObjectSearcher over the WQL the project sends.
// Win32_OperatingSystem comes from this machine; Win32_Product lists the products recorded under
// HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\<code>.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    /// <summary>
    /// A WQL SELECT query.
    /// </summary>
    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            this.QueryString = queryString;
        }

        public string QueryString { get; set; }
    }

    /// <summary>
    /// One property of a WMI object.
    /// </summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    /// <summary>
    /// One WMI object: its properties by name.
    /// </summary>
    public class ManagementObject
    {
        private readonly List<PropertyData> properties;

        internal ManagementObject(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public IEnumerable<PropertyData> Properties
        {
            get { return this.properties; }
        }

        public object this[string propertyName]
        {
            get { return this.GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            PropertyData data = this.properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
            if (data == null)
            {
                // This stub throws ArgumentException, whereas System.Management reports a missing
                // property with a ManagementException.
                throw new ArgumentException("Not found", propertyName);
            }

            return data.Value;
        }
    }

    /// <summary>
    /// The objects a query returned.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Runs a WQL query: SELECT props|* FROM class [WHERE condition], the condition made of
    /// name = 'value', name LIKE 'pattern' (% and _), AND, OR, NOT and parentheses.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly string query;
        private List<string> tokens;
        private int position;

        public ManagementObjectSearcher(string queryString)
        {
            this.query = queryString;
        }

        public ManagementObjectSearcher(SelectQuery query)
            : this(query.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            this.tokens = Regex.Matches(this.query, @"'[^']*'|""[^""]*""|[\w.]+|\S").Cast<Match>().Select(m => m.Value).ToList();
            this.position = 0;
            this.Expect("SELECT");
            List<string> columns = new List<string>();
            do
            {
                columns.Add(this.Next());
            }
            while (this.Accept(","));
            this.Expect("FROM");
            string className = this.Next();
            List<Dictionary<string, object>> rows;
            if (className.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                rows = new List<Dictionary<string, object>> { OperatingSystem() };
            }
            else if (className.Equals("Win32_Product", StringComparison.OrdinalIgnoreCase))
            {
                rows = Products();
            }
            else
            {
                // Unknown classes, and the malformed queries below, throw ArgumentException in
                // this stub, unlike System.Management, which throws ManagementException.
                throw new ArgumentException("Invalid class " + className);
            }

            int conditionStart = this.position;
            List<ManagementObject> result = new List<ManagementObject>();
            foreach (Dictionary<string, object> row in rows)
            {
                this.position = conditionStart;
                if (this.Accept("WHERE") && !this.Or(row))
                {
                    continue;
                }

                if (this.position != this.tokens.Count)
                {
                    throw new ArgumentException("Invalid query " + this.query);
                }

                result.Add(new ManagementObject(row
                    .Where(p => columns.Contains("*") || columns.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                    .Select(p => new PropertyData(p.Key, p.Value)).ToList()));
            }

            return new ManagementObjectCollection(result);
        }

        public void Dispose()
        {
        }

        private static Dictionary<string, object> OperatingSystem()
        {
            string caption = "Unix";
            if (File.Exists("/etc/os-release"))
            {
                Match name = Regex.Match(File.ReadAllText("/etc/os-release"), "^PRETTY_NAME=\"?([^\"\\n]*)", RegexOptions.Multiline);
                caption = name.Success ? name.Groups[1].Value : caption;
            }

            // Only these four properties exist here, while the real Win32_OperatingSystem class
            // has many more.
            return new Dictionary<string, object>
            {
                { "Caption", caption },
                { "Version", Environment.OSVersion.Version.ToString() },
                { "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit" },
                { "CSName", Environment.MachineName },
            };
        }

        private static List<Dictionary<string, object>> Products()
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                foreach (string code in uninstall == null ? new string[0] : uninstall.GetSubKeyNames())
                {
                    using (RegistryKey product = uninstall.OpenSubKey(code))
                    {
                        if (product.GetValue("DisplayName") != null)
                        {
                            rows.Add(new Dictionary<string, object>
                            {
                                // Mono keeps registry key names in lower case; product codes are upper-case GUIDs.
                                { "IdentifyingNumber", code.ToUpperInvariant() },
                                { "Name", product.GetValue("DisplayName") },
                                { "Version", product.GetValue("DisplayVersion") },
                                { "InstallLocation", product.GetValue("InstallLocation") },
                            });
                        }
                    }
                }
            }

            return rows;
        }

        private bool Or(Dictionary<string, object> row)
        {
            bool value = this.And(row);
            while (this.Accept("OR"))
            {
                value = this.And(row) | value;
            }

            return value;
        }

        private bool And(Dictionary<string, object> row)
        {
            bool value = this.Not(row);
            while (this.Accept("AND"))
            {
                value = this.Not(row) & value;
            }

            return value;
        }

        private bool Not(Dictionary<string, object> row)
        {
            if (this.Accept("NOT"))
            {
                return !this.Not(row);
            }

            if (this.Accept("("))
            {
                bool value = this.Or(row);
                this.Expect(")");
                return value;
            }

            string name = this.Next();
            string op = this.Next().ToUpperInvariant();
            string literal = this.Next().Trim('\'', '"');
            object actual;
            row.TryGetValue(name, out actual);
            if (actual == null)
            {
                return false;
            }

            if (op == "=")
            {
                return string.Equals(actual.ToString(), literal, StringComparison.OrdinalIgnoreCase);
            }

            if (op == "LIKE")
            {
                // Regex.Escape escapes the opening bracket, so WQL's [ ] character sets are
                // matched as literal text here.
                string pattern = "^" + Regex.Escape(literal).Replace("%", ".*").Replace("_", ".") + "$";
                return Regex.IsMatch(actual.ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            // Only = and LIKE are understood here, so other WQL operators such as <> or < throw,
            // although WQL itself supports them.
            throw new ArgumentException("Invalid query " + this.query);
        }

        private string Next()
        {
            if (this.position >= this.tokens.Count)
            {
                throw new ArgumentException("Invalid query " + this.query);
            }

            return this.tokens[this.position++];
        }

        private bool Accept(string token)
        {
            if (this.position < this.tokens.Count && this.tokens[this.position].Equals(token, StringComparison.OrdinalIgnoreCase))
            {
                this.position++;
                return true;
            }

            return false;
        }

        private void Expect(string token)
        {
            if (!this.Accept(token))
            {
                throw new ArgumentException("Invalid query " + this.query);
            }
        }
    }
}
