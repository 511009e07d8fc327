/*
 * A singleton that looks up strings in the running WPF application's resources. It returns the key
 * itself when nothing is found, and an empty string when the lookup or the cast to string throws.
 * GetFormattedResource passes the result to string.Format.
 */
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

		public string GetResource(string key)
		{
			try
			{
				object obj = Localizer.FindResource(key);
				string result;
				if (obj == null)
				{
					result = key;
				}
				else
				{
					// A resource that is found but is not a string makes this cast throw, so the
					// caller gets an empty string.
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
		/// WPF is reached only here, so where it cannot load, the lookup above fails inside its try.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static object FindResource(string key)
		{
			return System.Windows.Application.Current.TryFindResource(key);
		}

		public string GetFormattedResource(string key, object[] args)
		{
			// A missing key becomes the format string itself; for example, the key "Files: {0}"
			// with args {3} gives "Files: 3".
			return string.Format(this.GetResource(key), args);
		}

		private static Localizer instance;
	}
}
