// Stands in for the Xceed WPF Toolkit numeric up/down controls (IntegerUpDown, DecimalUpDown, their
// base in Xceed.Wpf.Toolkit.Primitives, SpinEventArgs): a text box with up and down buttons, built on
// WPF's own controls. A spin first raises Spinned; unless a handler marks it handled, the value
// moves by Increment within Minimum..Maximum.
using System;
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase,
        Decrease
    }

    /// <summary>
    /// This stub's SpinEventArgs carries only the direction. The toolkit's class also has
    /// UsingMouseWheel, which tells whether the mouse wheel caused the spin.
    /// </summary>
    public class SpinEventArgs : RoutedEventArgs
    {
        public SpinEventArgs(SpinDirection direction)
        {
            Direction = direction;
        }

        public SpinDirection Direction { get; }
    }

    public class IntegerUpDown : Primitives.UpDownBase<int>
    {
    }

    public class DecimalUpDown : Primitives.UpDownBase<decimal>
    {
    }
}

namespace Xceed.Wpf.Toolkit.Primitives
{
    public abstract class UpDownBase<T> : UserControl where T : struct, INumber<T>
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(T?), typeof(UpDownBase<T>), new PropertyMetadata(null, OnLimitChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(T?), typeof(UpDownBase<T>), new PropertyMetadata(null, OnLimitChanged));

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(T), typeof(UpDownBase<T>), new PropertyMetadata(T.One));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        private readonly TextBox textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };

        protected UpDownBase()
        {
            var up = new RepeatButton { Content = "\u25B4", Padding = new Thickness(3, 0, 3, 0), Focusable = false };
            var down = new RepeatButton { Content = "\u25BE", Padding = new Thickness(3, 0, 3, 0), Focusable = false };
            up.Click += (s, e) => Spin(SpinDirection.Increase);
            down.Click += (s, e) => Spin(SpinDirection.Decrease);
            var buttons = new UniformGrid { Rows = 2, Columns = 1 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            DockPanel.SetDock(buttons, Dock.Right);
            var dock = new DockPanel();
            dock.Children.Add(buttons);
            dock.Children.Add(textBox);
            Content = dock;

            textBox.LostKeyboardFocus += (s, e) => CommitText();
            textBox.PreviewKeyDown += OnTextBoxKeyDown;
            textBox.MouseWheel += (s, e) =>
            {
                if (textBox.IsKeyboardFocusWithin)
                {
                    Spin(e.Delta > 0 ? SpinDirection.Increase : SpinDirection.Decrease);
                    e.Handled = true;
                }
            };
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public event EventHandler<SpinEventArgs> Spinned;

        public T? Value
        {
            get { return (T?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public T? Minimum
        {
            get { return (T?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public T? Maximum
        {
            get { return (T?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public T Increment
        {
            get { return (T)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var upDown = (UpDownBase<T>)d;
            if (baseValue is not T value)
            {
                return baseValue;
            }

            if (upDown.Minimum.HasValue && value < upDown.Minimum.Value)
            {
                value = upDown.Minimum.Value;
            }

            if (upDown.Maximum.HasValue && value > upDown.Maximum.Value)
            {
                value = upDown.Maximum.Value;
            }

            return value;
        }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var upDown = (UpDownBase<T>)d;
            upDown.ShowValue();
            upDown.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private void ShowValue()
        {
            textBox.Text = Value.HasValue ? Value.Value.ToString(null, CultureInfo.CurrentCulture) : string.Empty;
        }

        /// <summary>Takes the typed text as the value; text that is not a number shows the value again.</summary>
        private void CommitText()
        {
            if (string.IsNullOrWhiteSpace(textBox.Text))
            {
                Value = null;
            }
            else if (T.TryParse(textBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out T parsed))
            {
                Value = parsed;
            }

            ShowValue();
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    CommitText();
                    e.Handled = true;
                    break;
                case Key.Up:
                    Spin(SpinDirection.Increase);
                    e.Handled = true;
                    break;
                case Key.Down:
                    Spin(SpinDirection.Decrease);
                    e.Handled = true;
                    break;
            }
        }

        private void Spin(SpinDirection direction)
        {
            CommitText();
            var args = new SpinEventArgs(direction);
            Spinned?.Invoke(this, args);
            if (!args.Handled)
            {
                T current = Value ?? T.Zero;
                Value = direction == SpinDirection.Increase ? current + Increment : current - Increment;
            }
        }
    }
}
