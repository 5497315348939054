using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Symbols
{
    /// <summary>
    /// Represents a simple fill symbol - the fill can have both a border symbol model and a fill brush.
    /// The fill is rendered inside the border.
    /// The SimpleFillSymbol is associated with an <see cref="ESRI.ArcGIS.Client.Graphic"/> commonly being
    /// rendered as a polygon or a collection of polygons in a <see cref="ESRI.ArcGIS.Client.GraphicsLayer"/>.
    /// </summary>
    /// <seealso cref="ESRI.ArcGIS.Client.Symbols.LineSymbol"/>
    /// <seealso cref="ESRI.ArcGIS.Client.Symbols.MarkerSymbol" />
    /// <seealso cref="ESRI.ArcGIS.Client.Symbols.TextSymbol" />
    /// <seealso cref="ESRI.ArcGIS.Client.Symbols.PictureFillSymbol" />
    /// <seealso cref="ESRI.ArcGIS.Client.Symbols.PictureMarkerSymbol" />
    /// <seealso cref="ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol"/>
    /// <seealso cref="ESRI.ArcGIS.Client.Symbols.SimpleMarkerSymbol" />
    /// <seealso cref="ESRI.ArcGIS.Client.Graphic"/>
    /// <seealso cref="ESRI.ArcGIS.Client.GraphicCollection"/>
    /// <seealso cref="ESRI.ArcGIS.Client.GraphicsLayer"/>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Member Clone is implemented in inherited FillSymbol class.")]
    public sealed class SimpleFillSymbol : FillSymbol, IJsonSerializable
    {
        /// <summary>
        /// Serializes this instance into a JSON formatted string, specifically the ArcGIS Server json format.
        /// </summary>
        /// <returns>
        /// The JSON formatted string.
        /// </returns>
        /// <remarks>
        /// Given a Symbol of type SimpleFillSymbol with FillBrush green, BorderBrush red with Thickness of 1 and a Fill value of None,
        /// the output would be similar to the following:
        /// <code>
        /// { "type" : "esriSFS", "__type" : "SimpleFillSymbol:#ESRI.ArcGIS.Client.Symbols",
        /// "style" : "esriSFSNull",
        /// "color": [0,255,0,100],
        /// "outline" : { "type" : "esriSLS", "style" : "esriSLSSolid", "color" : [255,0,0,100], "width" : 1 } }
        /// </code>
        /// </remarks>
        public string ToJson()
        {
            // The writer wraps a StringWriter over this builder, so the builder holds the finished
            // JSON once the using block ends.
            StringBuilder stringBuilder = new StringBuilder();
            using (JsonWriter jsonWriter = new JsonWriter(new StringWriter(stringBuilder)))
            {
                jsonWriter.StartObject();
                jsonWriter.WriteProperty("type", "esriSFS");
                // "__type" records the CLR type and namespace in the DataContract form
                // "Name:#Namespace", so the symbol can be rebuilt as the same type.
                jsonWriter.AppendProperty("__type", string.Format("{0}:#{1}", GetType().Name, GetType().Namespace), true);
                jsonWriter.AppendProperty("style", FillToJsonEsriStyle(), true);
                jsonWriter.AppendProperty("color", ArcGISJsonWriter.BrushToJsonColor(Fill), false);
            	object[] colorArray = ArcGISJsonWriter.BrushToJsonColor(BorderBrush);
            	// With no border colour, "outline" is written as a null value rather than as an
            	// object.
            	if (colorArray == null)
            		jsonWriter.AppendProperty("outline", colorArray, false);
            	else
                {
            		jsonWriter.StartAppendProperty("outline");
            		jsonWriter.StartObject();
            		jsonWriter.WriteProperty("type", "esriSLS");
            		jsonWriter.AppendProperty("style", BorderBrushToJsonEsriStyle(BorderBrush), true);
            		// The colour key is opened on its own because the array is written raw with
            		// WriteArrayValue.
            		jsonWriter.StartAppendProperty("color");
            		jsonWriter.WriteArrayValue(colorArray);
            		// BorderThickness is in pixels, while the server width is in points.
            		jsonWriter.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(BorderThickness), true);
            		jsonWriter.EndObject();
            	}
            	// This closes the outer symbol object; the inner outline object is already closed
            	// above.
            	jsonWriter.EndObject();
            }
            return stringBuilder.ToString();
        }

        private string FillToJsonEsriStyle()
        {
            // A null brush or a fully transparent solid colour means no fill. Any other brush,
            // including gradients, counts as solid.
            if (Fill == null || ((Fill is SolidColorBrush) && (Fill as SolidColorBrush).Color == Colors.Transparent))
                return "esriSFSNull";
            return "esriSFSSolid";
        }

        internal static string BorderBrushToJsonEsriStyle(Brush brush)
        {
            // The same rule applies to borders: null or transparent solid gives the null line
            // style.
            if (brush == null || ((brush is SolidColorBrush) && (brush as SolidColorBrush).Color == Colors.Transparent))
                return "esriSLSNull";
            return "esriSLSSolid";
        }
    }
}
