using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Globalization;

namespace WebServicesManagement.Converters
{
    /// <summary>
    /// Convert a boolean to an opacity value.
    /// 
    /// The parameter for this converter can be a string of two doubles to break up the use of this converter.
    /// 
    /// The first will define the true value (enabled range).
    /// 
    /// The second will define the false value (disabled range).
    /// 
    /// On its own, this parameter can be a string representing a double that will define the false value.
    /// 
    /// </summary>
    public class BoolToOpacityConverter : IValueConverter
    {
        /// <summary>
        /// Accepts "a" or "a:b" with unsigned decimals using a dot, for example "0.3" or "1:0.2";
        /// signs, exponents and commas do not match and raise ArgumentException.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex regExParam = new System.Text.RegularExpressions.Regex(
            "^(?<first>[0-9]+(\\.[0-9]+)?)(:(?<second>[0-9]+(\\.[0-9]+)?))?$",
            System.Text.RegularExpressions.RegexOptions.Singleline);

        public const double DefaultEnabledOpacity = 1d;

        public const double DefaultDisabledOpacity = 0.5d;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double enabledValue = DefaultEnabledOpacity;
            double disabledValue = DefaultDisabledOpacity;

            // A null or non-string parameter keeps the defaults of 1 when true and 0.5 when false.
            if (parameter is string)
            {
                var paramString = (string)parameter;

                var match = regExParam.Match(paramString);

                if (match.Success)
                {
                    string first = match.Groups["first"].Value;
                    string second = match.Groups["second"].Value;

                    // With one number only the false opacity changes, so "0.3" gives 1 when true
                    // and 0.3 when false.
                    if (string.IsNullOrEmpty(second))
                    {
                        // a single value defines the disabled opacity
                        disabledValue = double.Parse(first, CultureInfo.InvariantCulture);

                    }
                    else
                    {
                        enabledValue = double.Parse(first, CultureInfo.InvariantCulture);
                        disabledValue = double.Parse(second, CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    throw new ArgumentException("Invalid parameter string specified");
                }

            }

            // The value must be a bool; null or any other type throws on this cast.
            return ((bool)value) ? enabledValue : disabledValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
