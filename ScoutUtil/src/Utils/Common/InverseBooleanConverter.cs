/*
 * One-way WPF converter that negates a bool for bool targets and refuses any other target type or
 * any conversion back.
 */
using System;
using System.Windows.Data;

namespace ScoutUtil.Utils.Common
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(bool))
                  throw new InvalidOperationException("The target must be a boolean");

            // The value must be a bool, because a null or any other type makes the cast throw.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
           System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();   
        }
    }
}
