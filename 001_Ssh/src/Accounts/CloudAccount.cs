using System.Collections.Generic;
using System.Xml;

namespace Accounts
{
    /// <summary>
    /// One account of a provider: its key, names, id and the provider's own settings. It is saved
    /// inside its disk in Disks.xml as disk/accounts/account.
    /// </summary>
    public class CloudAccount
    {
        /// <summary>
        /// Provider settings by key; every value is a string.
        /// </summary>
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        /// <summary>
        /// Key of the provider ([CloudClient] key) the account belongs to
        /// </summary>
        public string Provider { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public uint? Id { get; set; }

        /// <summary>
        /// Gets a provider setting, or the given default when it was never set.
        /// </summary>
        public string GetSetting(string key, string def)
        {
            string value;
            return settings.TryGetValue(key, out value) ? value : def;
        }

        /// <summary>
        /// Sets a provider setting; the last argument is not used.
        /// </summary>
        public void SetSetting(string key, string value, bool unused)
        {
            settings[key] = value;
        }

        /// <summary>
        /// Reads the account from the element written by ToXml.
        /// </summary>
        public void Load(XmlElement element)
        {
            if (element.HasAttribute("Provider"))
                Provider = element.GetAttribute("Provider");
            if (element.HasAttribute("Name"))
                Name = element.GetAttribute("Name");
            if (element.HasAttribute("DisplayName"))
                DisplayName = element.GetAttribute("DisplayName");
            if (element.HasAttribute("Id"))
                Id = uint.Parse(element.GetAttribute("Id"));
            settings.Clear();
            foreach (XmlElement setting in element.GetElementsByTagName("setting"))
                settings[setting.GetAttribute("key")] = setting.GetAttribute("value");
        }

        /// <summary>
        /// Creates the account element in the parent's document; the caller appends it.
        /// </summary>
        public XmlElement ToXml(XmlElement parent)
        {
            XmlElement element = parent.OwnerDocument.CreateElement("account");
            if (Provider != null)
                element.SetAttribute("Provider", Provider);
            if (Name != null)
                element.SetAttribute("Name", Name);
            if (DisplayName != null)
                element.SetAttribute("DisplayName", DisplayName);
            if (Id.HasValue)
                element.SetAttribute("Id", Id.Value.ToString());
            foreach (KeyValuePair<string, string> pair in settings)
            {
                XmlElement setting = parent.OwnerDocument.CreateElement("setting");
                setting.SetAttribute("key", pair.Key);
                setting.SetAttribute("value", pair.Value ?? "");
                element.AppendChild(setting);
            }
            return element;
        }
    }
}
