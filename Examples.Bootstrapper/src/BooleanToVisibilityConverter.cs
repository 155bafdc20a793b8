/*
 * Maps a boolean binding value to a WPF Visibility for one-way bindings; ConvertBack always
 * throws, so two-way bindings fail.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Examples.Bootstrapper
{
    public sealed class BooleanToVisibilityConverter : IValueConverter
    {   // A CONVERTER THAT CONVERTS TRUE/FALSE TO VISIBILITY
        // TRUE == VISIBLE, FALSE == HIDDEN/COLLAPSED BASED ON UseHidden BOOL VALUE

        public bool IsReversed { get; set; }
        public bool UseHidden { get; set; }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Convert.ToBoolean yields false for null, parses strings such as "True", and throws
            // for values it cannot convert.
            bool bValue = System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            if (IsReversed)
            {
                bValue = !bValue;
            }
            // With IsReversed true, true becomes Collapsed, or Hidden when UseHidden is set.
            return bValue ? Visibility.Visible : UseHidden ? Visibility.Hidden : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
