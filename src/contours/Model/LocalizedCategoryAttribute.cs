using System;
using System.ComponentModel;
using CyreNia.Localization;

namespace CyreNia
{
	/// <summary>
	/// A property's category, read from <see cref="UIStrings"/> by its key.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class LocalizedCategoryAttribute : CategoryAttribute
	{
		private static string Localize(string key)
		{
			string returnValue;
			try
			{
				returnValue = UIStrings.ResourceManager.GetString(key);
			}
			catch
			{
				returnValue = string.Empty;
			}

			return !string.IsNullOrWhiteSpace(returnValue) ? returnValue : key;
		}

		public LocalizedCategoryAttribute(string key) : base(key) {}

		protected override string GetLocalizedString(string value)
		{
			return Localize(value);
		}
	}
}
