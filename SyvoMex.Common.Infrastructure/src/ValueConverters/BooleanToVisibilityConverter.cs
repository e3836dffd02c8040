/*
 * A WPF converter from bool to Visibility, with a configurable result for true and for false.
 * Being a MarkupExtension, it can be written inline in XAML bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SyvoMex.Common.Infrastructure.ValueConverters
{
    [ValueConversion(typeof (bool), typeof (Visibility))]
    public class BooleanToVisibilityConverter : MarkupExtension, IValueConverter
    {
        public BooleanToVisibilityConverter()
        {
            TrueValue = Visibility.Visible;
            FalseValue = Visibility.Collapsed;
        }

        public Visibility TrueValue { get; set; }
        public Visibility FalseValue { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Convert.ToBoolean also accepts "True"/"False" strings and numbers. Null gives false
            // and therefore FalseValue.
            return System.Convert.ToBoolean(value) ? TrueValue : FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Returns true only when the value equals TrueValue. Any other Visibility, including
            // FalseValue, gives false.
            return TrueValue.Equals(value);
        }

        /// <summary>
        /// Returning this means each XAML use creates its own instance, with its own TrueValue and
        /// FalseValue.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
