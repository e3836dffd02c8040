/*
 * A WPF converter that offsets a bound font size by a fixed amount, for one-way bindings only.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace SyvoMex.Common.Infrastructure.ValueConverters
{
    public class RelativeFontSizeConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both the value and the parameter must be boxed doubles. A plain string parameter
            // from XAML makes the unbox throw. Example: 12 with a parameter of −2 gives 10.
            return (double)value + (double)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
