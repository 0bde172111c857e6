using System;
using System.ComponentModel;
using CyreNia.Localization;

namespace CyreNia
{
	/// <summary>
	/// A property's display name, read from <see cref="UIStrings"/> by its key.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Event)]
	public class LocalizedDisplayAttribute : DisplayNameAttribute
	{
		/// <summary>The text under the key; the key itself where there is none.</summary>
		internal static string Localize(string key)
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

		public LocalizedDisplayAttribute(string key)
		{
			this.key = key;
		}

		public override string DisplayName
		{
			get { return Localize(key); }
		}
	}
}
