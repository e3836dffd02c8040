/*
 * Shows, hides, highlights and locks property grid rows according to the SettingsViewModel held in
 * DataContext. A property value change, a change of selected object, or checking the advanced
 * checkbox calls SetPropertyVisibility. That method reads the view model's SettingsEntity and
 * passes ShowProperties the entity's visibility map, its advanced and pro name sets, and the
 * checkbox state. ShowProperties then walks every grid item, applies visibility, and marks pro
 * items using the view model's license flags. DataContext must be a SettingsViewModel, or the
 * casts fail.
 */
using SyvoMex.Modules.Main.ViewModels;
using Prism.Regions;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace SyvoMex.Modules.Main.Views
{
    [ViewSortHint("3")]
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            this.InitializeComponent();
        }

        public string HeaderInfo
        {
            get
            {
                return "Settings";
            }
        }

        /// <summary>
        /// The linear scan stops at the first item whose PropertyName matches. If no item matches,
        /// nothing changes.
        /// </summary>
        public void ShowProperty(string property, bool show)
        {
            for (int i = 0; i < this.PropertyGrid.Properties.Count; ++i)
            {
                var item = this.PropertyGrid.Properties[i] as Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem;
                if (item.PropertyName == property)
                {
                    item.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    break;
                }
            }
        }

        /// <summary>
        /// For each item, the dictionary sets visibility first, advanced membership can then
        /// override it, and pro marking only restyles or disables. Example: a property mapped to
        /// true and listed as advanced ends up visible with a yellow background only when
        /// showAdvancedProperties is true, otherwise it is collapsed.
        /// </summary>
        public void ShowProperties(Dictionary<string, bool> dictionary, HashSet<string> advancedProperties, HashSet<string> proProperties, bool showAdvancedProperties)
        {
            // go through all PropertyItems and check collection for if this property exists in the dictionary
            // allows us to show and hide properties in the editor
            for (int i = 0; i < this.PropertyGrid.Properties.Count; ++i)
            {
                var item = this.PropertyGrid.Properties[i] as PropertyItem;

                bool hide_item = false;
                bool visible;
                if (dictionary.TryGetValue(item.PropertyName, out visible))
                {
                    item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    // This flag is remembered so that an advanced property hidden by the
                    // dictionary is not made visible again below.
                    hide_item = !visible;
                }

                // hide advanced settings
                if (advancedProperties.Contains(item.PropertyName))
                {
                    if (showAdvancedProperties && !hide_item)
                    {
                        item.Visibility = Visibility.Visible;
                        item.Background = new SolidColorBrush(Colors.LightGoldenrodYellow);
                    }
                    else
                    {
                        item.Visibility = Visibility.Collapsed;
                    }
                }


                // mark pro settings
                SettingsViewModel vm = (SyvoMex.Modules.Main.ViewModels.SettingsViewModel)this.DataContext;
                // Pro styling applies in evaluation mode or without a valid license. Only an
                // unlicensed state outside evaluation disables editing.
                if ((vm.IsEvaluation || !vm.HasValidLicense) && proProperties.Contains(item.PropertyName))
                {
                    item.Background = new SolidColorBrush(Colors.Gold);
                    string pro = "<PRO> ";
                    // The guard stops the prefix from stacking, since this code reruns on every
                    // value, selection or checkbox change.
                    if (!item.DisplayName.StartsWith(pro))
                    {
                        item.DisplayName = pro + item.DisplayName;
                    }
                    item.Foreground = new SolidColorBrush(Colors.Black);

                    if (!vm.IsEvaluation)
                    {
                        item.IsEnabled = false; // do not allow editing without a valid license
                    }
                }
            }
        }

        private void PropertyGrid_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            SetPropertyVisibility();
        }

        private void PropertyGrid_SelectedObjectChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            SetPropertyVisibility();
        }

        /// <summary>
        /// Nothing happens until the view model holds a SettingsEntity. The same checkbox state
        /// drives both the entity's visibility query and the advanced-property filter.
        /// </summary>
        private void SetPropertyVisibility()
        {
            SyvoMex.Common.Infrastructure.Entities.SettingsEntity se = ((SettingsViewModel)this.DataContext).SettingsEntity;
            if (se != null)
            {
                this.ShowProperties(
                    se.GetPropertyVisibilityForState(CheckBoxShowAdvancedSettings.IsChecked.Value, new List<string>()),
                    se.GetAdvancedPropertyNames(),
                    se.GetProPropertyNames(),
                    CheckBoxShowAdvancedSettings.IsChecked.Value);
            }
        }

        /// <summary>
        /// Checking the advanced checkbox rebuilds visibility so that advanced rows appear right
        /// away.
        /// </summary>
        private void CheckBoxShowAdvancedSettings_Checked(object sender, RoutedEventArgs e)
        {
            SetPropertyVisibility();
        }
    }
}
