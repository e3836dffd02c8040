/*
 * Code-behind for a user control that only loads its markup and has no sort hint or header.
 */
using System.Windows.Controls;

namespace SyvoMex.Modules.Main.Views
{
    public partial class NotificationView : UserControl
    {
        public NotificationView()
        {
            this.InitializeComponent();
        }
    }
}
