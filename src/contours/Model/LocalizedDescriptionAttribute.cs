using System;
using System.ComponentModel;

namespace CyreNia
{
	/// <summary>
	/// A property's description, read from UIStrings by its key.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public class LocalizedDescriptionAttribute : DescriptionAttribute
	{
		private readonly string key;

		public LocalizedDescriptionAttribute(string key)
		{
			this.key = key;
		}

		public override string Description
		{
			get { return LocalizedDisplayAttribute.Localize(key); }
		}
	}
}
