using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Symbols
{
    /// <summary>
    /// Defines a line symbol.
    /// </summary>
    public sealed class SimpleLineSymbol : LineSymbol, IJsonSerializable
    {
        /// <summary>
        /// Identifies the Style dependency property
        /// </summary>
        public static readonly DependencyProperty StyleProperty =
            DependencyProperty.Register("LineStyle", typeof(LineStyle), typeof(SimpleLineSymbol), new PropertyMetadata(LineStyle.Solid, onStyleChanged));

        /// <summary>
        /// A list of known line styles that can apply to a simple line symbol.
        /// </summary>
        public enum LineStyle
        {
            /// <summary>
            /// Dashed line style.
            /// </summary>
            Dash,
            /// <summary>
            /// Dash-dot line style.
            /// </summary>
            DashDot,
            /// <summary>
            /// Dash-dot-dot line style.
            /// </summary>
            DashDotDot,
            /// <summary>
            /// Dotted line style.
            /// </summary>
            Dot,
            /// <summary>
            /// No line is drawn.
            /// </summary>
            Null,
            /// <summary>
            /// Solid line style.
            /// </summary>
            Solid
        }

        /// <summary>
        /// Initializes a new instance of the SimpleLineSymbol class.
        /// </summary>
        public SimpleLineSymbol()
            : this(Colors.Black, 1)
        { }

        /// <summary>
        /// Initializes a new instance of the SimpleLineSymbol class.
        /// </summary>
        /// <param name="borderColor">The base color of the border.</param>
        /// <param name="borderWidth">The border width.</param>
        public SimpleLineSymbol(Color borderColor, double borderWidth)
        {
            this.Color = new SolidColorBrush(borderColor);
            this.Width = borderWidth;

            // Style still holds its default of Solid here, and onStyleChanged only runs when the
            // value changes, so the template for the default style must be looked up in the
            // constructor. The key is built from the enum name, e.g. SimpleLineSymbol_Solid.
            if (this.Style == LineStyle.Null)
                this.ControlTemplate = null;
            else
                this.ControlTemplate =
                    ResourceData.Dictionary[string.Format("SimpleLineSymbol_{0}", this.Style)] as ControlTemplate;


        }

        /// <summary>
        /// Gets or sets the style of the SimpleLineSymbol object. 
        /// </summary>
        /// <value>The style.</value>
        /// <remarks>
        /// <see cref="LineStyle">Line Styles</see>
        /// </remarks>
        public LineStyle Style
        {
            get { return (LineStyle)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        /// <summary>
        /// Swaps the template whenever Style changes. Null leaves no template, so nothing is drawn.
        /// Any other style loads the template keyed by SimpleLineSymbol_ plus the style name, e.g.
        /// SimpleLineSymbol_DashDot.
        /// </summary>
        static private void onStyleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered only on StyleProperty of this sealed type, so o is always
            // a SimpleLineSymbol here.
            var instance = o as SimpleLineSymbol;
            if ((LineStyle)e.NewValue == LineStyle.Null)
                instance.ControlTemplate = null;
            else
                instance.ControlTemplate =
                  ResourceData.Dictionary[string.Format("SimpleLineSymbol_{0}", e.NewValue)] as ControlTemplate;
        }

        /// <summary>
        /// Serializes the symbol to JSON.
        /// </summary>
        public string ToJson()
        {
            // ToJson builds an esriSLS object with a __type hint, an optional style, the color,
            // and the width converted from pixels to points.
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            using (JsonWriter w = new JsonWriter(sw))
            {
                //Open root object
                w.StartObject();

                w.WriteProperty("type", "esriSLS");

                // For this type the hint reads SimpleLineSymbol:#ESRI.ArcGIS.Client.Symbols, the
                // Name:#Namespace form used by data contract JSON.
                w.AppendProperty("__type", string.Format("{0}:#{1}", GetType().Name, GetType().Namespace), escapeValue: true);

                // style
                string style = ArcGISJsonWriter.StyleToJsonEsriStyle(Style);
                // Style is left out entirely when the mapping returns null or empty.
                if (!string.IsNullOrEmpty(style))
                    w.AppendProperty("style", style, escapeValue: true);

                // color
                w.AppendProperty("color", ArcGISJsonWriter.BrushToJsonColor(Color));

                // width
                w.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(Width), escapeValue: true);

                //Close root object
                w.EndObject();
            }
            return sb.ToString();
        }
    }
}
