/*
 * Binding converter that shows any value parsable as a date in yyyy-MM-dd form, dropping any time
 * part. Unparsable values, and every edit sent back, pass through unchanged.
 */
using System;
using Avalonia.Data.Converters;

namespace Jalmevik.Converters
{
    public class DateConverter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,System.Globalization.CultureInfo culture)
        {
	        if (value == null) return value;
	        // Parsing goes through ToString and the current culture, so a DateTime and its text
	        // form display alike.
	        if(DateTime.TryParse(value.ToString(),out var dt))
        	    return dt.ToString("yyyy-MM-dd");
	        return value;
        }
        
        public object ConvertBack(object value, Type targetType, object parameter,System.Globalization.CultureInfo culture)
        {
        	return value;
        }
    }
}
