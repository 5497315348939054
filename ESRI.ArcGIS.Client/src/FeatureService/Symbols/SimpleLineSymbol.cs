using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.FeatureService.Symbols
{
    /// <summary>
    /// Represents a simple line symbol for use with features displayed in a FeatureLayer: a line
    /// of a given style, color and width that turns to the selection color when its graphic is
    /// selected.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class SimpleLineSymbol : LineSymbol, IJsonSerializable
    {
        /// <summary>
        /// Identifies the Style dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty StyleProperty =
            DependencyProperty.Register("Style", typeof(ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle), typeof(SimpleLineSymbol),
            new PropertyMetadata(ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Solid, OnStylePropertyChanged));

        /// <summary>
        /// Identifies the SelectionColor dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty SelectionColorProperty =
            DependencyProperty.Register("SelectionColor", typeof(Brush), typeof(SimpleLineSymbol), null);

        /// <summary>
        /// Initializes a new instance of the SimpleLineSymbol class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public SimpleLineSymbol()
        {
            SelectionColor = new SolidColorBrush(Colors.Cyan);
            // One template serves every style: it turns Style into a dash pattern.
            ControlTemplate = ResourceData.Dictionary["FS_SimpleLineSymbol"] as ControlTemplate;
        }

        /// <summary>
        /// Gets or sets the line style.
        /// </summary>
        public ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle Style
        {
            get { return (ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        private static void OnStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SimpleLineSymbol)d).OnPropertyChanged("Style");
        }

        /// <summary>
        /// Gets or sets the brush that draws the line while its graphic is selected.
        /// </summary>
        public Brush SelectionColor
        {
            get { return (Brush)GetValue(SelectionColorProperty); }
            set { SetValue(SelectionColorProperty, value); }
        }

        /// <summary>
        /// Serializes the symbol to JSON: an esriSLS object with style, color and width in points.
        /// </summary>
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter w = new JsonWriter(new StringWriter(sb)))
            {
                w.StartObject();
                w.WriteProperty("type", "esriSLS");
                w.AppendProperty("style", ArcGISJsonWriter.StyleToJsonEsriStyle(Style), true);
                w.AppendProperty("color", ArcGISJsonWriter.BrushToJsonColor(Color), false);
                w.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(Width), true);
                w.EndObject();
            }
            return sb.ToString();
        }
    }
}
