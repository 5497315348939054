/*
 * Renders a Symbol's control template to a bitmap for the legend. The control places itself in an
 * invisible Grid inside a container so layout and rendering can run. When browser-hosted, that
 * container is a Popup relative to the main window; otherwise it is a transparent borderless
 * Window at -200,-200. The Grid is captured with RenderTargetBitmap, and the container is closed
 * on a later dispatcher turn. The callback overload first waits, through the nested WaitResources
 * counter, for bitmaps in the tree that are still downloading. Measure and arrange are overridden
 * so line and fill templates get generated geometry and room for their strokes, and transformed
 * markers are shifted into view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using ESRI.ArcGIS.Client.Symbols;
using System.ComponentModel;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Represents a symbol.
    /// Not a Silverlight control. This class is used internally to create images of symbols for the legend. 
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class LegendSymbol : Control
    {
        /// <summary>
        /// The Popup or Window now hosting this control, or null when none is open. OpenContainer
        /// creates it only when null, and CloseContainer resets it, so later steps can tell whether
        /// hosting is still live.
        /// </summary>
        FrameworkElement _container = null;

        public LegendSymbol(Symbol symbol)
        {
            // Bindings in the symbol's template that have no explicit source resolve against this
            // control's own properties.
            DataContext = this;
            // Default of 20, which caps the line and fill geometry built in SetPath.
            PathSize = 20;
            Symbol = symbol;
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~LegendSymbol()
        {
            // Closes any container still open when the object is finalized.
            CloseContainer();
        }

        private Symbol _symbol = null;
        /// <summary>
        /// Symbol.
        /// </summary>
        public Symbol Symbol 
        {
            get { return _symbol; }
            set
            {
                // Only a different instance reapplies the template. A null symbol clears the
                // template, leaving nothing to render.
                if (ReferenceEquals(_symbol, value) == false)
                {
                    _symbol = value;
                    Template = _symbol == null ? null : _symbol.ControlTemplate;
                }
            }
        }

        /// <summary>
        /// Graphic attributes.
        /// </summary>
        public Dictionary<string, object> Attributes { get; set; }

        /// <summary>
        /// Path size.
        /// </summary>
        public int PathSize { get; set; }

        /// <summary>
        /// Returns an image of the current symbol.
        /// </summary>
        /// <returns></returns>
        public ImageSource ToImageSource()
        {
            // Renders at once, without the wait for image downloads that the callback overload
            // performs.
            OpenContainer();

            return CreateImageSnapshot();
        }

        /// <summary>
        /// Callback version of the ToImageSource method.
        /// Returns an image of the current symbol.
        /// </summary>
        /// <returns></returns>
        public void ToImageSource(Action<ImageSource> callback)
        {
            // A null callback returns before any container is opened.
            if (callback == null)
                return;

            OpenContainer();

            // Ready is raised inside Wait when nothing is downloading, or later when the last
            // pending download completes or fails. The handler then posts the snapshot to the
            // dispatcher instead of taking it inside the event.
            var h = new WaitResources();
            h.Ready += delegate 
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // If the container was closed in the meantime, the snapshot is skipped and the
                    // callback is never invoked.
                    if (_container != null)
                    {
                        // Forces a fresh measure, since downloaded images may change the desired
                        // size.
                        InvalidateMeasure();
                        callback(CreateImageSnapshot());
                    }
                }));
            };
            h.Wait(this);
        }

        /// <summary>
        /// Takes a bitmap snapshot of the current symbol.
        /// </summary>
        /// <returns></returns>
        private ImageSource CreateImageSnapshot()
        {
            // The Grid is found through whichever container type OpenContainer created. With no
            // open container there is nothing to render, and null is returned.
            Grid grid = null;
            var popup = _container as Popup;
            if (popup != null)
                grid = popup.Child as Grid;
            else
            {
                var wnd = _container as Window;
                if (wnd != null)
                    grid = wnd.Content as Grid;
            }
            if (grid == null)
                return null;

            // The Grid was created at Opacity 0 so the host stays invisible, and it is made opaque
            // only for the render. UpdateLayout runs layout now so ActualWidth and ActualHeight
            // are current.
            grid.Opacity = 1;
            _container.UpdateLayout();

            // The size is the laid-out size rounded up and capped at 1024, with a fallback of 20
            // for NaN or zero. For example, an ActualWidth of 16.2 gives 17, and 3000 gives 1024.
            int w = (double.IsNaN(ActualWidth) || ActualWidth == 0) ? 20 : Math.Min((int)Math.Ceiling(ActualWidth), 1024);
            int h = (double.IsNaN(ActualHeight) || ActualHeight == 0) ? 20 : Math.Min((int)Math.Ceiling(ActualHeight), 1024);
            // At 96 DPI, one bitmap pixel equals one device-independent unit, and Pbgra32 keeps
            // the transparent background.
            var d = new RenderTargetBitmap(w, h, 96, 96, Media.PixelFormats.Pbgra32);
            d.Render(grid);
            var newSource = d as ImageSource;

            // The rendered pixels are already in the bitmap, so the grid is hidden and the
            // container is closed on a later dispatcher turn rather than inline.
            grid.Visibility = Visibility.Collapsed;
            Dispatcher.BeginInvoke(new Action(CloseContainer));

            return newSource;
        }

        /// <summary>
        /// Builds the hosting container once; calls made while one is open do nothing.
        /// </summary>
        void OpenContainer()
        {
            if (_container == null)
            {
                var grid = new Grid { Opacity = 0 };

                // Parents this control in the Grid so it takes part in layout once the container
                // is shown.
                grid.Children.Add(this);
                // Browser-hosted applications get a Popup placed relative to the main window.
                // Otherwise a borderless, transparent, non-activating window is used, kept out of
                // the taskbar and positioned at -200,-200.
                if (BrowserInteropHelper.IsBrowserHosted && Application.Current != null && Application.Current.MainWindow != null)
                {
                    _container = new Popup { Child = grid, Placement = PlacementMode.Relative, PlacementTarget = Application.Current.MainWindow };
                }
                else
                {
                    _container = new Window
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        ShowActivated = false,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        ResizeMode = ResizeMode.NoResize,
                        Content = grid,
                        WindowState = System.Windows.WindowState.Normal,
                        WindowStyle = WindowStyle.None,
                        ShowInTaskbar = false,
                        AllowsTransparency = true,
                        Left = -200,
                        Top = -200,
                        Background = new SolidColorBrush(Colors.Transparent)
                    };
                }
                var popup = _container as Popup;
                if (popup != null)
                {
                    // Opening or showing the container lets the Grid go through layout before any
                    // snapshot.
                    popup.IsOpen = true;
                    popup.UpdateLayout();
                }
                else
                {
                    var win = _container as Window;
                    if (win != null)
                        win.Show();
                }
            }
        }

        void CloseContainer()
        {
            if (_container != null)
            {
                var popup = _container as Popup;
                if (popup != null)
                    popup.IsOpen = false;
                else
                {
                    var window = _container as Window;
                    if (window != null)
                        window.Close();
                }
                // Cleared so the next OpenContainer builds a fresh container, and a queued
                // snapshot sees that none is open.
                _container = null;
            }
        }

        /// <summary>
        /// Overrides MeasureOverride
        /// </summary>
        /// <param name="availableSize"></param>
        /// <returns></returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // For line and fill symbols, the template's Element gets geometry before measuring.
            // The measured size then gains half the widest stroke, and an empty measure falls back
            // to a PathSize square.
            if ((Symbol is FillSymbol || Symbol is LineSymbol))
            {
                SetPath(availableSize);
                var size = base.MeasureOverride(availableSize);
                if (size.Height == 0 && size.Width == 0)
                    size.Height = size.Width = PathSize; // default
                else
                {
                    // For example, a stroke thickness of 3 adds Ceiling(1.5) = 2 units to both
                    // width and height, matching the offset applied in ArrangeOverride.
                    double max = Math.Ceiling(StrokeThickness() / 2);
                    size.Height += max;
                    size.Width += max;
                }
                return size;
            }
            if (Symbol is MarkerSymbol)
            {
                // Markers are measured with zero margin and unbounded space, so the size reflects
                // the marker content alone.
                var markerSymbol = GetChild();
                if (markerSymbol is FrameworkElement)
                    ((FrameworkElement)markerSymbol).Margin = new Thickness(0);
                var desiredSizeWithOriginAtPoint = base.MeasureOverride(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var markerSymbolRenderTransform = markerSymbol == null ? null : markerSymbol.RenderTransform;
                // With a render transform, the size becomes that of the transformed bounding box.
                // For example, a 10x20 marker rotated 90 degrees measures 20x10.
                if (markerSymbolRenderTransform != null)
                {
                    Rect boundingBoxForTransformedChildContent = markerSymbolRenderTransform.TransformBounds(new Rect(new Point(0, 0), desiredSizeWithOriginAtPoint));
                    desiredSizeWithOriginAtPoint.Height = boundingBoxForTransformedChildContent.Height;
                    desiredSizeWithOriginAtPoint.Width = boundingBoxForTransformedChildContent.Width;
                }
                return desiredSizeWithOriginAtPoint;
            }
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Builds geometry for the template part named Element: a horizontal line for line symbols,
        /// or a closed rectangle for fill symbols.
        /// </summary>
        void SetPath(Size s)
        {
            var path = GetTemplateChild("Element") as FrameworkElement;
            // Each dimension is limited to PathSize. For example, with PathSize 20 and 100x8
            // available, w is 20 and h is 8.
            double w = Math.Min(s.Width, PathSize);
            double h = Math.Min(s.Height, PathSize);
            if (Symbol is LineSymbol && path is Shapes.Path)
            {
                PathGeometry segments = new PathGeometry();
                var segment1 = new PathFigure { StartPoint = new Point(0.0, 0.0) } as PathFigure; 
                segment1.Segments.Add(new LineSegment { Point = new Point(w, 0) }); 
                segments.Figures.Add(segment1);
                (path as Shapes.Path).Data = segments;
            }
            else if (Symbol is FillSymbol && path != null)
            {
                PathGeometry segments = new PathGeometry();
                PathFigure segment1 = new PathFigure { StartPoint = new Point(0.0, 0.0) } as PathFigure;
                segment1.Segments.Add(new LineSegment { Point = new Point(w, 0) }); 
                segment1.Segments.Add(new LineSegment { Point = new Point(w, h) });
                segment1.Segments.Add(new LineSegment { Point = new Point(0, h) });
                segment1.Segments.Add(new LineSegment { Point = new Point(0, 0) });
                segments.Figures.Add(segment1);
                // A fill element that is not a Path is clipped to the rectangle instead of taking
                // it as data.
                if (path is Shapes.Path)
                    (path as Shapes.Path).Data = segments;
                else
                    path.Clip = segments;
            }
        }

        /// <summary>
        /// Returns the first visual child, which is the root of the applied template, or null when
        /// no template has been applied.
        /// </summary>
        UIElement GetChild()
        {
            UIElement element = null;
            if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(this) > 0)
            {
                element = System.Windows.Media.VisualTreeHelper.GetChild(this, 0) as UIElement;
            }
            return element;
        }

        double StrokeThickness()
        {
            // Widest StrokeThickness among the Shapes in this control's subtree. With no Shapes,
            // DefaultIfEmpty yields 0.
            return (from shape in this.GetDescendantsAndSelf<Shape>()
                    let value = shape.StrokeThickness
                    select value).DefaultIfEmpty().Max();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // A marker with a render transform is arranged at its desired size, or at finalSize
            // when that size is empty. The whole control is then translated by the negated
            // top-left of the transformed bounds, so rotated or offset content starts at 0,0.
            if (Symbol is MarkerSymbol)
            {
                UIElement child = GetChild();
                System.Windows.Media.Transform childRenderTransform = child == null ? null : child.RenderTransform;
                if (childRenderTransform != null)
                {
                    Size actualChildSize = (!(child.DesiredSize.Height == 0 && child.DesiredSize.Width == 0)) ? child.DesiredSize : finalSize;
                    child.Arrange(new Rect(new Point(0, 0), actualChildSize));
                    Rect boundingBoxForTransformedChildContent = childRenderTransform.TransformBounds(new Rect(new Point(0, 0), child.DesiredSize));
                    // Origin 0,0 makes the transform act around the top-left corner, matching the
                    // bounds just computed.
                    child.RenderTransformOrigin = new Point(0, 0);
                    if (boundingBoxForTransformedChildContent.X != 0 || boundingBoxForTransformedChildContent.Y != 0)
                    {
                        this.RenderTransform = new TranslateTransform
                        {
                            X = -boundingBoxForTransformedChildContent.X,
                            Y = -boundingBoxForTransformedChildContent.Y
                        };
                    }
                    return finalSize;

                }
            }
            else
            {
                // Non-marker content is shifted by half the stroke width so strokes drawn across
                // the edge at 0,0 are not cut off. For example, thickness 4 shifts the content by
                // 2,2.
                double strokeThickness = StrokeThickness();
                if (strokeThickness > 0)
                {
                    double offset = strokeThickness / 2;
                    this.RenderTransform = new TranslateTransform { X = offset, Y = offset };
                }
            }
            // Reached by markers without a render transform and by non-markers after the stroke
            // offset.
            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// Counts bitmaps in a visual tree that are still downloading, and raises Ready when that
        /// count reaches zero.
        /// </summary>
        class WaitResources
        {
            // Fields
            private int _nbResourcesToWait;

            // Events
            public event EventHandler<EventArgs> Ready;

            // Methods
            public void Wait(DependencyObject dependencyObject)
            {
                // Resets the counter, then checks Image sources plus shape fills and panel
                // backgrounds that use an ImageBrush.
                this._nbResourcesToWait = 0;
                foreach (Image image in dependencyObject.GetDescendantsAndSelf<Image>())
                {
                    this.WaitBitmapSource(image.Source as BitmapSource);
                }
                foreach (Shape shape in dependencyObject.GetDescendantsAndSelf<Shape>())
                {
                    this.WaitBitmapSource((shape.Fill is ImageBrush) ? ((shape.Fill as ImageBrush).ImageSource as BitmapSource) : null);
                }
                foreach (Panel panel in dependencyObject.GetDescendantsAndSelf<Panel>())
                {
                    this.WaitBitmapSource((panel.Background is ImageBrush) ? ((panel.Background as ImageBrush).ImageSource as BitmapSource) : null);
                }
                // With nothing pending, Ready fires before Wait returns, so handlers must be
                // attached beforehand.
                if (this._nbResourcesToWait == 0)
                {
                    this.OnReady();
                }
            }
            private void OnReady()
            {
                EventHandler<EventArgs> ready = this.Ready;
                if (ready != null)
                {
                    ready(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Handles both completion and failure, so a failed download still counts down and does
            /// not hold back Ready.
            /// </summary>
            private void ResourceReady(object sender, EventArgs e)
            {
                var bi = sender as BitmapImage;
                if (bi != null)
                {
                    bi.DownloadCompleted -= this.ResourceReady;
                    bi.DownloadFailed -= this.ResourceReady;
                }
                this._nbResourcesToWait--;
                if (this._nbResourcesToWait == 0)
                {
                    this.OnReady();
                }
            }

            private void WaitBitmapSource(BitmapSource bitmapSource)
            {
                // Only sources that are still downloading are counted; a null or already loaded
                // source adds nothing.
                if ((bitmapSource != null) && bitmapSource.IsDownloading)
                {
                    this._nbResourcesToWait++;
                    bitmapSource.DownloadCompleted += this.ResourceReady;
                    bitmapSource.DownloadFailed += this.ResourceReady;
                }
            }
        }
    }
}
