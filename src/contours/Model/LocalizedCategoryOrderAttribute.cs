/*
 * Lets a class set the property grid's category order by resource key, looking the key up in the
 * UI strings when the attribute is built. Failures and blank results become an empty name.
 */
using System;
using CyreNia.Localization;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CyreNia
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	class LocalizedCategoryOrderAttribute : CategoryOrderAttribute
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

			return !string.IsNullOrWhiteSpace(returnValue) ? returnValue : string.Empty;
		}

		public LocalizedCategoryOrderAttribute(string key, int order) : base(Localize(key), order) {}
	}
}
