/*
 * Code-behind for a user control that fits its zoom box to its bounds once the control is loaded.
 * HeaderInfo supplies fixed header text, and Prism's ViewSortHint "6" orders it among views.
 */
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;

namespace SyvoMex.Modules.Main.Views
{
    [ViewSortHint("6")]
    public partial class BadPixelMapView : UserControl
    {
        public BadPixelMapView()
        {
            this.InitializeComponent();
        }

        public string HeaderInfo
        {
            get { return "Bad pixel map"; }
        }

        /// <summary>
        /// The fit runs on Loaded because the zoom box needs its laid-out size before it can fit to
        /// its bounds.
        /// </summary>
        private void Zoombox_OnLoaded(object sender, RoutedEventArgs e)
        {
            Zoombox.FitToBounds();
        }
    }
}
