using System;
using System.Globalization;
using System.Windows.Data;

namespace FenveRen
{
    /// <summary>
    /// Turns a DateTime into its date at midnight, so FormPhotos groups its photos by day.
    /// </summary>
    public class DateTimeToDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((DateTime)value).Date;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
