using SyvoMex.Common.Infrastructure.Entities;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using System;
using System.Device.Location;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Threading.Tasks;

namespace SyvoMex.Common.Infrastructure.PropertyGridCustomEditors
{
    /// <summary>
    /// Interaction logic for PropertyGridGetLocationEditor.xaml
    /// </summary>
    public partial class PropertyGridGetLocationEditor : UserControl, ITypeEditor
    {
        #region ctor

        /// <summary>
        /// Initializes the user control and bindigs.  Call me from ITypeEditor.ResolveEditor
        /// </summary>
        public PropertyGridGetLocationEditor()
        {
            this.InitializeComponent();
            this.Value = "Get Latitude and Longitude from PC location (if possible)";
        }

        #endregion ctor
        #region dependency properties

        /// <summary>
        /// DP Value used for string binding when displaying property content as this editor
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(PropertyGridGetLocationEditor), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Property used for string value access to the button text
        /// </summary>
        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        #endregion dependency properties
        #region events

        /// <summary>
        /// Callback for when they click the button to get the location of the PC
        /// </summary>
        /// <param name="sender">the clicked button</param>
        /// <param name="args">unused</param>
        private async void ButtonClick(object sender, RoutedEventArgs args)
        {
            try
            {
                PropertyItem parentGrid = (PropertyItem)((Button)sender).DataContext; // get the parent editor used, so we can get the settings with the updated values.
                SettingsEntity settings = (SettingsEntity)((PropertyGrid)parentGrid.ParentElement).SelectedObject;
                Value = "Getting Location, please wait...";
                coordinate = null;
                using (var watcher = new GeoCoordinateWatcher())
                {
                    watcher.PositionChanged += OnPositionChanged;
                    watcher.TryStart(false, TimeSpan.FromMilliseconds(1000));
                    int counter = 0;
                    while (coordinate == null && counter < 20)
                    {
                        counter++;
                        await Task.Delay(500);
                    }

                    if (coordinate == null)
                    {
                        _ = Xceed.Wpf.Toolkit.MessageBox.Show("The computers 'location provider' did not return a location.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        settings.ObservationLattitude = Math.Round(coordinate.Latitude, 4);
                        settings.ObservationLongitude = Math.Round(coordinate.Longitude, 4);
                    }
                }
            }
            catch (Exception ex)
            {
                _ = Xceed.Wpf.Toolkit.MessageBox.Show("Error getting location: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Value = "Get Latitude and Longitude from PC location (if possible)";
        }
        GeoCoordinate coordinate = null;
        private void OnPositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            if (!e.Position.Location.IsUnknown)
            {
                coordinate = e.Position.Location;
            }
        }

        #endregion events
        #region ITypeEditor

        /// <summary>
        /// Resolves the editor, which is the control that gets displayed when the field is in focus.
        /// </summary>
        /// <param name="propertyItem">base type(dynamic) of the property item</param>
        /// <returns>this initialized user control</returns>
        public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
        {
            Binding myBinding = new Binding("Value");
            myBinding.Source = propertyItem;
            myBinding.Mode = (propertyItem.IsReadOnly) ?
                System.Windows.Data.BindingMode.OneWay :
                System.Windows.Data.BindingMode.TwoWay;
            BindingOperations.SetBinding(this, ValueProperty, myBinding);

            return this;
        }

        #endregion ITypeEditor
    }
}
