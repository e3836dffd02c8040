/*
 * Lets a property grid edit a file-path string through an open-file dialog. The click handler
 * picks a filter and a default extension from the name of the property being edited.
 * GetOpenFilePath opens the dialog in the current file's folder when that file exists. A confirmed
 * choice is assigned to Value, and the binding set in ResolveEditor carries it back to the
 * property unless the property is read-only.
 */
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace SyvoMex.Common.Infrastructure.PropertyGridCustomEditors
{
	/// <summary>
	/// Interaction logic for PropertyGridFileChooserEditor.xaml
	/// </summary>
	public partial class PropertyGridFileChooserEditor : UserControl, ITypeEditor
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			"Value",
			typeof(string),
			typeof(PropertyGridFileChooserEditor),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public PropertyGridFileChooserEditor()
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
				string filter = string.Empty;
				string defaultExtension = string.Empty;

				// Only the two property names below get a filter. For any other property, filter
				// and default extension stay empty and the dialog opens with those empty values.
				switch (((PropertyItem)((Button)sender).DataContext).PropertyName)
				{
					case "BadPixelMapFileName":
					{
						filter = "Bad Pixel Map (*.bpm)|*.bpm";
						defaultExtension = ".bpm";
						break;
					}

					case "DarkFrameAdjustmentFileName":
					{
						filter = "FITS (*.fit,*.fits,*.fts)|*.fit;*.fits;*.fts";
						defaultExtension = ".fit";
						break;
					}
				}

				// The user's Personal (Documents) folder is only the fallback start;
				// GetOpenFilePath replaces it when Value names an existing file.
				string filePath = GetOpenFilePath(
					Environment.GetFolderPath(Environment.SpecialFolder.Personal), 
					defaultExtension, 
					filter,
					Value);

				// Null means the dialog was not confirmed, so the current Value is kept.
				if (filePath != null)
				{
					Value = filePath;
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(
					"Error setting file path: " + exception.Message,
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

		protected string GetOpenFilePath(string initialDirectory, string defaultExtension, string filter, string fullFileName)
		{
			string filename = string.Empty;
			FileInfo fileInformation;

			// If Value is "C:\data\map.bpm" and that file exists, the dialog opens in "C:\data"
			// with "map.bpm" filled in. A missing or empty path keeps the given directory and an
			// empty file name.
			if (!string.IsNullOrEmpty(fullFileName))
			{
				fileInformation = new FileInfo(fullFileName);
				if (fileInformation.Exists)
				{
					initialDirectory = fileInformation.DirectoryName;
					filename = fileInformation.Name;
				}
			}

			var openFileDialog = new OpenFileDialog()
			{
				InitialDirectory = initialDirectory,
				DefaultExt = defaultExtension,
				Filter = filter,
				CheckPathExists = true,
				FileName = filename
			};

			bool? result = openFileDialog.ShowDialog();

			// Only an explicit true from ShowDialog returns the chosen path; false or null returns
			// null.
			return (result == true) ? openFileDialog.FileName : null;
		}
	}
}
