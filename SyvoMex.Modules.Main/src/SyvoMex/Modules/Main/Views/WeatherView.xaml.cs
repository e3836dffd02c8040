/*
 * WPF view that Prism orders within a region by its sort hint, exposing a header string looked up
 * by key.
 */
using System.Windows.Controls;
using Prism.Regions;

namespace SyvoMex.Modules.Main.Views
{
    [ViewSortHint("7")]
    public partial class WeatherView : UserControl
    {
        /// <summary>
        /// Evaluated on every read, since the expression-bodied property stores nothing.
        /// </summary>
        public string HeaderInfo => ResourceStore.LookupString(34526);

        public WeatherView()
        {
            InitializeComponent();
        }
    }
}
