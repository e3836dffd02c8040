/*
 * Lets a property grid edit a folder-path string through a folder browser dialog. GetFolderPath
 * starts the dialog with the current Value and returns a path only when that folder exists. The
 * click handler assigns the path to Value, and the binding from ResolveEditor writes it back
 * unless the property is read-only.
 */
using Ookii.Dialogs.Wpf;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace SyvoMex.Common.Infrastructure.PropertyGridCustomEditors
{
	public partial class PropertyGridFolderChooserEditor : UserControl, ITypeEditor
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			"Value",
			typeof(string),
			typeof(PropertyGridFolderChooserEditor),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public PropertyGridFolderChooserEditor()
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
				// Null leaves Value unchanged; any exception from the dialog is shown as an error
				// message instead.
				string folderPath = GetFolderPath();

				if (folderPath != null)
				{
					Value = folderPath;
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(
					"Error setting folder path: " + exception.Message,
					"Error",
					MessageBoxButton.OK,
					MessageBoxImage.Error);
			}
		}

		public FrameworkElement ResolveEditor(PropertyItem propertyItem)
		{
			var binding = new Binding("Value");
			binding.Source = propertyItem;
			binding.Mode = (propertyItem.IsReadOnly) ? BindingMode.OneWay : BindingMode.TwoWay;
			BindingOperations.SetBinding(this, ValueProperty, binding);

			return this;
		}

		protected string GetFolderPath()
		{
			var folderBrowserDialog = new VistaFolderBrowserDialog();
			// Passes the current path to the dialog as its initial selection.
			folderBrowserDialog.SelectedPath = Value;
			folderBrowserDialog.ShowDialog();

			// The dialog's return value is ignored. The selected path is returned only if it is
			// non-blank and exists on disk; otherwise the result is null.
			return (!string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath) && new DirectoryInfo(folderBrowserDialog.SelectedPath).Exists)
				? folderBrowserDialog.SelectedPath
				: null;
		}
	}
}
