/*
 * Pops the image preview out into its own window bound to a supplied view model. It keeps the
 * black level at or below the white level, provides zoom buttons over the zoombox, and invokes a
 * caller-supplied callback when the window closes.
 */
using System;
using System.Windows;

namespace SyvoMex.Modules.Main.Views
{
    public partial class ExternalPreviewView : Window
    {
        /// <summary>
        /// Callback run from the Closed handler so the creator can react to the window going away.
        /// </summary>
        private readonly Action windowClosedAction;

        public ExternalPreviewView(SyvoMex.Modules.Main.ViewModels.ImagePreviewViewModel imagePreviewViewModel, Action windowClosedAction)
        {
            this.windowClosedAction = windowClosedAction;

            InitializeComponent();
            // Setting the data context after InitializeComponent means the bindings resolve
            // against the shared preview view model.
            DataContext = imagePreviewViewModel;
        }

        // Use this to toggle Max/Restore.
        public void MaximizeRestoreClick()
        {
            // Clearing size-to-content and the size limits, and setting width and height to NaN
            // (auto), stops the old fixed size from constraining the maximized window.
            if (WindowState == WindowState.Normal)
            {
                this.SizeToContent = SizeToContent.Manual;
                this.MaxWidth = Double.PositiveInfinity;
                this.MaxHeight = Double.PositiveInfinity;
                this.Width = Double.NaN;
                this.Height = Double.NaN;
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }

        private void DecimalUpDownBlack_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The null check covers ValueChanged firing during InitializeComponent before the
            // other control exists. Example: black set to 200 while white is 150 raises white to
            // 200, and white's handler then finds nothing to change, so the two handlers do not
            // loop.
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

        private void ZoomboxNoControls_OnLoaded(object sender, RoutedEventArgs e)
        {
            ZoomboxNoControls.FitToBounds();
        }

        private void ButtonZoomIn_OnClick(object sender, RoutedEventArgs e)
        {
            Zoombox.Zoom(0.40);
        }

        private void ButtonZoomOut_OnClick(object sender, RoutedEventArgs e)
        {
            // 0.2857143 is 1 − 1/1.4, so if Zoom scales by (1 + amount), one zoom-out undoes one
            // zoom-in (1.4 × 0.7142857 ≈ 1).
            Zoombox.Zoom(-0.2857143);
        }

        private void ButtonZoomReset_OnClick(object sender, RoutedEventArgs e)
        {
            Zoombox.FitToBounds();
        }

        private void ExternalPreviewViewOnClosed(object sender, EventArgs e)
        {
            this.windowClosedAction.Invoke();
        }
    }
}
