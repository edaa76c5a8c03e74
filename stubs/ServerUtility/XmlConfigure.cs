// Replacement for the maker's ServerUtility library, which can't be had: the settings file reader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ServerUtility
{
    /// <summary>
    /// Settings in the .NET appSettings form: &lt;configuration&gt;&lt;appSettings&gt;&lt;add key="" value=""/&gt;
    /// </summary>
    public class XmlConfigure
    {
        public static readonly XmlConfigure Instance = new XmlConfigure();

        private Dictionary<string, string> _settings = new Dictionary<string, string>();

        /// <summary>
        /// Reads the settings of a file; false when it is missing or broken
        /// </summary>
        public bool XmlParseAppConfigure(string path)
        {
            try
            {
                _settings = XDocument.Load(path).Root.Element("appSettings").Elements("add")
                    .ToDictionary(add => (string)add.Attribute("key"), add => (string)add.Attribute("value") ?? "");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The setting's value, "" when absent
        /// </summary>
        public string GetAppConfigString(string key)
        {
            return _settings.TryGetValue(key, out string value) ? value : "";
        }

        /// <summary>
        /// The setting as a number; throws when it is absent or not a number
        /// </summary>
        public int GetAppConfigInt(string key)
        {
            return int.Parse(GetAppConfigString(key));
        }
    }
}
