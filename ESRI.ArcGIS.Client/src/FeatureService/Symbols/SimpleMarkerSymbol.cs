using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using LineStyle = ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle;

namespace ESRI.ArcGIS.Client.FeatureService.Symbols
{
    /// <summary>
    /// Represents a simple marker symbol for use with features displayed in a FeatureLayer: a
    /// shape of a given size and color with an outline, rotated by an angle and moved from the
    /// point by an offset, outlined in the selection color when its graphic is selected.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class SimpleMarkerSymbol : MarkerSymbol, IJsonSerializable
    {
        /// <summary>
        /// Identifies the Style dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty StyleProperty =
            DependencyProperty.Register("Style", typeof(SimpleMarkerStyle), typeof(SimpleMarkerSymbol), new PropertyMetadata(SimpleMarkerStyle.Circle, OnSymbolPropertyChanged));

        /// <summary>
        /// Identifies the Color dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Brush), typeof(SimpleMarkerSymbol), new PropertyMetadata(OnSymbolPropertyChanged));

        /// <summary>
        /// Identifies the Size dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register("Size", typeof(double), typeof(SimpleMarkerSymbol), new PropertyMetadata(10.0, OnAnchorPropertyChanged));

        /// <summary>
        /// Identifies the XOffsetFromCenter dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty XOffsetFromCenterProperty =
            DependencyProperty.Register("XOffsetFromCenter", typeof(double), typeof(SimpleMarkerSymbol), new PropertyMetadata(0.0, OnAnchorPropertyChanged));

        /// <summary>
        /// Identifies the YOffsetFromCenter dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty YOffsetFromCenterProperty =
            DependencyProperty.Register("YOffsetFromCenter", typeof(double), typeof(SimpleMarkerSymbol), new PropertyMetadata(0.0, OnAnchorPropertyChanged));

        /// <summary>
        /// Identifies the RenderTransformPoint dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty RenderTransformPointProperty =
            DependencyProperty.Register("RenderTransformPoint", typeof(Point), typeof(SimpleMarkerSymbol), new PropertyMetadata(new Point(0.5, 0.5)));

        /// <summary>
        /// Identifies the Angle dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register("Angle", typeof(double), typeof(SimpleMarkerSymbol), new PropertyMetadata(0.0));

        /// <summary>
        /// Identifies the OutlineColor dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty OutlineColorProperty =
            DependencyProperty.Register("OutlineColor", typeof(Brush), typeof(SimpleMarkerSymbol), new PropertyMetadata(OnSymbolPropertyChanged));

        /// <summary>
        /// Identifies the OutlineThickness dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty OutlineThicknessProperty =
            DependencyProperty.Register("OutlineThickness", typeof(double), typeof(SimpleMarkerSymbol), new PropertyMetadata(0.0, OnSymbolPropertyChanged));

        /// <summary>
        /// Identifies the OutlineStyle dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty OutlineStyleProperty =
            DependencyProperty.Register("OutlineStyle", typeof(LineStyle), typeof(SimpleMarkerSymbol), new PropertyMetadata(LineStyle.Solid, OnSymbolPropertyChanged));

        /// <summary>
        /// Identifies the SelectionColor dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty SelectionColorProperty =
            DependencyProperty.Register("SelectionColor", typeof(Brush), typeof(SimpleMarkerSymbol), null);

        /// <summary>
        /// Initializes a new instance of the SimpleMarkerSymbol class: a 10 pixel circle.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public SimpleMarkerSymbol()
        {
            SelectionColor = new SolidColorBrush(Colors.Cyan);
            // One template serves every style: it draws the shape that Style names.
            ControlTemplate = ResourceData.Dictionary["FS_SimpleMarkerSymbol"] as ControlTemplate;
        }

        /// <summary>
        /// The shapes of a simple marker symbol.
        /// </summary>
        public enum SimpleMarkerStyle
        {
            /// <summary>A circle.</summary>
            Circle,
            /// <summary>A cross (+).</summary>
            Cross,
            /// <summary>A diamond.</summary>
            Diamond,
            /// <summary>A square.</summary>
            Square,
            /// <summary>A diagonal cross (x).</summary>
            X
        }

        /// <summary>
        /// Gets or sets the shape of the marker.
        /// </summary>
        public SimpleMarkerStyle Style
        {
            get { return (SimpleMarkerStyle)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the fill of the marker.
        /// </summary>
        public Brush Color
        {
            get { return (Brush)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the width and height of the marker in pixels.
        /// </summary>
        public double Size
        {
            get { return (double)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the x offset in pixels from the center of the symbol.
        /// </summary>
        public double XOffsetFromCenter
        {
            get { return (double)GetValue(XOffsetFromCenterProperty); }
            set { SetValue(XOffsetFromCenterProperty, value); }
        }

        /// <summary>
        /// Gets or sets the y offset in pixels from the center of the symbol.
        /// </summary>
        public double YOffsetFromCenter
        {
            get { return (double)GetValue(YOffsetFromCenterProperty); }
            set { SetValue(YOffsetFromCenterProperty, value); }
        }

        /// <summary>
        /// Gets the distance in pixels from the left of the marker to its anchor: half of
        /// <see cref="Size"/> plus <see cref="XOffsetFromCenter"/>. Setting it is not supported.
        /// </summary>
        public override double OffsetX
        {
            get { return Size * 0.5 + XOffsetFromCenter; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets the distance in pixels from the top of the marker to its anchor: half of
        /// <see cref="Size"/> plus <see cref="YOffsetFromCenter"/>. Setting it is not supported.
        /// </summary>
        public override double OffsetY
        {
            get { return Size * 0.5 + YOffsetFromCenter; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets or sets the point, relative to the marker's size (0,0 top left, 1,1 bottom right),
        /// about which <see cref="Angle"/> rotates it. It follows the anchor whenever Size or an
        /// offset changes.
        /// </summary>
        public Point RenderTransformPoint
        {
            get { return (Point)GetValue(RenderTransformPointProperty); }
            set { SetValue(RenderTransformPointProperty, value); }
        }

        /// <summary>
        /// Gets or sets the rotation of the marker in degrees, clockwise.
        /// </summary>
        public double Angle
        {
            get { return (double)GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the brush of the outline.
        /// </summary>
        public Brush OutlineColor
        {
            get { return (Brush)GetValue(OutlineColorProperty); }
            set { SetValue(OutlineColorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the width of the outline in pixels.
        /// </summary>
        public double OutlineThickness
        {
            get { return (double)GetValue(OutlineThicknessProperty); }
            set { SetValue(OutlineThicknessProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style of the outline.
        /// </summary>
        public LineStyle OutlineStyle
        {
            get { return (LineStyle)GetValue(OutlineStyleProperty); }
            set { SetValue(OutlineStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the brush that outlines the marker while its graphic is selected.
        /// </summary>
        public Brush SelectionColor
        {
            get { return (Brush)GetValue(SelectionColorProperty); }
            set { SetValue(SelectionColorProperty, value); }
        }

        private static void OnSymbolPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SimpleMarkerSymbol)d).OnPropertyChanged(e.Property.Name);
        }

        /// <summary>
        /// Size and the offsets move the anchor, so the offsets and the rotation point follow; the
        /// graphic moves its element when it hears OffsetX or OffsetY.
        /// </summary>
        private static void OnAnchorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SimpleMarkerSymbol symbol = (SimpleMarkerSymbol)d;
            if (symbol.Size > 0)
                symbol.RenderTransformPoint = new Point(symbol.OffsetX / symbol.Size, symbol.OffsetY / symbol.Size);
            symbol.OnPropertyChanged(e.Property.Name);
            symbol.OnPropertyChanged("OffsetX");
            symbol.OnPropertyChanged("OffsetY");
        }

        /// <summary>
        /// Serializes the symbol to JSON: an esriSMS object with style, color, size, angle and
        /// offsets in points and an esriSLS outline. Angle and x offset are negated back, as they
        /// were when read.
        /// </summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter w = new JsonWriter(new StringWriter(sb)))
            {
                w.StartObject();
                w.WriteProperty("type", "esriSMS");
                w.AppendProperty("style", "esriSMS" + Style, true);
                w.AppendProperty("color", ArcGISJsonWriter.BrushToJsonColor(Color), false);
                w.AppendProperty("size", ArcGISJsonWriter.FromPixelsToPoints(Size), true);
                w.AppendProperty("angle", -Angle, true);
                w.AppendProperty("xoffset", -ArcGISJsonWriter.FromPixelsToPoints(XOffsetFromCenter), true);
                w.AppendProperty("yoffset", ArcGISJsonWriter.FromPixelsToPoints(YOffsetFromCenter), true);
                object[] outline = ArcGISJsonWriter.BrushToJsonColor(OutlineColor);
                if (outline != null)
                {
                    w.StartAppendProperty("outline");
                    w.StartObject();
                    w.WriteProperty("type", "esriSLS");
                    w.AppendProperty("style", ArcGISJsonWriter.StyleToJsonEsriStyle(OutlineStyle), true);
                    w.StartAppendProperty("color");
                    w.WriteArrayValue(outline);
                    w.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(OutlineThickness), true);
                    w.EndObject();
                }
                w.EndObject();
            }
            return sb.ToString();
        }
    }
}
