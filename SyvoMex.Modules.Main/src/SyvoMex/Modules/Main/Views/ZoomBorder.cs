/*
 * A Border whose child can be zoomed with the mouse wheel (around the mouse position) and panned by
 * dragging with the left mouse button; Reset puts the child back to its original size and place.
 * Used by the star overlay wizard around its image and drawing canvas.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SyvoMex.Modules.Main.Views
{
    public class ZoomBorder : Border
    {
        private UIElement child;
        private Point panOrigin;
        private Point panStart;

        public override UIElement Child
        {
            get { return base.Child; }
            set
            {
                // Only a new, non-null child gets a fresh transform group; setting the same child
                // again keeps its current zoom and pan.
                if (value != null && value != Child)
                {
                    Initialize(value);
                }
                base.Child = value;
            }
        }

        private TranslateTransform GetTranslateTransform(UIElement element)
        {
            // Relies on the group built by Initialize, where the scale is child 0 and the
            // translation is child 1.
            return (TranslateTransform)((TransformGroup)element.RenderTransform).Children[1];
        }

        private ScaleTransform GetScaleTransform(UIElement element)
        {
            return (ScaleTransform)((TransformGroup)element.RenderTransform).Children[0];
        }

        private void Initialize(UIElement element)
        {
            child = element;
            // The scale comes before the translation, so a point p of the child is drawn at p *
            // scale + translate. The zoom and pan formulas below depend on this.
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform());
            group.Children.Add(new TranslateTransform());
            child.RenderTransform = group;
            // The top-left origin keeps the scale from adding its own offset, so translate alone
            // places the child.
            child.RenderTransformOrigin = new Point(0.0, 0.0);
            MouseWheel += ZoomBorderMouseWheel;
            MouseLeftButtonDown += ZoomBorderMouseLeftButtonDown;
            MouseLeftButtonUp += ZoomBorderMouseLeftButtonUp;
            MouseMove += ZoomBorderMouseMove;
        }

        public void Reset()
        {
            if (child == null)
            {
                return;
            }

            var scaleTransform = GetScaleTransform(child);
            scaleTransform.ScaleX = 1.0;
            scaleTransform.ScaleY = 1.0;

            var translateTransform = GetTranslateTransform(child);
            translateTransform.X = 0.0;
            translateTransform.Y = 0.0;
        }

        private void ZoomBorderMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Skips a wheel event that an element inside the child has already handled.
            if (child == null || e.Handled)
            {
                return;
            }

            var scaleTransform = GetScaleTransform(child);
            var translateTransform = GetTranslateTransform(child);

            double zoom = e.Delta > 0 ? 0.2 : -0.2;
            // Zooming out stops once either scale is below 0.4, so with 0.2 steps the smallest
            // scale reached is about 0.2 and never zero or negative.
            if (e.Delta <= 0 && (scaleTransform.ScaleX < 0.4 || scaleTransform.ScaleY < 0.4))
            {
                return;
            }

            // keep the point under the mouse in place
            Point relative = e.GetPosition(child);
            // This is where the mouse point is drawn now. For example, relative (100,50), scale 1
            // and translate 0 give (100,50). After zooming to 1.2, translate becomes 100 - 120 =
            // -20 and 50 - 60 = -10, which keeps that point at (100,50).
            double absoluteX = relative.X * scaleTransform.ScaleX + translateTransform.X;
            double absoluteY = relative.Y * scaleTransform.ScaleY + translateTransform.Y;

            scaleTransform.ScaleX += zoom;
            scaleTransform.ScaleY += zoom;

            translateTransform.X = absoluteX - relative.X * scaleTransform.ScaleX;
            translateTransform.Y = absoluteY - relative.Y * scaleTransform.ScaleY;
            e.Handled = true;
        }

        private void ZoomBorderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (child == null || e.Handled)
            {
                return;
            }

            var translateTransform = GetTranslateTransform(child);
            // The start is taken in border coordinates because the child moves while it is
            // dragged, so its own coordinates would shift under the mouse.
            panStart = e.GetPosition(this);
            panOrigin = new Point(translateTransform.X, translateTransform.Y);
            Cursor = Cursors.Hand;
            // The capture keeps mouse moves coming while the pointer leaves the child.
            // IsMouseCaptured also marks that a drag is in progress for MouseMove and
            // MouseLeftButtonUp.
            child.CaptureMouse();
        }

        private void ZoomBorderMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (child == null)
            {
                return;
            }

            if (child.IsMouseCaptured)
            {
                child.ReleaseMouseCapture();
            }
            Cursor = Cursors.Arrow;
        }

        private void ZoomBorderMouseMove(object sender, MouseEventArgs e)
        {
            if (child == null || !child.IsMouseCaptured)
            {
                return;
            }

            var translateTransform = GetTranslateTransform(child);
            // For example, a drag from (10,10) to (30,15) gives an offset of (-20,-5), so the
            // child moves 20 right and 5 down from where it was when the drag began.
            Vector offset = panStart - e.GetPosition(this);
            translateTransform.X = panOrigin.X - offset.X;
            translateTransform.Y = panOrigin.Y - offset.Y;
        }
    }
}
