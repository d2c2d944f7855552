/*
 * One-way converter that yields true for any value unless it is null or its string form is empty.
 * For example, 0 gives true, since its string form is "0".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ScoutUtil.Utils.Common
{
    public class StringToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || string.IsNullOrEmpty(value.ToString()))
                return false;
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
