using System.Windows;

namespace Localization
{
	internal class Localizer
	{
		static Localizer()
		{
			Localizer.instance = new Localizer();
		}

		public Localizer()
		{
		}

		public static Localizer Instance
		{
			get
			{
				return Localizer.instance;
			}
		}

		/// <summary>
		/// A missing key returns the key itself. A lookup that throws, such as a resource that is
		/// not a string, returns an empty string.
		/// </summary>
		public string GetResource(string key)
		{
			try
			{
				object obj = Application.Current.TryFindResource(key);
				bool flag = obj == null;
				string result;
				if (flag)
				{
					result = key;
				}
				else
				{
					result = (string)obj;
				}
				return result;
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// When the key is missing, the key text becomes the format string.
		/// </summary>
		public string GetFormattedResource(string key, object[] args)
		{
			return string.Format(this.GetResource(key), args);
		}

		private static Localizer instance;
	}
}
