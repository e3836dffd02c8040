// Stands in for the Xceed WPF Toolkit Zoombox: shows its content at its own size, scaled and moved;
// FitToBounds fits it into the control, Zoom(x) scales it by 1 + x about the centre, the mouse wheel
// zooms about the pointer and a left-button drag pans.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit.Zoombox
{
    public class Zoombox : ContentControl
    {
        private double scale = 1;
        private Vector offset;
        private bool fitPending = true;
        private Size contentSize;
        private Point? dragStart;

        public Zoombox()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
            Template = new ControlTemplate(typeof(Zoombox)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        }

        private UIElement Presenter => VisualChildrenCount > 0 ? GetVisualChild(0) as UIElement : null;

        /// <summary>Scales the content to fit inside the control and centres it.</summary>
        public void FitToBounds()
        {
            fitPending = true;
            InvalidateArrange();
        }

        /// <summary>Scales the content by (1 + percentage) about the centre of the control.</summary>
        public void Zoom(double percentage)
        {
            ZoomAt(1 + percentage, new Point(RenderSize.Width / 2, RenderSize.Height / 2));
        }

        private void ZoomAt(double factor, Point at)
        {
            if (factor <= 0)
            {
                return;
            }

            fitPending = false;
            // Here the scale has no bounds. The toolkit's Zoombox keeps it between its MinScale
            // and MaxScale properties.
            scale *= factor;
            offset = (Vector)at + (offset - (Vector)at) * factor;
            InvalidateArrange();
        }

        protected override Size MeasureOverride(Size constraint)
        {
            UIElement presenter = Presenter;
            if (presenter == null)
            {
                return new Size();
            }

            presenter.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size natural = presenter.DesiredSize;
            return new Size(System.Math.Min(natural.Width, constraint.Width), System.Math.Min(natural.Height, constraint.Height));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            UIElement presenter = Presenter;
            if (presenter == null)
            {
                return arrangeBounds;
            }

            Size natural = presenter.DesiredSize;
            if (natural != contentSize)
            {
                // new content of another size is fitted again
                contentSize = natural;
                fitPending = true;
            }

            if (fitPending && natural.Width > 0 && natural.Height > 0 && arrangeBounds.Width > 0 && arrangeBounds.Height > 0)
            {
                scale = System.Math.Min(arrangeBounds.Width / natural.Width, arrangeBounds.Height / natural.Height);
                offset = new Vector((arrangeBounds.Width - natural.Width * scale) / 2, (arrangeBounds.Height - natural.Height * scale) / 2);
                fitPending = false;
            }

            presenter.Arrange(new Rect(natural));
            presenter.RenderTransform = new MatrixTransform(scale, 0, 0, scale, offset.X, offset.Y);
            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            ZoomAt(e.Delta > 0 ? 1.1 : 1 / 1.1, e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            dragStart = e.GetPosition(this);
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragStart.HasValue && IsMouseCaptured)
            {
                Point position = e.GetPosition(this);
                offset += position - dragStart.Value;
                dragStart = position;
                fitPending = false;
                InvalidateArrange();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            dragStart = null;
            ReleaseMouseCapture();
        }
    }
}
