/*
 * Turns a bound value into a Visibility based only on whether it is null. By default a null value
 * collapses the element and any other value shows it. A converter parameter whose text parses as
 * true reverses this.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Garvovex.Installer.UI.Converters
{
    public class NullObjectToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var visibleOnNull = false;

            if (parameter != null)
            {
                // With no parameter, or with text that does not parse as a boolean such as "yes",
                // the flag stays false and the default mapping applies.
                bool.TryParse(parameter.ToString(), out visibleOnNull);
            }

            if (value == null)
                return visibleOnNull ? Visibility.Visible : Visibility.Collapsed;

            return visibleOnNull ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: a binding that writes back through this converter throws.
            throw new NotSupportedException();
        }
    }
}
