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
    /// Represents a picture fill symbol for use with features displayed in a FeatureLayer.
    /// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class PictureFillSymbol : FillSymbol, IJsonSerializable
    {
   		/// <summary>
		/// Identifies the Source dependency property.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static readonly DependencyProperty SourceProperty =
				DependencyProperty.Register("Source", typeof(ImageSource),typeof(PictureFillSymbol), new PropertyMetadata(OnSourcePropertyChanged));

        /// <summary>
        /// Identifies the BorderStyle dependency property.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty BorderStyleProperty =
				DependencyProperty.Register("BorderStyle", typeof(ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle), typeof(PictureFillSymbol), new PropertyMetadata(ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Solid));

		/// <summary>
		/// Identifies the Width dependency property.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static readonly DependencyProperty WidthProperty =
				DependencyProperty.Register("Width", typeof(double),typeof(PictureFillSymbol), new PropertyMetadata(double.NaN, null));

		/// <summary>
		/// Identifies the Height dependency property.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static readonly DependencyProperty HeightProperty =
				DependencyProperty.Register("Height",typeof(double), typeof(PictureFillSymbol), new PropertyMetadata(double.NaN, null));

		/// <summary>
		/// Identifies the Color dependency property.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static readonly DependencyProperty ColorProperty =
				DependencyProperty.Register("Color", typeof(Brush), typeof(PictureFillSymbol), null);

		/// <summary>
		/// Identifies the Opacity dependency property.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static readonly DependencyProperty OpacityProperty =
				DependencyProperty.Register("Opacity", typeof(double), typeof(PictureFillSymbol), new PropertyMetadata(1.0, null));

		/// <summary>
		/// Identifies the SelectionColor dependency property.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static readonly DependencyProperty SelectionColorProperty =
				DependencyProperty.Register("SelectionColor", typeof(Brush), typeof(PictureFillSymbol), null);

		/// <summary>
		/// Initializes a new instance of the PictureFillSymbol class.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
        public PictureFillSymbol()
		{
			// Transparent fill color and cyan selection color unless the caller sets others.
			Color = new SolidColorBrush(Colors.Transparent);
			SelectionColor = new SolidColorBrush(Colors.Cyan);

			// The template draws only the border, as a SimpleLineSymbol bound to BorderStyle,
			// BorderBrush and BorderThickness. The picture reaches the symbol through Fill
			// instead.
			ControlTemplate = ResourceData.Dictionary["FS_PictureFillSymbol"] as ControlTemplate;
		}

		/// <summary>
		/// Gets or sets the Source property.
		/// </summary>
		public ImageSource Source
		{
			get { return GetValue(SourceProperty) as ImageSource; }
			set { SetValue(SourceProperty, value); }
		}

		/// <summary>
		/// Source is never drawn directly. Each new image is wrapped in a fresh ImageBrush and set
		/// as Fill, and null clears Fill.
		/// </summary>
		private static void OnSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			PictureFillSymbol symbol = d as PictureFillSymbol;
			if (e.NewValue != null)
			{
				symbol.Fill = new ImageBrush() { ImageSource = e.NewValue as ImageSource };
			}
			else
			{
				symbol.Fill = null;
			}
		}

		/// <summary>
		/// Gets or sets the BorderStyle property.
		/// </summary>
		public ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle BorderStyle
		{
			get { return (ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle)GetValue(BorderStyleProperty); }
			set { SetValue(BorderStyleProperty, value); }
		}

		/// <summary>
		/// Gets or sets the Width property.
		/// </summary>
		public double Width
		{
			// Width and Height are NaN until set. ToJson converts both from pixels to points.
			get { return (double)GetValue(WidthProperty); }
			set { SetValue(WidthProperty, value); }
		}

		/// <summary>
		/// Gets or sets the Height property.
		/// </summary>
		public double Height
		{
			get { return (double)GetValue(HeightProperty); }
			set { SetValue(HeightProperty, value); }
		}

		/// <summary>
		/// Gets or sets the Color property.
		/// </summary>
		public Brush Color
		{
			get { return (Brush)GetValue(ColorProperty); }
			set { SetValue(ColorProperty, value); }
		}

		/// <summary>
		/// Gets or sets the Opacity property. 
		/// </summary>
		public double Opacity
		{
			get { return (double)GetValue(OpacityProperty); }
			set { SetValue(OpacityProperty, value); }
		}

		/// <summary>
		/// Gets or sets the SelectionColor property.
		/// </summary>
		public Brush SelectionColor
		{
			get { return (Brush)GetValue(SelectionColorProperty); }
			set { SetValue(SelectionColorProperty, value); }
		}

        /// <summary>
        /// Picture data and placement used only by ToJson. They are internal, so callers outside
        /// the assembly cannot set them, and the doubles start at 0.
        /// </summary>
        internal string ContentType { get; set; }
        internal string ImageData { get; set; }
        internal string Url { get; set; }
        internal double Angle { get; set; }
        internal double XOffset { get; set; }
        internal double YOffset { get; set; }
        internal double XScale { get; set; }
        internal double YScale { get; set; }

        /// <summary>
        /// Serializes the symbol to JSON.
        /// </summary>
        public string ToJson()
        {
            // ToJson builds an esriPFS object: optional picture source fields, the outline, the
            // size in points, then angle, offsets and scales written without conversion.
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            using (JsonWriter w = new JsonWriter(sw))
            {
                //Open root object
                w.StartObject();

                w.WriteProperty("type", "esriPFS");
                // url, imageData and contentType are each left out when null or empty.
                if (!string.IsNullOrEmpty(Url))
                    w.AppendProperty("url", Url, escapeValue: true);
                if (!string.IsNullOrEmpty(ImageData))
                    w.AppendProperty("imageData", ImageData, escapeValue: true);
                if (!string.IsNullOrEmpty(ContentType))
                    w.AppendProperty("contentType", ContentType, escapeValue: true);

                // border line
                object[] border = ArcGISJsonWriter.BrushToJsonColor(this.BorderBrush);
                // With no border color the outline is written as null rather than as a line
                // object.
                if (border == null)
                    w.AppendProperty("outline", border);
                else
                {
                    // Otherwise the outline is a nested esriSLS line object holding the style, the
                    // color array taken from BorderBrush, and BorderThickness in points.
                    w.StartAppendProperty("outline");
                    //Open root object
                    w.StartObject();

                    w.WriteProperty("type", "esriSLS");
                    // style
                    string style = ArcGISJsonWriter.StyleToJsonEsriStyle(BorderStyle);
                    if (!string.IsNullOrEmpty(style))
                        w.AppendProperty("style", style, escapeValue: true);

                    // color
                    w.StartAppendProperty("color");
                     //Render an array of bytes
                    w.WriteArrayValue(border);

                    w.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(this.BorderThickness), escapeValue: true);

                    //Close root object
                    w.EndObject();
                }

                // width
                w.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(this.Width), escapeValue: true);
                // height
                w.AppendProperty("height", ArcGISJsonWriter.FromPixelsToPoints(this.Height), escapeValue: true);
                // angle
                w.AppendProperty("angle", Angle, escapeValue: true);
                // xoffset
                w.AppendProperty("xoffset", XOffset, escapeValue: true);
                // yoffset
                w.AppendProperty("yoffset", YOffset, escapeValue: true);
                // xscale
                w.AppendProperty("xscale", XScale, escapeValue: true);
                // yscale
                w.AppendProperty("yscale", YScale, escapeValue: true);

                //Close root object
                w.EndObject();
            }
            return sb.ToString();
        }
    }
}
