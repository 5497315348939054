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
    /// Represents a simple fill symbol for use with features displayed in a FeatureLayer: a solid
    /// or hatched fill of one color, with a styled border, drawn in the selection color when its
    /// graphic is selected.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class SimpleFillSymbol : FillSymbol, IJsonSerializable
    {
        /// <summary>
        /// Identifies the Style dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty StyleProperty =
            DependencyProperty.Register("Style", typeof(SimpleFillStyle), typeof(SimpleFillSymbol), new PropertyMetadata(SimpleFillStyle.Solid, OnFillPropertiesChanged));

        /// <summary>
        /// Identifies the Color dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Color), typeof(SimpleFillSymbol), new PropertyMetadata(Colors.Transparent, OnFillPropertiesChanged));

        /// <summary>
        /// Identifies the BorderStyle dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty BorderStyleProperty =
            DependencyProperty.Register("BorderStyle", typeof(LineStyle), typeof(SimpleFillSymbol), new PropertyMetadata(LineStyle.Solid));

        /// <summary>
        /// Identifies the SelectionColor dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty SelectionColorProperty =
            DependencyProperty.Register("SelectionColor", typeof(Brush), typeof(SimpleFillSymbol), null);

        /// <summary>
        /// Initializes a new instance of the SimpleFillSymbol class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public SimpleFillSymbol()
        {
            SelectionColor = new SolidColorBrush(Colors.Cyan);
            ControlTemplate = ResourceData.Dictionary["FS_SimpleFillSymbol"] as ControlTemplate;
        }

        /// <summary>
        /// The fill patterns of a simple fill symbol.
        /// </summary>
        public enum SimpleFillStyle
        {
            /// <summary>A solid fill.</summary>
            Solid,
            /// <summary>Horizontal hatch lines.</summary>
            Horizontal,
            /// <summary>Vertical hatch lines.</summary>
            Vertical,
            /// <summary>Hatch lines from the top left to the bottom right.</summary>
            BackwardDiagonal,
            /// <summary>Hatch lines from the bottom left to the top right.</summary>
            ForwardDiagonal
        }

        /// <summary>
        /// Gets or sets the fill pattern.
        /// </summary>
        public SimpleFillStyle Style
        {
            get { return (SimpleFillStyle)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the color of the fill or of its hatch lines.
        /// </summary>
        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the style of the border line.
        /// </summary>
        public LineStyle BorderStyle
        {
            get { return (LineStyle)GetValue(BorderStyleProperty); }
            set { SetValue(BorderStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the brush that outlines the polygon while its graphic is selected.
        /// </summary>
        public Brush SelectionColor
        {
            get { return (Brush)GetValue(SelectionColorProperty); }
            set { SetValue(SelectionColorProperty, value); }
        }

        /// <summary>
        /// Style and Color are drawn through Fill: a solid brush of Color, or a tiled brush of
        /// 1-pixel hatch lines of Color every 8 pixels.
        /// </summary>
        private static void OnFillPropertiesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SimpleFillSymbol symbol = (SimpleFillSymbol)d;
            symbol.Fill = CreateFill(symbol.Style, symbol.Color);
            symbol.OnPropertyChanged(e.Property.Name);
        }

        private static Brush CreateFill(SimpleFillStyle style, Color color)
        {
            Point from, to;
            switch (style)
            {
                case SimpleFillStyle.Horizontal:
                    from = new Point(0, 4); to = new Point(8, 4);
                    break;
                case SimpleFillStyle.Vertical:
                    from = new Point(4, 0); to = new Point(4, 8);
                    break;
                case SimpleFillStyle.BackwardDiagonal:
                    from = new Point(0, 0); to = new Point(8, 8);
                    break;
                case SimpleFillStyle.ForwardDiagonal:
                    from = new Point(0, 8); to = new Point(8, 0);
                    break;
                default:
                    return new SolidColorBrush(color);
            }
            var hatch = new GeometryDrawing(null, new Pen(new SolidColorBrush(color), 1), new LineGeometry(from, to));
            return new DrawingBrush(hatch)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 8, 8),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 8, 8),
                ViewboxUnits = BrushMappingMode.Absolute
            };
        }

        /// <summary>
        /// Serializes the symbol to JSON: an esriSFS object with style, color and an esriSLS
        /// outline, widths in points.
        /// </summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter w = new JsonWriter(new StringWriter(sb)))
            {
                w.StartObject();
                w.WriteProperty("type", "esriSFS");
                // A fill cleared to null (esriSFSNull when read) is written back as that style.
                w.AppendProperty("style", Fill == null ? "esriSFSNull" : "esriSFS" + Style, true);
                // A solid Fill set directly (as a renderer may) gives the color; a hatch gives Color.
                w.StartAppendProperty("color");
                w.WriteArrayValue(ArcGISJsonWriter.BrushToJsonColor(Fill) ?? ArcGISJsonWriter.ColorToJsonColor(Color));
                object[] border = ArcGISJsonWriter.BrushToJsonColor(BorderBrush);
                if (border == null)
                    w.AppendProperty("outline", null, false);
                else
                {
                    w.StartAppendProperty("outline");
                    w.StartObject();
                    w.WriteProperty("type", "esriSLS");
                    w.AppendProperty("style", ArcGISJsonWriter.StyleToJsonEsriStyle(BorderStyle), true);
                    w.StartAppendProperty("color");
                    w.WriteArrayValue(border);
                    w.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(BorderThickness), true);
                    w.EndObject();
                }
                w.EndObject();
            }
            return sb.ToString();
        }
    }
}
