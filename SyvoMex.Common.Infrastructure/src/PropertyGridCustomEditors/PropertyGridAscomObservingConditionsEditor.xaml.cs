/*
 * Lets a property grid edit a string by picking an observing-conditions source from the ASCOM
 * chooser. ResolveEditor binds the control's Value to the grid's property item. The button handler
 * passes the current Value to the chooser and writes back a non-blank result, which the binding
 * then carries to the property.
 */
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace SyvoMex.Common.Infrastructure.PropertyGridCustomEditors
{
	/// <summary>
	/// Interaction logic for PropertyGridAscomObservingConditionsEditor.xaml
	/// </summary>
	public partial class PropertyGridAscomObservingConditionsEditor : UserControl, ITypeEditor
	{
		/// <summary>
		/// Registered as two-way by default, so assigning Value in the button handler flows back
		/// through the binding that ResolveEditor sets.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			"Value",
			typeof(string),
			typeof(PropertyGridAscomObservingConditionsEditor),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public PropertyGridAscomObservingConditionsEditor()
		{
			InitializeComponent();
		}

		public string Value
		{
			get { return (string) GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		private void ButtonClick(object sender, RoutedEventArgs args)
		{
			try
			{
				string chooserValue = ObservingConditionsChooser.GetObservingConditionsSourceStringFromAscomChooser(Value);
				// A null, empty or whitespace result keeps the previous Value instead of clearing
				// it.
				Value = !string.IsNullOrWhiteSpace(chooserValue) ? chooserValue : Value;
			}
			catch (Exception)
			{
				// This message is shown for any exception from the chooser call, not only for a
				// failure to load it.
				MessageBox.Show(
					"Could not load ASCOM Chooser Component. Please ensure you have the correct version of the ASCOM framework installed.",
					"Error",
					MessageBoxButton.OK,
					MessageBoxImage.Error);
			}
		}

		public FrameworkElement ResolveEditor(PropertyItem propertyItem)
		{
			var binding = new Binding("Value");
			binding.Source = propertyItem;
			// Read-only properties get a one-way binding, so a chooser selection changes only what
			// the editor shows and is not written to the property.
			binding.Mode = (propertyItem.IsReadOnly) ? BindingMode.OneWay : BindingMode.TwoWay;
			BindingOperations.SetBinding(this, ValueProperty, binding);

			return this;
		}
	}
}
