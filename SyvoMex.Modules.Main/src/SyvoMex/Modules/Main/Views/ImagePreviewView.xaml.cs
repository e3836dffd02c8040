/*
 * Code-behind for the image preview tab. It keeps the black-level and white-level spinners in
 * order, and drives a Zoombox with fixed zoom steps and a fit-to-bounds reset. It also adjusts the
 * external-preview controls according to licence state. The view model is taken from the
 * DataContext once in the constructor and read again when the control loads.
 */
using System.Windows;
using System.Windows.Controls;
using Prism.Regions;
using Xceed.Wpf.Toolkit.Primitives;
using Xceed.Wpf.Toolkit.Zoombox;
using SyvoMex.Modules.Main.ViewModels;

namespace SyvoMex.Modules.Main.Views
{
    /// <summary>
    /// Interaction logic for ImagePreviewView.xaml
    /// </summary>
    [ViewSortHint("2")]
    public partial class ImagePreviewView : UserControl
    {
        private ImagePreviewViewModel imagePreviewViewModel;

        public ImagePreviewView()
        {
            InitializeComponent();
            // Relies on the XAML having set the DataContext during InitializeComponent; the cast
            // fails if it holds another type.
            imagePreviewViewModel = (ImagePreviewViewModel)DataContext;
        }

        public string HeaderInfo
        {
            get { return SyvoMex.Main.TabPreviewImageHeaderInfo; }
        }

        #region Event Handlers

        private void DecimalUpDownBlack_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Raises white so black never exceeds white; the ?. covers the other spinner not yet
            // existing while the XAML loads.
            if (DecimalUpDownWhite?.Value < DecimalUpDownBlack.Value)
                DecimalUpDownWhite.Value = DecimalUpDownBlack.Value;
        }

        private void DecimalUpDownWhite_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DecimalUpDownBlack?.Value > DecimalUpDownWhite.Value)
                DecimalUpDownBlack.Value = DecimalUpDownWhite.Value;
        }

        private void Zoombox_OnLoaded(object sender, RoutedEventArgs e)
        {
            Zoombox.FitToBounds();
        }

        private void ButtonZoomIn_OnClick(object sender, RoutedEventArgs e)
        {
            Zoombox.Zoom(0.4);
        }

        private void ButtonZoomOut_OnClick(object sender, RoutedEventArgs e)
        {
            // Reverses one zoom-in step: 1.4 × (1 − 0.2857143) ≈ 1.0.
            Zoombox.Zoom(-0.2857143);
        }

        private void ButtonZoomReset_OnClick(object sender, RoutedEventArgs e)
        {
            Zoombox.FitToBounds();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Licensed and not evaluation: nothing changes. Evaluation: the button is relabelled
            // but stays enabled. Unlicensed and not evaluation: the button is relabelled and both
            // controls are disabled.
            if (imagePreviewViewModel.HasValidLicense && !imagePreviewViewModel.IsEvaluation)
                return;
            ButtonLaunchExternalPreview.Content = "Move to Second Monitor...";
            if (imagePreviewViewModel.IsEvaluation)
                return;
            ButtonLaunchExternalPreview.IsEnabled = false;
            CheckBoxHideControls.IsEnabled = false;
        }

        #endregion
    }
}
