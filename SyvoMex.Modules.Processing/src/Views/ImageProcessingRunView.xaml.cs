using System.Windows;
using System.Windows.Controls;
using SyvoMex.Modules.Processing.ViewModels;
using Prism.Regions;

namespace SyvoMex.Modules.Processing.Views
{

    /// <summary>
    /// Interaction logic for ImageProcessingRunView.xaml
    /// </summary>
    [ViewSortHint("2")]
    public partial class ImageProcessingRunView : UserControl
    {
        public ImageProcessingRunView()
        {
            InitializeComponent();            
        }

        public string HeaderInfo { get { return "Image Processing"; } }

        private bool hack = true; //workaround for problem with DataContext not being available the 1st time Loaded event is fired

        private void ImageProcessingRunView_Loaded(object sender, RoutedEventArgs e)
        {
            while (hack)
            {
                hack = false;
                var viewModel = ((ImageProcessingRunViewModel)DataContext);
                if (viewModel.AutoStartCommand.CanExecute(null))
                    viewModel.AutoStartCommand.Execute(null);
            }
        }

    }
}
