/*
 * Code-behind for a WPF view that overlays marks on an image: red crosses for the view model's
 * matched stars, and a red circle with cross hairs whose radius and centre come from three integer
 * spin boxes. Each drawing pass clears the canvas and rebuilds every mark from current values, so
 * resize, checkbox, spin box and button handlers all funnel into DrawOpticalCircleAndMatches. A
 * right click converts the clicked point to source-pixel coordinates, shows them, and draws a
 * green cross whose two lines are kept in a field so they can be removed later. Holding C while
 * dragging moves the circle centre, and holding C while scrolling changes its radius; both work by
 * writing new values into the spin boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Prism.Regions;
using Xceed.Wpf.Toolkit;
using SyvoMex.Modules.Main.ViewModels;

namespace SyvoMex.Modules.Main.Views
{
    [ViewSortHint( "6" )]
    public partial class StarOverlayWizardView : UserControl
    {
        /// <summary>
        /// The two lines of the green right-click cross, held so RemoveRightClickMarker can take
        /// them off the canvas; null until the first cross is drawn.
        /// </summary>
        private Tuple<UIElement, UIElement> rightClickMarker;
        /// <summary>
        /// Last canvas position seen during a C-drag; each move measures its delta from here and
        /// then replaces it.
        /// </summary>
        private Point moveStartPoint;

        public StarOverlayWizardView()
        {
            InitializeComponent();
        }

        public string HeaderInfo
        {
            get { return ResourceStore.LookupString( 34621 ); }
        }

        private void ButtonResetImageZoomPanClick( object sender, RoutedEventArgs e )
        {
            ZoomBorder.Reset();
        }

        private void RemoveRightClickMarker()
        {
            if ( rightClickMarker == null )
            {
                return;
            }

            // Remove does nothing for an element that is no longer a child, as happens after
            // DrawOpticalCircleAndMatches has cleared the canvas.
            ImageCanvas.Children.Remove( rightClickMarker.Item1 );
            ImageCanvas.Children.Remove( rightClickMarker.Item2 );
        }

        /// <summary>
        /// Takes a point in the Image element's own coordinates, turns it into source-pixel
        /// coordinates, shows them and draws a green cross there; the earlier cross is removed
        /// first so only one is ever shown.
        /// </summary>
        public void GetImageCoordsAt( Point clickedPoint )
        {
            RemoveRightClickMarker();

            // The earlier cross is still removed when nothing new is shown because the pointer is
            // off the image or no image is loaded.
            if ( Image == null || !Image.IsMouseOver || Image.Source == null )
            {
                return;
            }

            // Scales by source size over displayed size on each axis: a 4000-pixel-wide source
            // shown 800 wide maps a click at X 100.4 to 100.4 * 4000 / 800 = 502.
            int selectedX = ( int ) Math.Round( clickedPoint.X * Image.Source.Width / Image.ActualWidth );
            int selectedY = ( int ) Math.Round( clickedPoint.Y * Image.Source.Height / Image.ActualHeight );
            TextBlockSelectedPoint.Text = string.Format( ResourceStore.LookupString( 34570 ), selectedX, selectedY );
            // Passes source-pixel values; DrawRightClickMark scales them back to display space.
            DrawRightClickMark( selectedX, selectedY );
        }

        /// <summary>
        /// Tunnelling preview event, so it fires before handlers of the plain right-button event.
        /// </summary>
        private void Image_OnPreviewMouseRightButtonDown( object sender, MouseButtonEventArgs e )
        {
            GetImageCoordsAt( e.GetPosition( Image ) );
        }

        private void OpticalCircle_OnValueChanged( object sender, RoutedPropertyChangedEventArgs<object> e )
        {
            DrawOpticalCircleAndMatches();
        }

        /// <summary>
        /// True only when all three spin boxes are assigned and each holds a value, so callers can
        /// read Value.Value without a null check.
        /// </summary>
        private bool HasOpticalCircleValues()
        {
            return IntegerUpDownOpticalRadius != null
                   && IntegerUpDownOpticalCenterX != null
                   && IntegerUpDownOpticalCenterY != null
                   && IntegerUpDownOpticalRadius.Value.HasValue
                   && IntegerUpDownOpticalCenterX.Value.HasValue
                   && IntegerUpDownOpticalCenterY.Value.HasValue;
        }

        /// <summary>
        /// Draws a red cross per matched star, then the optical circle with a vertical and a
        /// horizontal diameter, but only when an image, all three circle values and a ticked
        /// checkbox are present.
        /// </summary>
        private void DrawOpticalCircleAndMatches()
        {
            if ( ImageCanvas != null )
            {
                // Cleared before the guards, so unticking the checkbox or losing the image also
                // removes everything already drawn, including the green cross.
                ImageCanvas.Children.Clear();
            }

            if ( Image == null || ImageCanvas == null || Image.Source == null || !HasOpticalCircleValues() )
            {
                return;
            }

            if ( !CheckBoxShowOpticalImageCircle.IsChecked.Value )
            {
                return;
            }

            // Display units per source pixel, the inverse of the factor in GetImageCoordsAt; for
            // example 800 / 4000 = 0.2.
            double scale = Image.ActualWidth / Image.Source.Width;

            // DataContext must be a StarOverlayWizardViewModel or the cast throws; each
            // ImageLocation is in source pixels and is scaled to display units here.
            foreach ( MatchStarEntity match in ( ( StarOverlayWizardViewModel ) DataContext ).MatchedStars )
            {
                // Half-length of each arm: the two diagonals from (x-3, y-3) to (x+3, y+3) and
                // from (x+3, y-3) to (x-3, y+3) form an X.
                int size = 3;
                int x = ( int ) Math.Round( match.ImageLocation.X * scale );
                int y = ( int ) Math.Round( match.ImageLocation.Y * scale );

                // IsHitTestVisible false lets clicks, drags and wheel events pass through the
                // marks to the canvas and image beneath.
                ImageCanvas.Children.Add( new Line
                                              {
                                                  Stroke = new SolidColorBrush( Colors.Red ),
                                                  StrokeThickness = 0.5,
                                                  X1 = x - size,
                                                  Y1 = y - size,
                                                  X2 = x + size,
                                                  Y2 = y + size,
                                                  IsHitTestVisible = false
                                              } );
                ImageCanvas.Children.Add( new Line
                                              {
                                                  Stroke = new SolidColorBrush( Colors.Red ),
                                                  StrokeThickness = 0.5,
                                                  X1 = x + size,
                                                  Y1 = y - size,
                                                  X2 = x - size,
                                                  Y2 = y + size,
                                                  IsHitTestVisible = false
                                              } );
            }

            // All three values use the width ratio; a radius of 500 on a 4000-wide source shown
            // 800 wide becomes 100 display units.
            int radius = ( int ) Math.Round( IntegerUpDownOpticalRadius.Value.Value * Image.ActualWidth / Image.Source.Width );
            int centerX = ( int ) Math.Round( IntegerUpDownOpticalCenterX.Value.Value * Image.ActualWidth / Image.Source.Width );
            int centerY = ( int ) Math.Round( IntegerUpDownOpticalCenterY.Value.Value * Image.ActualWidth / Image.Source.Width );

            // Positioned by its top-left margin: centre (300, 200) with radius 100 gives margin
            // (200, 100) and a 200 by 200 box.
            ImageCanvas.Children.Add( new Ellipse
                                          {
                                              Stroke = new SolidColorBrush( Colors.Red ),
                                              StrokeThickness = 0.5,
                                              Width = radius * 2,
                                              Height = radius * 2,
                                              Margin = new Thickness( centerX - radius, centerY - radius, 0, 0 ),
                                              IsHitTestVisible = false
                                          } );
            // Vertical and horizontal diameters mark the centre.
            ImageCanvas.Children.Add( new Line
                                          {
                                              Stroke = new SolidColorBrush( Colors.Red ),
                                              StrokeThickness = 0.5,
                                              X1 = centerX,
                                              Y1 = centerY - radius,
                                              X2 = centerX,
                                              Y2 = centerY + radius,
                                              IsHitTestVisible = false
                                          } );
            ImageCanvas.Children.Add( new Line
                                          {
                                              Stroke = new SolidColorBrush( Colors.Red ),
                                              StrokeThickness = 0.5,
                                              X1 = centerX - radius,
                                              Y1 = centerY,
                                              X2 = centerX + radius,
                                              Y2 = centerY,
                                              IsHitTestVisible = false
                                          } );
        }

        /// <summary>
        /// Uses the same guards and scaling as the red marks, so the green cross appears only while
        /// the circle is shown; it takes source-pixel coordinates.
        /// </summary>
        private void DrawRightClickMark( int selectedX, int selectedY )
        {
            if ( Image == null || ImageCanvas == null || Image.Source == null || !HasOpticalCircleValues() )
            {
                return;
            }

            if ( !CheckBoxShowOpticalImageCircle.IsChecked.Value )
            {
                return;
            }

            double scale = Image.ActualWidth / Image.Source.Width;
            int size = 3;
            int x = ( int ) Math.Round( selectedX * scale );
            int y = ( int ) Math.Round( selectedY * scale );

            Line first = new Line
                             {
                                 Stroke = new SolidColorBrush( Colors.Green ),
                                 StrokeThickness = 0.5,
                                 X1 = x - size,
                                 Y1 = y - size,
                                 X2 = x + size,
                                 Y2 = y + size,
                                 IsHitTestVisible = false
                             };
            ImageCanvas.Children.Add( first );

            Line second = new Line
                              {
                                  Stroke = new SolidColorBrush( Colors.Green ),
                                  StrokeThickness = 0.5,
                                  X1 = x + size,
                                  Y1 = y - size,
                                  X2 = x - size,
                                  Y2 = y + size,
                                  IsHitTestVisible = false
                              };
            ImageCanvas.Children.Add( second );

            // Kept so the next right click or a match click can remove just this cross without a
            // full redraw.
            rightClickMarker = new Tuple<UIElement, UIElement>( first, second );
        }

        /// <summary>
        /// Every mark's display position is derived from ActualWidth, so a resize needs a redraw.
        /// </summary>
        private void ImageGrid_OnSizeChanged( object sender, SizeChangedEventArgs e )
        {
            DrawOpticalCircleAndMatches();
        }

        /// <summary>
        /// Steps by exactly one per spin and marks the event handled; a null Value stays null
        /// because null plus the step is null.
        /// </summary>
        private static void Spin( IntegerUpDown upDown, SpinEventArgs e )
        {
            int step = e.Direction == SpinDirection.Increase ? 1 : -1;
            upDown.Value = upDown.Value + step;
            e.Handled = true;
        }

        private void IntegerUpDownOpticalRadius_OnSpinned( object sender, SpinEventArgs e )
        {
            Spin( IntegerUpDownOpticalRadius, e );
        }

        private void IntegerUpDownOpticalCenterY_OnSpinned( object sender, SpinEventArgs e )
        {
            Spin( IntegerUpDownOpticalCenterY, e );
        }

        private void IntegerUpDownOpticalCenterX_OnSpinned( object sender, SpinEventArgs e )
        {
            Spin( IntegerUpDownOpticalCenterX, e );
        }

        private void ImageCanvas_OnMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
            // A C-drag starts only with an image and all circle values present; the start point is
            // in canvas units, the same space as the positions compared against it later.
            if ( Image == null || !Keyboard.IsKeyDown( Key.C ) || !HasOpticalCircleValues() )
            {
                return;
            }

            moveStartPoint = e.GetPosition( ImageCanvas );
            Cursor = Cursors.Hand;
            // ImageCanvas_OnMouseMove proceeds only while the image holds capture, so capture
            // marks the drag as active.
            Image.CaptureMouse();
            e.Handled = true; // the zoom border does not pan while the centre moves
        }

        private void ImageCanvas_OnMouseLeftButtonUp( object sender, MouseButtonEventArgs e )
        {
            // Releasing capture ends any drag whether or not C is still held.
            Image.ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
        }

        private void ImageCanvas_OnMouseMove( object sender, MouseEventArgs e )
        {
            if ( !Image.IsMouseCaptured || Image == null || !Keyboard.IsKeyDown( Key.C ) || !HasOpticalCircleValues() )
            {
                return;
            }

            Point position = e.GetPosition( ImageCanvas );
            // Positions at or beyond the canvas edges are ignored without updating moveStartPoint,
            // so the drag resumes from the last inside point.
            if ( !( position.X > 0 ) || !( position.Y > 0 ) || !( position.X < ImageCanvas.ActualWidth ) || !( position.Y < ImageCanvas.ActualHeight ) )
            {
                return;
            }

            // Converts display movement to source pixels and truncates toward zero: a 0.9-unit
            // move with a 4000 source shown 800 wide gives 4.5, stored as 4.
            int deltaX = ( int ) ( ( position.X - moveStartPoint.X ) * Image.Source.Width / Image.ActualWidth );
            int deltaY = ( int ) ( ( position.Y - moveStartPoint.Y ) * Image.Source.Width / Image.ActualWidth );

            // The centre is held only in the spin boxes, so writing them is how the drag moves the
            // circle.
            IntegerUpDownOpticalCenterX.Value = IntegerUpDownOpticalCenterX.Value.Value + deltaX;
            IntegerUpDownOpticalCenterY.Value = IntegerUpDownOpticalCenterY.Value.Value + deltaY;
            // Rebasing here makes each following delta relative to this move rather than to the
            // drag start.
            moveStartPoint = position;
        }

        private void Image_OnMouseWheel( object sender, MouseWheelEventArgs e )
        {
            if ( Image == null || !Keyboard.IsKeyDown( Key.C ) || !HasOpticalCircleValues() )
            {
                return;
            }

            // Integer division by 10: a standard 120-unit wheel notch changes the radius by 12,
            // and a delta of magnitude under 10 changes nothing.
            int delta = e.Delta;
            IntegerUpDownOpticalRadius.Value = IntegerUpDownOpticalRadius.Value + delta / 10;
            e.Handled = true; // the zoom border does not zoom while the radius changes
        }

        private void Image_OnSizeChanged( object sender, SizeChangedEventArgs e )
        {
            DrawOpticalCircleAndMatches();
        }

        private void CheckBoxShowOpticalImageCircle_OnCheckChanged( object sender, RoutedEventArgs e )
        {
            DrawOpticalCircleAndMatches();
        }

        private void ButtonMatchStarOnClick( object sender, RoutedEventArgs e )
        {
            // Clears the green cross and its coordinates' mark before redrawing the red crosses
            // from MatchedStars.
            RemoveRightClickMarker();
            DrawOpticalCircleAndMatches();
        }

        private void ButtonDeleteMatch_OnClick( object sender, RoutedEventArgs e )
        {
            DrawOpticalCircleAndMatches();
        }

        private void ButtonLoadMatchesFromSettings_OnClick( object sender, RoutedEventArgs e )
        {
            DrawOpticalCircleAndMatches();
        }

        private void ImageCanvas_OnPreviewMouseRightButtonDown( object sender, MouseButtonEventArgs e )
        {
            GetImageCoordsAt( e.GetPosition( Image ) );
        }

        private void ButtonSelectAll_OnClick( object sender, RoutedEventArgs e )
        {
            CheckListBoxMatches.SelectAll();
        }

        private void ButtonSelectNone_OnClick( object sender, RoutedEventArgs e )
        {
            CheckListBoxMatches.UnSelectAll();
        }

        /// <summary>
        /// Any check-state change only triggers a redraw from current values.
        /// </summary>
        private void ForceUpdatePointsOnCanvas_OnChecked( object sender, RoutedEventArgs e )
        {
            DrawOpticalCircleAndMatches();
        }
    }
}
