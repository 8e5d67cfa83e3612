// Stand-in for Windows Installer's Session (WiX DTF, Microsoft.Deployment.WindowsInstaller):
// the property table, the log, messages, package actions and feature request states.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// The installer session that a custom action receives.
    /// </summary>
    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// Starts a session whose property table holds the given properties.
        /// </summary>
        public Session(IDictionary<string, string> initialProperties = null)
        {
            foreach (KeyValuePair<string, string> pair in initialProperties ?? new Dictionary<string, string>())
            {
                this.properties[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Names of the properties set since the session started, in the order first set.
        /// </summary>
        public List<string> PropertiesSet { get; } = new List<string>();

        /// <summary>
        /// Every line written to the installer log.
        /// </summary>
        public List<string> LogLines { get; } = new List<string>();

        /// <summary>
        /// Names of the package actions run through DoAction.
        /// </summary>
        public List<string> ActionsRun { get; } = new List<string>();

        /// <summary>
        /// Features of the package, by name.
        /// </summary>
        public FeatureInfoCollection Features { get; } = new FeatureInfoCollection();

        /// <summary>
        /// Gets a property ("" when unset) or sets it (an empty or null value removes it).
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return this.properties.TryGetValue(property, out value) ? value : string.Empty;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    this.properties.Remove(property);
                }
                else
                {
                    this.properties[property] = value;
                }

                if (!this.PropertiesSet.Contains(property))
                {
                    this.PropertiesSet.Add(property);
                }
            }
        }

        /// <summary>
        /// Writes a line to the installer log.
        /// </summary>
        public void Log(string msg)
        {
            this.LogLines.Add(msg);
            Console.Error.WriteLine(msg);
        }

        /// <summary>
        /// Sends a message to the installer; the record's fields go to the log.
        /// </summary>
        public MessageResult Message(InstallMessage messageType, Record record)
        {
            this.Log(messageType + ": " + string.Join(", ", Enumerable.Range(1, record.FieldCount).Select(i => i + "=" + record[i])));
            return MessageResult.OK;
        }

        /// <summary>
        /// Runs the package's action of that name.
        /// </summary>
        public void DoAction(string action)
        {
            this.ActionsRun.Add(action);
            this.Log("Action ran: " + action);
        }
    }

    /// <summary>
    /// The package's features, by name; each keeps its requested state.
    /// </summary>
    public class FeatureInfoCollection
    {
        private readonly Dictionary<string, FeatureInfo> features = new Dictionary<string, FeatureInfo>();

        /// <summary>
        /// The feature of that name.
        /// </summary>
        public FeatureInfo this[string feature]
        {
            get
            {
                FeatureInfo info;
                if (!this.features.TryGetValue(feature, out info))
                {
                    info = this.features[feature] = new FeatureInfo();
                }

                return info;
            }
        }
    }

    /// <summary>
    /// A feature of the package.
    /// </summary>
    public class FeatureInfo
    {
        /// <summary>
        /// The state requested for the feature.
        /// </summary>
        public InstallState RequestState { get; set; } = InstallState.Unknown;
    }
}
