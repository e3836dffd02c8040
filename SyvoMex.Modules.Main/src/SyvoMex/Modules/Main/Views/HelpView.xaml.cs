/*
 * Code-behind for a user control with fixed header text "Help". Prism's ViewSortHint "8" sorts it
 * after views whose hints compare lower, such as "6".
 */
using System.Windows.Controls;
using Prism.Regions;

namespace SyvoMex.Modules.Main.Views
{
    [ViewSortHint("8")]
    public partial class HelpView : UserControl
    {
        public HelpView()
        {
            this.InitializeComponent();
        }

        public string HeaderInfo
        {
            get
            {
                return "Help";
            }
        }
    }
}
