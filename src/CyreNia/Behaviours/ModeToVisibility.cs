/*
 * Two converters map a mode value to the string "Visible" or "Collapsed", testing it against the
 * converter parameter. The inverse one collapses on a match, while the plain one shows on a match
 * after treating an Edit create mode as Create. ConvertBack returns the parameter only for the
 * matching string, otherwise DoNothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CyreNia.Behaviour
{
    class ModeToVisibilityInverseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.Equals(parameter))
                return "Collapsed";

            return "Visible";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.Equals("Collapsed"))
                return parameter;
            else
                return Binding.DoNothing;
        }
    }

    class ModeToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            //Edit shows what Create shows
            if (value is ViewModel.CreateModes && ((ViewModel.CreateModes)value) == ViewModel.CreateModes.Edit)
            {
                // For example, an Edit value gives "Visible" when the parameter is Create, but
                // "Collapsed" when the parameter is Edit.
                value = ViewModel.CreateModes.Create;
                
            }


            if (value.Equals(parameter))
                return "Visible";

            return "Collapsed";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.Equals("Visible"))
                return parameter;
            else
                return Binding.DoNothing;
        }

    }
}
