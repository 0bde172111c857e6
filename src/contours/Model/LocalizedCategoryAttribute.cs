using System;
using System.ComponentModel;

namespace CyreNia
{
	/// <summary>
	/// A property's category, read from UIStrings by its key.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class LocalizedCategoryAttribute : CategoryAttribute
	{
		public LocalizedCategoryAttribute(string key) : base(key) {}

		protected override string GetLocalizedString(string value)
		{
			return LocalizedDisplayAttribute.Localize(value);
		}
	}
}
