/*
 * Converts a WebServiceStatus into its localized display text from StringLibrary for one-way data
 * binding; converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Globalization;
using WebServicesManagement.Models;
using WebServicesManagement.Localization;

namespace WebServicesManagement.Converters
{
    public class WebServiceStatusToStringConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast expects a boxed WebServiceStatus, so a null or any other type throws before
            // the switch runs.
            WebServiceStatus status = (WebServiceStatus)value;
            switch (status)
            {
                case WebServiceStatus.PAUSED: 
                    return StringLibrary.WebServiceStatus_Paused;
                case WebServiceStatus.RUNNING:
                    return StringLibrary.WebServiceStatus_Running;
                case WebServiceStatus.CRASHED:
                    return StringLibrary.WebServiceStatus_Crashed;
                // Any status besides the three handled here, such as an undefined numeric value,
                // throws instead of showing blank text.
                default:
                    throw new Exception("Invalid web service status.");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
