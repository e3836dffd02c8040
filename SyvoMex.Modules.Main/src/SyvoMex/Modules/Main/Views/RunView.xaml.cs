/*
 * Code-behind for the run tab that fires the view model's auto-start command on the first Loaded
 * event only, and only when the command can execute.
 */
using System.Windows;
using System.Windows.Controls;
using SyvoMex.Modules.Main.ViewModels;
using Prism.Commands;
using Prism.Regions;

namespace SyvoMex.Modules.Main.Views
{
    /// <summary>
    /// Interaction logic for RunView.xaml
    /// </summary>
    [ViewSortHint("1")]
    public partial class RunView : UserControl
    {
        private bool initialLoad = true;

        public RunView()
        {
            InitializeComponent();
        }

        public string HeaderInfo
        {
            get { return SyvoMex.Main.TabRunHeaderInfo; }
        }

        private void UserControlLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the view is shown again, so the flag limits auto-start to
            // the first load.
            if (initialLoad)
            {
                initialLoad = false;
                var viewModel = (RunViewModel) DataContext;
                var command = viewModel.AutoStartCommand;
                if (command.CanExecute(null))
                    command.Execute(null);
            }
        }
    }
}
