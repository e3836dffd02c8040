/*
 * Lists the settings files of other installed versions (key: the installation's folder name) and
 * lets the user pick one to import; SelectedSettingsFile stays null on Cancel or close.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace SyvoMex.Modules.SharedServices.Popups
{
    /// <summary>
    /// Interaction logic for ImportOldVersionSettingsPopup.xaml
    /// </summary>
    public partial class ImportOldVersionSettingsPopup : Window
    {
        public ImportOldVersionSettingsPopup(SortedDictionary<string, FileInfo> availableSettings)
        {
            InitializeComponent();
            SettingsList.ItemsSource = availableSettings;
        }

        /// <summary>
        /// The settings file chosen by the user, null if none was chosen.
        /// </summary>
        public FileInfo SelectedSettingsFile { get; private set; }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            if (SettingsList.SelectedItem is KeyValuePair<string, FileInfo> selectedSettings)
            {
                SelectedSettingsFile = selectedSettings.Value;
                Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedSettingsFile = null;
            Close();
        }
    }
}
