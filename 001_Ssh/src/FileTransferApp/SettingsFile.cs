using Application;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace FileTransferApp
{
    /// <summary>
    /// Asks for the value of a setting that was never set; a handler fills Value with the default.
    /// </summary>
    public class SettingRequestArgs : EventArgs
    {
        public SettingRequestArgs(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public object Value { get; set; }
    }

    public class SettingChangedArgs : EventArgs
    {
    }

    /// <summary>
    /// Named values kept as text in an XML file. The file is read once on construction and
    /// written by Save. A value never set comes from the SettingRequested handlers and is not
    /// stored.
    /// </summary>
    public class SettingsFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        private readonly string directory;

        private readonly string filePath;

        public event EventHandler<SettingRequestArgs> SettingRequested;

        public event EventHandler<SettingChangedArgs> SettingChanged;

        /// <summary>
        /// An empty folder means the product's folder in the user's application data.
        /// </summary>
        public SettingsFile(string folder, string fileName)
        {
            directory = string.IsNullOrEmpty(folder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.ProductName())
                : folder;
            filePath = Path.Combine(directory, fileName);
            Load();
        }

        private void Load()
        {
            if (!File.Exists(filePath))
                return;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filePath);
                foreach (XmlElement setting in doc.DocumentElement.SelectNodes("setting"))
                    values[setting.GetAttribute("name")] = setting.InnerText;
            }
            catch
            {
                // An unreadable file counts as empty; the next Save replaces it.
                values.Clear();
            }
        }

        public void Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("settings");
            doc.AppendChild(root);
            lock (values)
            {
                foreach (KeyValuePair<string, string> pair in values)
                {
                    XmlElement setting = doc.CreateElement("setting");
                    setting.SetAttribute("name", pair.Key);
                    setting.InnerText = pair.Value;
                    root.AppendChild(setting);
                }
            }
            Directory.CreateDirectory(directory);
            doc.Save(filePath);
        }

        private object Lookup(string name)
        {
            lock (values)
            {
                string value;
                if (values.TryGetValue(name, out value))
                    return value;
            }
            SettingRequestArgs e = new SettingRequestArgs(name);
            SettingRequested?.Invoke(this, e);
            return e.Value;
        }

        public string GetValue(string name)
        {
            return Convert.ToString(Lookup(name), CultureInfo.InvariantCulture);
        }

        public string GetString(string name, string def)
        {
            object value = Lookup(name);
            return value == null ? def : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public bool GetBool(string name)
        {
            bool result;
            return bool.TryParse(GetValue(name), out result) && result;
        }

        public T ReadSetting<T>(string name, T def)
        {
            object value = Lookup(name);
            try
            {
                return value == null ? def : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return def;
            }
        }

        public void SetValue(string name, object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (values)
            {
                string old;
                if (values.TryGetValue(name, out old) && old == text)
                    return;
                values[name] = text;
            }
            SettingChanged?.Invoke(this, new SettingChangedArgs());
        }

        /// <summary>
        /// The folder that holds the settings file.
        /// </summary>
        public string GetSaveDirectory()
        {
            return directory;
        }

        /// <summary>
        /// The product's folder in the user's local application data, ending with a separator.
        /// </summary>
        public string GetLocalAppSettingsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.ProductName()) + Path.DirectorySeparatorChar;
        }

        public string GetDefaultLogFolder()
        {
            return Path.Combine(directory, "Logs");
        }
    }
}
