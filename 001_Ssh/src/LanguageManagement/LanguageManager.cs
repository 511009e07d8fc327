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
	/// <summary>
	/// One manager per ResourceDictionary. A loaded language dictionary sits at MergedDictionaries
	/// index 1 only while CurrentLanguage differs from DefaultLanguage. Index 0 is never touched.
	/// </summary>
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
			// A second manager for the same dictionary throws. Use GetInstanceForResource to reach
			// the existing one.
			bool flag = LanguageManager.instances.ContainsKey(resources);
			if (flag)
			{
				throw new Exception("EZLocalize Error : this resource has allready an EZLocalize instance attached. Use static method GetInstanceForResource to retrieve an instance.");
			}
			LanguageManager.instances.Add(resources, this);
			this.resources = resources;
			this.defaultLanguage = defaultLanguage;
			this.currentLanguage = defaultLanguage;
			bool flag2 = baseFolder != null;
			if (flag2)
			{
				this.baseFolder = baseFolder;
			}
			else
			{
				this.baseFolder = LanguageManager.GetApplicationFolder();
			}
			// Both parts get a trailing backslash, so "C:\App" and "Lang" give LanguageFolder
			// "C:\App\Lang\". languageSubFolder must not be null.
			bool flag3 = !this.baseFolder.EndsWith("/") && !this.baseFolder.EndsWith("\\");
			if (flag3)
			{
				this.baseFolder += "\\";
			}
			this.languageSubFolder = languageSubFolder;
			bool flag4 = !this.languageSubFolder.EndsWith("/") && !this.languageSubFolder.EndsWith("\\");
			if (flag4)
			{
				this.languageSubFolder += "\\";
			}
			this.filePrefix = filePrefix;
			this.languageFolder = this.baseFolder + this.languageSubFolder;
		}

		public static LanguageManager GetInstanceForResource(ResourceDictionary resource)
		{
			bool flag = !LanguageManager.instances.ContainsKey(resource);
			LanguageManager result;
			if (flag)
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

		/// <summary>
		/// Returns the active language code on success and an error message on failure, so callers
		/// must tell the two apart. "Auto" means the current culture's name.
		/// </summary>
		public string ChangeLanguage(string language, bool isCode = false)
		{
			bool flag = language == "Auto";
			if (flag)
			{
				language = CultureInfo.CurrentCulture.Name;
				isCode = true;
			}
			bool flag2 = !isCode;
			if (flag2)
			{
				// A native name with no matching file yields "", which is then looked up as a file
				// name.
				language = this.GetLanguageCode(language);
			}
			bool flag3 = language == this.currentLanguage;
			string result;
			if (flag3)
			{
				result = this.currentLanguage;
			}
			else
			{
				bool flag4 = language == this.DefaultLanguage;
				if (flag4)
				{
					// Index 1 exists here because the current language is not the default: equal
					// languages returned above.
					this.resources.MergedDictionaries.RemoveAt(1);
					this.SetCurrentLanguage(this.DefaultLanguage);
					result = this.DefaultLanguage;
				}
				else
				{
					string text = this.GetLanguageFilePath(language);
					bool flag5 = false;
					string errorMessage = null;
					bool flag6 = File.Exists(text);
					if (flag6)
					{
						try
						{
							// The old dictionary is removed only after the new file parses, so a
							// bad file never leaves index 1 empty.
							ResourceDictionary resourceDictionary;
							using (XmlReader reader = XmlReader.Create(text))
							{
								resourceDictionary = (ResourceDictionary)XamlReader.Load(reader);
							}
							bool flag7 = this.CurrentLanguage != this.DefaultLanguage;
							if (flag7)
							{
								this.resources.MergedDictionaries.RemoveAt(1);
							}
							this.resources.MergedDictionaries.Insert(1, resourceDictionary);
							this.SetCurrentLanguage(language);
						}
						catch (Exception ex)
						{
							flag5 = true;
							errorMessage = string.Concat(new string[]
							{
								"Error while loading Language File :",
								text,
								"\n",
								ex.Message,
								"\n"
							});
						}
					}
					else
					{
						flag5 = true;
						errorMessage = "Error : Language file not found :" + text;
					}
					// After any failure, a non-default language falls back to the default and the
					// message is returned.
					bool flag8 = flag5 && this.CurrentLanguage != this.DefaultLanguage;
					if (flag8)
					{
						this.resources.MergedDictionaries.RemoveAt(1);
						this.SetCurrentLanguage(this.DefaultLanguage);
						result = errorMessage;
					}
					else
					{
						bool flag9 = errorMessage != null;
						if (flag9)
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

		/// <summary>
		/// Returns the distinct file-name prefixes (text before the last underscore), not language
		/// codes. Files without an underscore are skipped.
		/// </summary>
		public List<string> GetAvailableLanguages(string folder = null)
		{
			bool flag = string.IsNullOrEmpty(folder);
			if (flag)
			{
				folder = this.languageFolder;
			}
			List<string> list = Directory.EnumerateFiles(folder, "*.xaml").ToList<string>();
			List<string> list2 = new List<string>();
			bool flag2 = list.Count == 0;
			List<string> result;
			if (flag2)
			{
				result = list2;
			}
			else
			{
				foreach (string path in list)
				{
					string text = Path.GetFileNameWithoutExtension(path);
					bool flag3 = text.LastIndexOf("_") >= 0;
					if (flag3)
					{
						text = text.Substring(0, text.LastIndexOf("_"));
						bool flag4 = !list2.Contains(text);
						if (flag4)
						{
							list2.Add(text);
						}
					}
				}
				result = list2;
			}
			return result;
		}

		/// <summary>
		/// Returns "" when no file's culture has this native name. Suffixes that are not valid
		/// cultures are skipped.
		/// </summary>
		public string GetLanguageCode(string nativeName)
		{
			foreach (string text in this.ListLanguages(false, null, null))
			{
				try
				{
					bool flag = new CultureInfo(text).NativeName == nativeName;
					if (flag)
					{
						return text;
					}
				}
				catch
				{
				}
			}
			return "";
		}

		/// <summary>
		/// "Strings_fr-FR.xaml" with prefix "strings" gives "fr-FR", or its native name. The prefix
		/// match ignores case. In native mode invalid culture suffixes are dropped, while code mode
		/// keeps them.
		/// </summary>
		public List<string> ListLanguages(bool nativeNames = true, string folder = null, string prefix = null)
		{
			bool flag = string.IsNullOrEmpty(folder);
			if (flag)
			{
				folder = this.languageFolder;
			}
			bool flag2 = string.IsNullOrEmpty(prefix);
			if (flag2)
			{
				prefix = this.filePrefix;
			}
			List<string> allfile = Directory.EnumerateFiles(folder, "*.xaml").ToList<string>();
			List<string> result = new List<string>();
			foreach (string path in allfile)
			{
				string text2 = Path.GetFileNameWithoutExtension(path);
				int num = text2.LastIndexOf("_");
				bool flag3 = num >= 0;
				if (flag3)
				{
					string text = text2.Substring(0, num);
					bool flag4 = text.ToLower() != prefix.ToLower();
					if (!flag4)
					{
						string text3 = text2.Substring(num + 1);
						if (nativeNames)
						{
							try
							{
								string nativeName = new CultureInfo(text3).NativeName;
								bool flag5 = !result.Contains(nativeName);
								if (flag5)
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
						bool flag6 = !result.Contains(text3);
						if (flag6)
						{
							result.Add(text3);
						}
					}
				}
			}
			result.Sort();
			return result;
		}

		private void SetCurrentLanguage(string language)
		{
			// The setting is saved and LanguageChanged is raised only on a real change.
			bool flag = language == this.currentLanguage;
			if (!flag)
			{
				this.currentLanguage = language;

				FileTransferApp.AppSettings.GetInstance().SettingsFile.SetValue("Language", this.currentLanguage);
				bool flag2 = this.LanguageChanged != null;
				if (flag2)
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
			// Prefix "Strings" and language "de-DE" give LanguageFolder + "Strings_de-DE.xaml".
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
