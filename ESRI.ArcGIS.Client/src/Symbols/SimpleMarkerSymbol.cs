using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Symbols
{
    /// <summary>
    /// Represents a simple marker symbol.
    /// </summary>
    public sealed class SimpleMarkerSymbol : MarkerSymbol, IJsonSerializable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleMarkerSymbol"/> class.
        /// </summary>
        /// <remarks>Default values are <see cref="ESRI.ArcGIS.Client.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.Circle"/> for style, 
        /// red brush for color and 10 for size.</remarks>
        public SimpleMarkerSymbol()
        {
            // Only Color needs setting here; Style defaults to Circle and Size to 10 through their
            // property metadata.
            Color = new SolidColorBrush(Colors.Red);
            // This template matches the Circle default, because onStyleChanged does not run for a
            // default value that is never changed.
            ControlTemplate = ResourceData.Dictionary["SimpleMarkerSymbol_Circle"] as ControlTemplate;
        }


        /// <summary>
        /// Gets or sets the  offset.
        /// </summary>
        /// <value>The  offset.</value>
        /// <exception cref="System.NotSupportedException">This operation is not support.</exception>
        public override double OffsetX
        {
            get
            {
                // The offset is half the size, which centres the marker on its point; for Size 10
                // the offset is 5.
                return (Size * 0.5);
            }
            set
            {
                // The offsets follow from Size alone, so they cannot be set directly.
                throw (new System.NotSupportedException());
            }
        }

        /// <summary>
        /// Gets or sets the  offset.
        /// </summary>
        /// <value>The  offset.</value>
        /// <exception cref="System.NotSupportedException">This operation is not support.</exception>
        public override double OffsetY
        {
            get
            {
                return (Size * 0.5);
            }
            set
            {
                throw (new System.NotSupportedException());
            }
        }

        #region Color

        /// <summary>
        /// Gets or sets the color of the symbol.
        /// </summary>
        public Brush Color
        {
            get { return (Brush)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        /// <summary>
        /// The <see cref="DependencyProperty"/> object that backs the
        /// Color property.
        /// </summary>
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Brush), typeof(SimpleMarkerSymbol), new PropertyMetadata(OnColorPropertyChanged));

        private static void OnColorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SimpleMarkerSymbol markerSymbol = d as SimpleMarkerSymbol;
            markerSymbol.OnPropertyChanged("Color");
        }


        #endregion

        #region Style

        /// <summary>
        /// Gets or sets the style of the marker.
        /// </summary>
        public SimpleMarkerStyle Style
        {
            get { return (SimpleMarkerStyle)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        /// <summary>
        /// The <see cref="DependencyProperty"/> object that
        /// represents the object that backs the
        /// Style property.
        /// </summary>
        public static readonly DependencyProperty StyleProperty =
            DependencyProperty.Register("Style", typeof(SimpleMarkerStyle), typeof(SimpleMarkerSymbol),
            new PropertyMetadata(SimpleMarkerStyle.Circle, onStyleChanged));

        private static void onStyleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // The template key is built from the enum name, so every SimpleMarkerStyle value needs
            // a matching "SimpleMarkerSymbol_{name}" resource, or the template becomes null.
            SimpleMarkerSymbol markerSymbol = (SimpleMarkerSymbol)o;

            markerSymbol.ControlTemplate = ResourceData.Dictionary[string.Format("SimpleMarkerSymbol_{0}", e.NewValue)] as ControlTemplate;

            markerSymbol.OnPropertyChanged("Style");
        }

        /// <summary>
        /// Specifies the style of the marker.
        /// </summary>
        public enum SimpleMarkerStyle
        {
            /// <summary>
            /// A circle marker.
            /// </summary>
            Circle,
            /// <summary>
            /// A square.
            /// </summary>
            Square,
            /// <summary>
            /// An cross.
            /// </summary>
            Cross,
            /// <summary>
            /// A diamond.
            /// </summary>
            Diamond,
            /// <summary>
            /// A triangle.
            /// </summary>
            Triangle
        }
        #endregion

        #region Size

        /// <summary>
        /// Gets or sets the size of the marker.
        /// </summary>
        public double Size
        {
            get { return (double)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// The <see cref="DependencyProperty"/> object that backs the
        /// Size property.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register("Size", typeof(double), typeof(SimpleMarkerSymbol), new PropertyMetadata(10.0, OnSizePropertyChanged));

        private static void OnSizePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A size change also changes both offsets, so their change notifications are raised
            // too.
            SimpleMarkerSymbol markerSymbol = d as SimpleMarkerSymbol;
            markerSymbol.OnPropertyChanged("Size");
            markerSymbol.OnPropertyChanged("OffsetX");
            markerSymbol.OnPropertyChanged("OffsetY");
        }
        #endregion

        /// <summary>
        /// Writes the current object as Json.
        /// </summary>
        public string ToJson()
        {

            StringBuilder builder = new StringBuilder();
            using (StringWriter sw = new StringWriter(builder))
            using (JsonWriter writer = new JsonWriter(sw))
            {
                writer.StartObject();

                writer.WriteProperty("type", "esriSMS");
                // __type carries the CLR type name and namespace so that the data contract
                // serializer can bring this symbol back as the right type.
                writer.AppendProperty("__type", string.Format("{0}:#{1}", this.GetType().Name, this.GetType().Namespace), true);

                string style = StyleToJsonEsriType();
                if (!string.IsNullOrEmpty(style))
                    writer.AppendProperty("style", style, true);

                writer.AppendProperty("color", ArcGISJsonWriter.BrushToJsonColor(this.Color), false);
                // Size is held in pixels but written in points, so the conversion is needed on the
                // way out.
                writer.AppendProperty("size", ArcGISJsonWriter.FromPixelsToPoints(Size), true);
                writer.EndObject();
            }
            return builder.ToString();
        }

        private string StyleToJsonEsriType()
        {
            // Triangle has no case of its own and falls to default, so it is written as a circle.
            switch (Style)
            {

                case SimpleMarkerStyle.Circle:
                    return "esriSMSCircle";
                case SimpleMarkerStyle.Cross:
                    return "esriSMSCross";
                case SimpleMarkerStyle.Diamond:
                    return "esriSMSDiamond";
                case SimpleMarkerStyle.Square:
                    return "esriSMSSquare";
                default:
                    return "esriSMSCircle";

            }
        }
    }
}
