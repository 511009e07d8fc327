/*
 * Switches a WPF resource dictionary between a default language and language dictionaries loaded
 * from files named prefix_code.xaml. A static map allows only one manager per resource dictionary.
 * ChangeLanguage loads the file and keeps the language dictionary at index 1 of
 * MergedDictionaries, replacing any earlier one. SetCurrentLanguage then saves the choice and
 * raises LanguageChanged. The listing methods scan the folder's .xaml files and split each name at
 * its last underscore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Globalization;
using System.IO;
using System.Windows.Markup;
using System.Reflection;
using System.Xml;

namespace LanguageManagement
{
	public class LanguageManager
	{
		public string CurrentLanguage
		{
			get
			{
				return this.currentLanguage;
			}
		}

		public string GetNativeName()
		{
			try
			{
				// CultureInfo throws for names it does not know; in that case the raw code is
				// returned.
				return new CultureInfo(this.currentLanguage).NativeName;
			}
			catch
			{
			}
			return this.currentLanguage;
		}

		public string DefaultLanguage
		{
			get
			{
				return this.defaultLanguage;
			}
		}

		public string LanguageFolder
		{
			get
			{
				return this.languageFolder;
			}
		}

		public event Ssh.Notifications.TextReceivedHandler LanguageChanged;

		public LanguageManager(ResourceDictionary resources, string defaultLanguage, string baseFolder, string languageSubFolder, string filePrefix)
		{
			// The key is the dictionary instance itself, so a second manager for the same
			// dictionary is rejected.
			if (LanguageManager.instances.ContainsKey(resources))
			{
				throw new Exception("EZLocalize Error : this resource has allready an EZLocalize instance attached. Use static method GetInstanceForResource to retrieve an instance.");
			}
			LanguageManager.instances.Add(resources, this);
			this.resources = resources;
			this.defaultLanguage = defaultLanguage;
			this.currentLanguage = defaultLanguage;
			if (baseFolder != null)
			{
				this.baseFolder = baseFolder;
			}
			else
			{
				this.baseFolder = LanguageManager.GetApplicationFolder();
			}
			// Adding the separator lets GetLanguageFilePath build paths by simple concatenation;
			// for example, base "C:\App" and subfolder "Lang" give "C:\App\Lang\".
			if (!this.baseFolder.EndsWith("/") && !this.baseFolder.EndsWith("\\"))
			{
				this.baseFolder += "\\";
			}
			this.languageSubFolder = languageSubFolder;
			if (!this.languageSubFolder.EndsWith("/") && !this.languageSubFolder.EndsWith("\\"))
			{
				this.languageSubFolder += "\\";
			}
			this.filePrefix = filePrefix;
			this.languageFolder = this.baseFolder + this.languageSubFolder;
		}

		public static LanguageManager GetInstanceForResource(ResourceDictionary resource)
		{
			LanguageManager result;
			if (!LanguageManager.instances.ContainsKey(resource))
			{
				result = null;
			}
			else
			{
				LanguageManager manager = null;
				LanguageManager.instances.TryGetValue(resource, out manager);
				result = manager;
			}
			return result;
		}

		public string ChangeLanguage(string language, bool isCode = false)
		{
			if (language == "Auto")
			{
				// "Auto" stands for the current culture's name, for example "de-DE", which is
				// already a code.
				language = CultureInfo.CurrentCulture.Name;
				isCode = true;
			}
			if (!isCode)
			{
				// Display names are mapped back to codes; a name with no match becomes "", which
				// then looks for the file "prefix_.xaml".
				language = this.GetLanguageCode(language);
			}
			string result;
			if (language == this.currentLanguage)
			{
				result = this.currentLanguage;
			}
			else
			{
				if (language == this.DefaultLanguage)
				{
					// Index 1 is the slot where loaded languages are inserted, so removing it
					// leaves only the default.
					this.resources.MergedDictionaries.RemoveAt(1);
					this.SetCurrentLanguage(this.DefaultLanguage);
					result = this.DefaultLanguage;
				}
				else
				{
					string filePath = this.GetLanguageFilePath(language);
					bool failed = false;
					string errorMessage = null;
					if (File.Exists(filePath))
					{
						try
						{
							ResourceDictionary resourceDictionary;
							using (XmlReader reader = XmlReader.Create(filePath))
							{
								resourceDictionary = (ResourceDictionary)XamlReader.Load(reader);
							}
							// The file is parsed before anything is removed, so a file that fails
							// to load leaves the merged dictionaries as they were until the
							// failure handling below runs.
							if (this.CurrentLanguage != this.DefaultLanguage)
							{
								this.resources.MergedDictionaries.RemoveAt(1);
							}
							this.resources.MergedDictionaries.Insert(1, resourceDictionary);
							this.SetCurrentLanguage(language);
						}
						catch (Exception ex)
						{
							failed = true;
							errorMessage = string.Concat(new string[]
							{
								"Error while loading Language File :",
								filePath,
								"\n",
								ex.Message,
								"\n"
							});
						}
					}
					else
					{
						failed = true;
						errorMessage = "Error : Language file not found :" + filePath;
					}
					// On failure with a non-default language active, the default is restored; the
					// result is a code on success and an error text on failure.
					if (failed && this.CurrentLanguage != this.DefaultLanguage)
					{
						this.resources.MergedDictionaries.RemoveAt(1);
						this.SetCurrentLanguage(this.DefaultLanguage);
						result = errorMessage;
					}
					else
					{
						if (errorMessage != null)
						{
							result = errorMessage;
						}
						else
						{
							result = this.currentLanguage;
						}
					}
				}
			}
			return result;
		}

		public List<string> GetAvailableLanguages(string folder = null)
		{
			// This returns distinct prefixes, not languages; for example, "Strings_de.xaml" and
			// "Strings_fr.xaml" give the single entry "Strings". Names without an underscore are
			// skipped.
			if (string.IsNullOrEmpty(folder))
			{
				folder = this.languageFolder;
			}
			List<string> files = Directory.EnumerateFiles(folder, "*.xaml").ToList<string>();
			List<string> prefixes = new List<string>();
			List<string> result;
			if (files.Count == 0)
			{
				result = prefixes;
			}
			else
			{
				foreach (string path in files)
				{
					string name = Path.GetFileNameWithoutExtension(path);
					if (name.LastIndexOf("_") >= 0)
					{
						name = name.Substring(0, name.LastIndexOf("_"));
						if (!prefixes.Contains(name))
						{
							prefixes.Add(name);
						}
					}
				}
				result = prefixes;
			}
			return result;
		}

		public string GetLanguageCode(string nativeName)
		{
			// Codes are compared by native name and the first match wins; codes that CultureInfo
			// rejects are skipped.
			foreach (string code in this.ListLanguages(false, null, null))
			{
				try
				{
					if (new CultureInfo(code).NativeName == nativeName)
					{
						return code;
					}
				}
				catch
				{
				}
			}
			return "";
		}

		public List<string> ListLanguages(bool nativeNames = true, string folder = null, string prefix = null)
		{
			if (string.IsNullOrEmpty(folder))
			{
				folder = this.languageFolder;
			}
			if (string.IsNullOrEmpty(prefix))
			{
				prefix = this.filePrefix;
			}
			List<string> files = Directory.EnumerateFiles(folder, "*.xaml").ToList<string>();
			List<string> result = new List<string>();
			foreach (string path in files)
			{
				string name = Path.GetFileNameWithoutExtension(path);
				int underscore = name.LastIndexOf("_");
				if (underscore >= 0)
				{
					string namePrefix = name.Substring(0, underscore);
					// The prefix comparison ignores case, so "strings_de" matches the prefix
					// "Strings" and yields the code "de".
					if (namePrefix.ToLower() == prefix.ToLower())
					{
						string code = name.Substring(underscore + 1);
						if (nativeNames)
						{
							try
							{
								string nativeName = new CultureInfo(code).NativeName;
								if (!result.Contains(nativeName))
								{
									result.Add(nativeName);
								}
								continue;
							}
							catch
							{
								continue;
							}
						}
						if (!result.Contains(code))
						{
							result.Add(code);
						}
					}
				}
			}
			// Entries are unique and sorted; in native-name mode, codes that CultureInfo rejects
			// never appear.
			result.Sort();
			return result;
		}

		private void SetCurrentLanguage(string language)
		{
			// Setting the same language again neither saves a setting nor raises the event.
			if (language != this.currentLanguage)
			{
				this.currentLanguage = language;

				// The code is stored under the "Language" key of the application's settings file.
				FileTransferApp.AppSettings.GetInstance().SettingsFile.SetValue("Language", this.currentLanguage);
				if (this.LanguageChanged != null)
				{
					this.LanguageChanged(language);
				}
			}
		}

		private static string GetApplicationFolder()
		{
			return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
		}

		private string GetLanguageFilePath(string language)
		{
			return this.baseFolder + this.languageSubFolder + this.filePrefix + "_" + language + ".xaml";
		}

		private string currentLanguage;

		private static Dictionary<ResourceDictionary, LanguageManager> instances = new Dictionary<ResourceDictionary, LanguageManager>();

		private ResourceDictionary resources;

		private string defaultLanguage;

		private string baseFolder;

		private string languageSubFolder;

		private string filePrefix;

		private string languageFolder;
	}
}
