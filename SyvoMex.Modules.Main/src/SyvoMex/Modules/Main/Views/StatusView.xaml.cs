/*
 * WPF user control code-behind whose constructor only loads the paired XAML markup and adds no
 * logic.
 */
using System.Windows.Controls;

namespace SyvoMex.Modules.Main.Views
{
    /// <summary>
    /// Interaktionslogik für StatusView.xaml
    /// </summary>
    public partial class StatusView : UserControl
    {
        public StatusView()
        {
            InitializeComponent();
        }
    }
}
