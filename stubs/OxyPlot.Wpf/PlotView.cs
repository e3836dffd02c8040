// Stands in for OxyPlot.Wpf: the PlotView control, which draws its OxyPlot.Core PlotModel with WPF's
// own drawing (DrawingContext) through a small IRenderContext.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
[assembly: XmlnsPrefix("http://oxyplot.org/wpf", "oxy")]

namespace OxyPlot.Wpf
{
    /// <summary>Shows a PlotModel; redraws when the model is set or asks to be invalidated.</summary>
    public class PlotView : FrameworkElement, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        private bool updateDataPending = true;

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IController ActualController => null;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            if (e.OldValue != null)
            {
                ((IPlotModel)e.OldValue).AttachPlotView(null);
            }

            if (e.NewValue != null)
            {
                ((IPlotModel)e.NewValue).AttachPlotView(view);
            }

            view.InvalidatePlot(true);
        }

        public void InvalidatePlot(bool updateData = true)
        {
            updateDataPending |= updateData;
            if (Dispatcher.CheckAccess())
            {
                InvalidateVisual();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(InvalidateVisual));
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            PlotModel model = Model;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            lock (model.SyncRoot)
            {
                ((IPlotModel)model).Update(updateDataPending);
                updateDataPending = false;
                if (model.Background.IsVisible())
                {
                    drawingContext.DrawRectangle(new SolidColorBrush(ToColor(model.Background)), null, new Rect(0, 0, ActualWidth, ActualHeight));
                }

                var renderContext = new DrawingRenderContext(drawingContext, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                ((IPlotModel)model).Render(renderContext, ActualWidth, ActualHeight);
                renderContext.ResetClip();
            }
        }

        internal static Color ToColor(OxyColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);

        public void HideTracker() { }

        public void ShowTracker(TrackerHitResult trackerHitResult) { }

        public void HideZoomRectangle() { }

        public void ShowZoomRectangle(OxyRect rectangle) { }

        public void SetCursorType(CursorType cursorType) { }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        /// <summary>Draws the primitives OxyPlot asks for onto a WPF DrawingContext.</summary>
        private sealed class DrawingRenderContext : RenderContextBase
        {
            private readonly DrawingContext dc;
            private readonly double pixelsPerDip;
            private int clipDepth;

            public DrawingRenderContext(DrawingContext dc, double pixelsPerDip)
            {
                this.dc = dc;
                this.pixelsPerDip = pixelsPerDip;
                RendersToScreen = true;
            }

            private static Brush ToBrush(OxyColor c) => c.IsVisible() ? new SolidColorBrush(ToColor(c)) : null;

            private static Pen ToPen(OxyColor stroke, double thickness, double[] dashArray = null, LineJoin lineJoin = LineJoin.Miter)
            {
                if (!stroke.IsVisible() || thickness <= 0)
                {
                    return null;
                }

                var pen = new Pen(ToBrush(stroke), thickness)
                {
                    LineJoin = lineJoin == LineJoin.Round ? PenLineJoin.Round : lineJoin == LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter
                };
                if (dashArray != null && dashArray.Length > 0)
                {
                    var dashes = new DoubleCollection();
                    foreach (double d in dashArray)
                    {
                        dashes.Add(d / thickness);
                    }

                    pen.DashStyle = new DashStyle(dashes, 0);
                }

                return pen;
            }

            private static StreamGeometry Figure(IList<ScreenPoint> points, bool closed, bool filled)
            {
                var geometry = new StreamGeometry();
                using (StreamGeometryContext g = geometry.Open())
                {
                    g.BeginFigure(new Point(points[0].X, points[0].Y), filled, closed);
                    for (int i = 1; i < points.Count; i++)
                    {
                        g.LineTo(new Point(points[i].X, points[i].Y), true, false);
                    }
                }

                geometry.Freeze();
                return geometry;
            }

            public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
            {
                Pen pen = ToPen(stroke, thickness, dashArray, lineJoin);
                if (pen != null && points.Count > 1)
                {
                    dc.DrawGeometry(null, pen, Figure(points, false, false));
                }
            }

            public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
            {
                if (points.Count > 1)
                {
                    dc.DrawGeometry(ToBrush(fill), ToPen(stroke, thickness, dashArray, lineJoin), Figure(points, true, true));
                }
            }

            public override void DrawRectangle(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness)
            {
                dc.DrawRectangle(ToBrush(fill), ToPen(stroke, thickness), new Rect(rect.Left, rect.Top, rect.Width, rect.Height));
            }

            public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness)
            {
                dc.DrawEllipse(ToBrush(fill), ToPen(stroke, thickness), new Point(rect.Center.X, rect.Center.Y), rect.Width / 2, rect.Height / 2);
            }

            private FormattedText Format(string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight)
            {
                var typeface = new Typeface(
                    new FontFamily(string.IsNullOrEmpty(fontFamily) ? "Segoe UI" : fontFamily),
                    FontStyles.Normal,
                    FontWeight.FromOpenTypeWeight((int)Math.Max(1, Math.Min(999, fontWeight))),
                    FontStretches.Normal);
                return new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize > 0 ? fontSize : 12, ToBrush(fill) ?? Brushes.Black, pixelsPerDip);
            }

            public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotation, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                FormattedText formatted = Format(text, fill, fontFamily, fontSize, fontWeight);
                if (maxSize.HasValue)
                {
                    formatted.MaxTextWidth = Math.Max(1, maxSize.Value.Width);
                    formatted.MaxTextHeight = Math.Max(1, maxSize.Value.Height);
                }

                double dx = halign == OxyPlot.HorizontalAlignment.Center ? -formatted.Width / 2 : halign == OxyPlot.HorizontalAlignment.Right ? -formatted.Width : 0;
                double dy = valign == OxyPlot.VerticalAlignment.Middle ? -formatted.Height / 2 : valign == OxyPlot.VerticalAlignment.Bottom ? -formatted.Height : 0;
                dc.PushTransform(new TranslateTransform(p.X, p.Y));
                dc.PushTransform(new RotateTransform(rotation));
                dc.DrawText(formatted, new Point(dx, dy));
                dc.Pop();
                dc.Pop();
            }

            public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return OxySize.Empty;
                }

                FormattedText formatted = Format(text, OxyColors.Black, fontFamily, fontSize, fontWeight);
                return new OxySize(formatted.Width, formatted.Height);
            }

            public override bool SetClip(OxyRect clippingRect)
            {
                ResetClip();
                dc.PushClip(new RectangleGeometry(new Rect(clippingRect.Left, clippingRect.Top, clippingRect.Width, clippingRect.Height)));
                clipDepth++;
                return true;
            }

            public override void ResetClip()
            {
                for (; clipDepth > 0; clipDepth--)
                {
                    dc.Pop();
                }
            }
        }
    }
}
