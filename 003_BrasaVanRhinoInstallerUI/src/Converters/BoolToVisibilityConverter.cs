/*
 * WPF value converter that shows an element when the bound value is the boolean true and collapses
 * it otherwise. The string parameter "invert" reverses that choice, and converting back is
 * refused.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace BrasaVan.Rhino.Installer.UI.Converters
{
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or any non-bool value counts as false, so the element collapses unless the
            // parameter is "invert".
            bool visible = value is bool && (bool)value;
            if ((parameter as string) == "invert") visible = !visible;
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
