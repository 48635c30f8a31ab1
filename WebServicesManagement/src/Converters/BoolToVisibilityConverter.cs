using System;
using System.Windows;
using System.Globalization;
using System.Windows.Data;

namespace WebServicesManagement.Converters
{
    /***
     * Converts a bool to a Visibility value (Visibility.Collapsed, Visibility.Visible)
     * To invert the output, pass a parameter of 'inverse' to the converter.
     * Collapsed means that the UI element is not rendered at all.
     */
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter match ignores case, so "Inverse" also inverts, and any other parameter
            // is ignored. A null or non-bool value throws on the cast.
            if (parameter is string && ((string)parameter).ToLower() == "inverse")
            {
                return (bool)value ? Visibility.Collapsed : Visibility.Visible;
            }
            return (bool)value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
