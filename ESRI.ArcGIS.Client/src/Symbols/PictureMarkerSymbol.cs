/*
 * Describes a marker drawn from an image and serializes it to ArcGIS JSON. Source, Width, Height
 * and Opacity are dependency properties whose change handlers raise OnPropertyChanged with the
 * property's name; changing Source also drops the cached image details. ToJson asks
 * ImageSourceExtension for the image's content type, URL and encoded data, caches them, and writes
 * them together with the pixel size and center-relative offsets converted to points.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Symbols
{
    /// <summary>Marker symbol using a picture.</summary>
    public sealed class PictureMarkerSymbol : MarkerSymbol, IJsonSerializable
    {
        /// <summary>
        /// Cache filled by serialization and cleared whenever Source changes; a null imageData is
        /// what triggers a new lookup.
        /// </summary>
        private string imageData;
        private string imageUrl;
        private string imageContentType;

        /// <summary>Initializes an instance of the PictureMarkerSymbol class.</summary>
        public PictureMarkerSymbol()
        {
            // The visual comes from the shared resource dictionary entry; the cast yields null if
            // that entry is not a ControlTemplate.
            this.ControlTemplate = ResourceData.Dictionary["PictureMarkerSymbol"] as ControlTemplate;
        }

        /// <summary>The source image.</summary>
        /// <value>An ImageSource of the same width and height as the PictureMarkerSymbol.</value>
        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
        /// <summary>The value for the Source.</summary>
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            "Source", typeof (ImageSource), typeof (PictureMarkerSymbol), new PropertyMetadata(OnSourcePropertyChanged));

        /// <summary>
        /// Clearing the three cached fields forces ToJsonInternal to read the new image afresh
        /// before writing it.
        /// </summary>
        private static void OnSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PictureMarkerSymbol symbol = d as PictureMarkerSymbol;
            symbol.imageData = null;
            symbol.imageUrl = null;
            symbol.imageContentType = null;
            symbol.OnPropertyChanged("Source");
        }

        /// <summary>Width override of the image source.</summary>
        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }
        /// <summary>The value for the Width.</summary>
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register(
            "Width", typeof(double), typeof(PictureMarkerSymbol), new PropertyMetadata(double.NaN, OnWidthPropertyChanged));
        /// <summary>
        /// Like the Height and Opacity handlers, this only raises the notification; the cached
        /// image details stay valid because the image is unchanged.
        /// </summary>
        private static void OnWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PictureMarkerSymbol symbol = d as PictureMarkerSymbol;
            symbol.OnPropertyChanged("Width");
        }

        /// <summary>Height override of the image source.</summary>
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }
        /// <summary>The value for the Height.</summary>
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register(
            "Height", typeof(double), typeof(PictureMarkerSymbol), new PropertyMetadata(double.NaN, OnHeightPropertyChanged));
        private static void OnHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PictureMarkerSymbol symbol = d as PictureMarkerSymbol;
            symbol.OnPropertyChanged("Height");
        }

        /// <summary>The opacity of the marker.</summary>
        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }
        /// <summary>The value for the Opacity.</summary>
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Register(
            "Opacity", typeof(double), typeof(PictureMarkerSymbol), new PropertyMetadata(1.0, OnOpacityPropertyChanged));
        /// <summary>
        /// Opacity defaults to 1.0 and is not written to the JSON.
        /// </summary>
        private static void OnOpacityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PictureMarkerSymbol symbol = d as PictureMarkerSymbol;
            symbol.OnPropertyChanged("Opacity");
        }

        #region IJsonSerializable Members

        /// <summary>Convert to JSON.</summary>
        /// <returns>Representation of the symbol in JSON.</returns>
        /// <exception cref="NotSupportedException">If no URL to picture</exception>
        public string ToJson()
        {
            bool notUsed;
            // Delegates to ToJsonInternal and discards its out flag.
            return ToJsonInternal(null, out notUsed);
		}	

        /// <summary>
        /// Image data is cached after the first lookup, together with url and contentType, so
        /// later calls reuse all three.
        /// </summary>
        private string ToJsonInternal(Action jsonReady, out bool dataPending)
        {
            // The locals start from the cache, so a call after a successful lookup still writes
            // the URL and content type.
            string contentType = imageContentType;
            string url = imageUrl;
            dataPending = false;
            // If an earlier lookup left imageData null, this block runs again on each call and
            // overwrites the cached URL and content type.
            if (imageData == null)
            {
                ImageSourceExtension.GetImageInfo(Source, out contentType, out url,
                                                  out imageData);
                imageContentType = contentType;
                imageUrl = url;
            }

            // An image with neither a URL nor inline data cannot be described, so serialization
            // fails here before anything is written.
            if (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(imageData))
            {
                throw new NotSupportedException();
            }

            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            using (JsonWriter writer = new JsonWriter(sw))
            {
                writer.StartObject();
                writer.WriteProperty("type", "esriPMS");
                // Names the .NET type as Name:#Namespace; because the class is sealed, this is
                // always PictureMarkerSymbol:#ESRI.ArcGIS.Client.Symbols.
                writer.AppendProperty("__type", string.Format("{0}:#{1}", GetType().Name, GetType().Namespace), true);

                // URL, data and content type are each written only when non-empty, so an image
                // with both a URL and data carries both.
                if (!string.IsNullOrEmpty(url))
                {
                    writer.AppendProperty("url", url, true);
                }
                if (!string.IsNullOrEmpty(imageData))
                {
                    writer.AppendProperty("imageData", imageData, true);
                }
                if (!string.IsNullOrEmpty(contentType))
                {
                    writer.AppendProperty("contentType", contentType, true);
                }

                // Width and Height are passed with Source as overrides; the resulting pixel sizes
                // decide whether the size and offset entries are written.
                double width = ImageSourceExtension.GetPixelWidth(Source, Width);
                double height = ImageSourceExtension.GetPixelHeight(Source, Height);

                // A width of zero or less, or NaN (which fails the comparison), leaves out both
                // width and xoffset.
                if (width > 0)
                {
                    writer.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(width), true);
                    writer.AppendProperty("xoffset", ArcGISJsonWriter.FromPixelsToPoints(XOffsetFromCenter(width)), true);
                }

                if (height > 0)
                {
                    writer.AppendProperty("height", ArcGISJsonWriter.FromPixelsToPoints(height), true);
                    writer.AppendProperty("yoffset", ArcGISJsonWriter.FromPixelsToPoints(YOffsetFromCenter(height)),
                                          true);
                }

                writer.EndObject();
            }
            // The writer has been disposed after EndObject by this point, so the builder holds the
            // finished object.
            return sb.ToString();
        }

        /// <summary>
        /// Turns the horizontal offset into a distance from the image center with the sign flipped:
        /// width 32 with OffsetX 16 gives 0, and width 20 with OffsetX 0 gives 10 pixels before
        /// conversion to points.
        /// </summary>
        private double XOffsetFromCenter(double width)
        {
            return -(OffsetX - width * 0.5);
        }

        /// <summary>
        /// The vertical offset keeps its sign: height 32 with OffsetY 0 gives -16 pixels, which
        /// FromPixelsToPoints then converts.
        /// </summary>
        private double YOffsetFromCenter(double height)
        {
            return OffsetY - height * 0.5;
        }

        #endregion
    }
}
