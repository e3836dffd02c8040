/*
 * A WPF converter that negates a bool in both directions, usable inline in XAML.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace SyvoMex.Common.Infrastructure.ValueConverters
{
    public class InvertBooleanConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null converts to false, so it comes back as true.
            return !System.Convert.ToBoolean(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !System.Convert.ToBoolean(value);
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
