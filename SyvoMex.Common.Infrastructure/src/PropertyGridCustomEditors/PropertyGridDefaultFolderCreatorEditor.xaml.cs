/*
 * Offers a property grid button that creates a fixed SyvoMex folder tree under a location the user
 * picks, then points the selected settings object at the new folders. The click handler reaches
 * the SettingsEntity through the button's property item and its parent grid. CreateDefaultFolders
 * then goes through a prompt, a folder browser and a second confirmation before it creates
 * anything. Value and ResolveEditor only bind the control to its property item, and the folder
 * creation never sets Value. Settings change in memory only, so the user is told to save them.
 */
using SyvoMex.Common.Infrastructure.Entities;
using Ookii.Dialogs.Wpf;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace SyvoMex.Common.Infrastructure.PropertyGridCustomEditors
{
	public partial class PropertyGridDefaultFolderCreatorEditor : UserControl, ITypeEditor
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			"Value",
			typeof(string),
			typeof(PropertyGridDefaultFolderCreatorEditor),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public PropertyGridDefaultFolderCreatorEditor()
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
			// The button's DataContext is cast to the PropertyItem, its ParentElement to the
			// PropertyGrid, and the grid's SelectedObject to a SettingsEntity. Each cast throws if
			// the object has another type, and this happens outside the try block in
			// CreateDefaultFolders.
			SettingsEntity settings = (SettingsEntity)(((PropertyGrid)((PropertyItem)((Button)sender).DataContext).ParentElement).SelectedObject);
			CreateDefaultFolders(settings);
		}

		public FrameworkElement ResolveEditor(PropertyItem propertyItem)
		{
			// Binds to the property item's Value, one-way when the property is read-only; the
			// returned editor is this same instance.
			var binding = new Binding("Value");
			binding.Source = propertyItem;
			binding.Mode = (propertyItem.IsReadOnly) ? BindingMode.OneWay : BindingMode.TwoWay;
			BindingOperations.SetBinding(this, ValueProperty, binding);

			return this;
		}

		private void CreateDefaultFolders(SettingsEntity settingsEntity)
		{
			// Builds the list shown in the prompt by starting from an empty string and appending
			// each name after a newline and "--". For example, the first two entries give
			// "\n--Acquisitions\n--OriginalsArchive". The list only feeds the message; the folders
			// created below are named separately.
			string foldersCreatedText = new List<string>()
				{
					"Acquisitions",
					"OriginalsArchive",
					"LatestImage",
					"ImageConversions",
					"MeteorDetection",
					"Logging"
				}
				.Aggregate(string.Empty, (existing, additional) => (existing + "\n--" + additional));

			MessageBoxResult result = MessageBox.Show(
				"This function will create an 'SyvoMex' folder and all required subfolders in the location selected during the next step. Folders will only be created if they do not already exist. Settings will be changed to reflect new folders."
				+ "\n\nCreated folders:\n\n"
				+ "SyvoMex" + foldersCreatedText
				+ "\n\nContinue to location selection?",
				"Information",
				MessageBoxButton.OKCancel,
				MessageBoxImage.Information,
				MessageBoxResult.OK
			);

			// Any result other than OK ends here, with nothing created and no setting changed.
			if (result == MessageBoxResult.OK)
			{
				var vistaFolderBrowserDialog = new VistaFolderBrowserDialog();
				vistaFolderBrowserDialog.ShowDialog();

				// The dialog's return value is not checked. A blank path ends silently, and a
				// non-blank path that does not exist gets the error message below.
				string selectedPath = vistaFolderBrowserDialog.SelectedPath;

				if (!string.IsNullOrWhiteSpace(selectedPath))
				{
					var rootFolder = new DirectoryInfo(selectedPath);

					if (rootFolder.Exists)
					{
						result = MessageBox.Show(
							"Create 'SyvoMex' folder and subfolders in location:  " + rootFolder.FullName + " ?",
							"Proceed?",
							MessageBoxButton.OKCancel,
							MessageBoxImage.Question,
							MessageBoxResult.OK
						);

						if (result == MessageBoxResult.OK)
						{
							//Create SyvoMex Folder and Subfolders

							try
							{
								// Acquisitions
								var acquisitionsFolder = new DirectoryInfo(Path.Combine(selectedPath, "SyvoMex"));
								// Despite its name, acquisitionsFolder is the SyvoMex root under
								// the chosen location, and every subfolder is combined onto its
								// FullName. DirectoryInfo.Create does nothing for a folder that
								// already exists, so rerunning on the same location keeps existing
								// folders and their contents.
								acquisitionsFolder.Create();

								var acquisitionsSubFolder = new DirectoryInfo(Path.Combine(acquisitionsFolder.FullName, "Acquisitions"));
								acquisitionsSubFolder.Create();
								// Each setting is assigned right after its folder is created. If a
								// later Create throws, settings assigned before it keep their new
								// paths and the rest keep their old ones.
								settingsEntity.AcquisitionFileDirectory = acquisitionsSubFolder.FullName;
								// The Acquisitions folder serves both as the acquisition output
								// and as the folder to process.
								settingsEntity.FolderToProcessPath = acquisitionsSubFolder.FullName;

								var latestImageSubFolder = new DirectoryInfo(Path.Combine(acquisitionsFolder.FullName, "LatestImage"));
								// LatestImage is created, but no setting is assigned to it here.
								latestImageSubFolder.Create();

								var imageConversionsSubFolder = new DirectoryInfo(Path.Combine(acquisitionsFolder.FullName, "ImageConversions"));
								imageConversionsSubFolder.Create();
								settingsEntity.ProcessingOutputFolderPath = imageConversionsSubFolder.FullName;

								// Logging
								var loggingSubFolder = new DirectoryInfo(Path.Combine(acquisitionsFolder.FullName, "Logging"));
								loggingSubFolder.Create();
								settingsEntity.LoggingDirectory = loggingSubFolder.FullName;

								// Meteor Detection
								var meteorDetectionSubFolder = new DirectoryInfo(Path.Combine(acquisitionsFolder.FullName, "MeteorDetection"));
								meteorDetectionSubFolder.Create();
								settingsEntity.DetectionOutputFolder = meteorDetectionSubFolder.FullName;

								// Originals Archive
								var originalsArchiveSubFolder = new DirectoryInfo(Path.Combine(acquisitionsFolder.FullName, "OriginalsArchive"));
								originalsArchiveSubFolder.Create();
								settingsEntity.OriginalFilesKeepFolder = originalsArchiveSubFolder.FullName;

								MessageBox.Show(
									"Folders have been sucessfully created." + "\n\n" + "Settings have been change to point to new folders. Please Save settings to keep these changes!",
									"Success",
									MessageBoxButton.OK,
									MessageBoxImage.Information
								);
							}
							catch (Exception exception)
							{
								// Only the exception message is shown; settings already changed
								// above are not restored.
								MessageBox.Show("Error creating default folders: " + exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
							}
						}
					}
					else
					{
						MessageBox.Show("Could not find/access selected location. No folders have been created.", "Error");
					}
				}
			}
		}
	}
}
