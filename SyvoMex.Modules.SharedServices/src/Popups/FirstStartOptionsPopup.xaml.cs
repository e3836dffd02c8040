/*
 * First start options: create new settings or import those of another installation, choose the
 * Pro or basic version and the start with Windows. SelectedSettingsFile is null when new settings
 * are to be created.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace SyvoMex.Modules.SharedServices.Popups
{
    /// <summary>
    /// Interaction logic for FirstStartOptionsPopup.xaml
    /// </summary>
    public partial class FirstStartOptionsPopup : Window
    {
        public FirstStartOptionsPopup(SortedDictionary<string, FileInfo> availableSettings)
        {
            InitializeComponent();
            SettingsList.ItemsSource = availableSettings;
            ImportOption.IsEnabled = availableSettings != null && availableSettings.Count > 0;
        }

        /// <summary>
        /// The settings file to import, null to create new settings.
        /// </summary>
        public FileInfo SelectedSettingsFile { get; private set; }

        public bool ProVersionSelected { get; private set; }

        public bool AutoStartOnOsStart { get; private set; }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedSettingsFile = ImportOption.IsChecked == true && SettingsList.SelectedItem is KeyValuePair<string, FileInfo> selectedSettings
                ? selectedSettings.Value
                : null;
            ProVersionSelected = ProVersionCheckBox.IsChecked == true;
            AutoStartOnOsStart = AutoStartCheckBox.IsChecked == true;
            Close();
        }
    }
}
