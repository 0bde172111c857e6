using System;
using System.ComponentModel;
using CyreNia.Localization;

namespace CyreNia
{
	/// <summary>
	/// A property's description, read from <see cref="UIStrings"/> by its key.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class LocalizedDescriptionAttribute : DescriptionAttribute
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

		private readonly string key;

		public LocalizedDescriptionAttribute(string key)
		{
			this.key = key;
		}

		public override string Description
		{
			get { return Localize(key); }
		}
	}
}
