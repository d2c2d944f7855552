/*
 * Two-way converter that reports whether the bound value equals the converter parameter and, going
 * back, writes the parameter into the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ScoutUtil.Utils.Common
{
    public class EnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.Equals(parameter);
        }
 
        /// <summary>
        /// Only a true state writes back. False returns Binding.DoNothing, so clearing one option
        /// does not overwrite the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // required for two-way binding
            if (!value.Equals(true)) return Binding.DoNothing;
            return parameter;
        }
    }
}
