using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Media;

namespace CyreNia.Behaviour
{
	internal class ColourToPropertyInfoConverter : IValueConverter
	{
		#region Implementation of IValueConverter

		/// <summary>
		/// Converts a value. 
		/// </summary>
		/// <returns>
		/// A converted value. If the method returns null, the valid null value is used.
		/// </returns>
		/// <param name="value">The value produced by the binding source.</param><param name="targetType">The type of the binding target property.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Finds the named colour whose value equals the bound colour, taking the first match.
			// An unnamed colour gives null. The target argument is ignored because the Colors
			// properties are static.
			PropertyInfo info = typeof(Colors).GetProperties().FirstOrDefault(p => p.GetValue(p).Equals(value));
			return info;
		}

		/// <summary>
		/// Converts a value. 
		/// </summary>
		/// <returns>
		/// A converted value. If the method returns null, the valid null value is used.
		/// </returns>
		/// <param name="value">The value that is produced by the binding target.</param><param name="targetType">The type to convert to.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Anything other than a PropertyInfo gives null back to the binding.
			if (!(value is PropertyInfo))
			{
				return null;
			}

			return ((PropertyInfo)value).GetValue(value);
		}

		#endregion
	}
}
