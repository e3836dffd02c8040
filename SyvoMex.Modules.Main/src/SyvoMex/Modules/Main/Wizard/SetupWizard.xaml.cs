using System.Windows;

namespace SyvoMex.Modules.Main.Wizard
{
    /// <summary>
    /// Interaction logic for SetupWizard.xaml
    /// </summary>
    public partial class SetupWizard : Window
    {
        public SetupWizard()
        {
            this.InitializeComponent();
        }
    }
}
