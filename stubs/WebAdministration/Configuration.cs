// Stand-in for IIS's configuration API (Microsoft.Web.Administration): Configuration, sections
// read from applicationHost.config (also under <location path="Site/App">) or a web.config,
// their elements and element collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// One configuration file.
    /// </summary>
    public sealed class Configuration
    {
        private readonly XmlDocument document;

        internal Configuration(XmlDocument document)
        {
            this.document = document;
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return GetSection(sectionPath, null);
        }

        /// <summary>
        /// The section as it holds for the location path ("Site" or "Site/App"): each attribute
        /// comes from the nearest level that sets it, from the location up to the file's top level.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            List<XmlElement> levels = new List<XmlElement>();
            string location = (locationPath ?? string.Empty).Trim('/');
            while (true)
            {
                foreach (XmlElement locationElement in document.SelectNodes("/configuration/location"))
                {
                    if (locationElement.GetAttribute("path").Trim('/').Equals(location, StringComparison.OrdinalIgnoreCase))
                    {
                        levels.Add(locationElement.SelectSingleNode(sectionPath) as XmlElement);
                    }
                }
                if (location.Length == 0)
                {
                    levels.Add(document.SelectSingleNode("/configuration/" + sectionPath) as XmlElement);
                    break;
                }
                location = location.Contains("/") ? location.Substring(0, location.LastIndexOf('/')) : string.Empty;
            }
            return new ConfigurationSection(levels.Where(e => e != null).ToArray());
        }
    }

    /// <summary>
    /// An element of a configuration file. Attribute values come typed as IIS gives them:
    /// accessPolicy as its flag number, true/false as bool, anything else as text; null when unset.
    /// </summary>
    public class ConfigurationElement
    {
        private static readonly Dictionary<string, int> AccessFlags = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "None", 0 }, { "Read", 1 }, { "Write", 2 }, { "Execute", 4 }, { "Source", 16 }, { "Script", 512 }
        };

        private readonly XmlElement[] levels;

        internal ConfigurationElement(params XmlElement[] levels)
        {
            this.levels = levels;
        }

        public object this[string attributeName]
        {
            get
            {
                XmlElement level = levels.FirstOrDefault(e => e.HasAttribute(attributeName));
                if (level == null)
                {
                    return null;
                }

                string text = level.GetAttribute(attributeName);
                bool flag;
                if (attributeName == "accessPolicy")
                {
                    return text.Split(',').Aggregate(0, (flags, name) => flags | AccessFlags[name.Trim()]);
                }
                return bool.TryParse(text, out flag) ? (object)flag : text;
            }
        }
    }

    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XmlElement[] levels) : base(levels)
        {
        }
    }

    /// <summary>
    /// Child elements of one kind, found by their key attribute (a site's name, an application's path).
    /// </summary>
    public class ConfigurationElementCollectionBase<T> : IEnumerable<T> where T : ConfigurationElement
    {
        private readonly List<KeyValuePair<XmlElement, T>> items = new List<KeyValuePair<XmlElement, T>>();
        private readonly string keyAttribute;

        internal ConfigurationElementCollectionBase(XmlNodeList elements, string keyAttribute, Func<XmlElement, T> create)
        {
            this.keyAttribute = keyAttribute;
            foreach (XmlElement element in elements)
            {
                items.Add(new KeyValuePair<XmlElement, T>(element, create(element)));
            }
        }

        public int Count => items.Count;

        /// <summary>
        /// The element whose key is the given one (case-insensitive), null when there is none.
        /// </summary>
        public T this[string key] => items.FirstOrDefault(i => string.Equals(i.Key.GetAttribute(keyAttribute), key, StringComparison.OrdinalIgnoreCase)).Value;

        /// <summary>
        /// Takes the element out of the file (written by CommitChanges).
        /// </summary>
        public void Remove(T element)
        {
            KeyValuePair<XmlElement, T> item = items.First(i => i.Value == element);
            item.Key.ParentNode.RemoveChild(item.Key);
            items.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.Select(i => i.Value).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
