/*
 * A polygon fill symbol painted with an image. Setting Source replaces the Fill inherited from
 * FillSymbol with an ImageBrush over that image, and clearing Source sets Fill to null. ToJson
 * builds an "esriPFS" JSON object from the image's URL or embedded data and its content type. It
 * adds an outline built from the inherited BorderBrush and BorderThickness, and the image's pixel
 * size converted to points.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Symbols
{
    /// <summary>
    /// Defines the way that polygons are filled with a picture.  Pictures are images that are embedded directly in a symbol.
    /// </summary>
    public sealed class PictureFillSymbol : FillSymbol, IJsonSerializable
    {
        /// <summary>
        /// Creates a new instance of the PictureFillSymbol class.
        /// </summary>
        public PictureFillSymbol()
        {
        }

        #region Source

        /// <summary>
        /// Identifies the <see cref="Source"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ImageSource), typeof(PictureFillSymbol), new PropertyMetadata(OnSourcePropertyChanged));

        /// <summary>
        /// Gets or sets the ImageSource used by this Symbol.
        /// </summary>
        public ImageSource Source
        {
            get { return GetValue(SourceProperty) as ImageSource; }
            set { SetValue(SourceProperty, value); }
        }

        /// <summary>
        /// SourceProperty property changed handler.
        /// </summary>
        /// <param name="d">PictureFillSymbol that changed Source.</param>
        /// <param name="e">DependencyPropertyChangedEventArgs.</param>
        private static void OnSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The cast always succeeds because the property is registered on PictureFillSymbol.
            PictureFillSymbol source = d as PictureFillSymbol;
            // Update the visual fill
            if (e.NewValue != null)
            {
                // Assigning Fill raises FillSymbol's "Fill" notification first; "Source" is raised
                // afterwards.
                source.Fill = new ImageBrush {
                    ImageSource = e.NewValue as ImageSource
                };
            }
            else
            {
                // A null Source sets Fill to null; it does not bring back the brush the FillSymbol
                // constructor assigned.
                source.Fill = null;
            }
            source.OnPropertyChanged("Source");
        }

        #endregion

        #region IJsonSerializable Members

        /// <summary>
        /// Returns a JSON representation of this item.
        /// </summary>
        /// <returns>JSON formatted string of this object.</returns>
        public string ToJson()
        {
            string contentType, imageUrl, imageData;
            ImageSourceExtension.GetImageInfo(this.Source, out contentType, out imageUrl, out imageData);

            // When the image gives neither a URL nor embedded data there is nothing to serialize,
            // so this throws, for example when Source is not set.
            if (string.IsNullOrEmpty(imageUrl) && string.IsNullOrEmpty(imageData))
            {
                throw new System.NotSupportedException();
            }

            StringBuilder sb = new StringBuilder();      
            StringWriter sw = new StringWriter(sb);
            using (JsonWriter json = new JsonWriter(sw))
            {
                json.StartObject();
                json.WriteProperty("type", "esriPFS");
                // For this class the value is "PictureFillSymbol:#ESRI.ArcGIS.Client.Symbols",
                // built from the runtime type name and namespace.
                json.AppendProperty("__type", String.Format("{0}:#{1}", this.GetType().Name, this.GetType().Namespace));
                
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    json.AppendProperty("url", imageUrl);      
                }

                if (!string.IsNullOrEmpty(imageData))
                {
                    json.AppendProperty("imageData", imageData);      
                }

                if (!string.IsNullOrEmpty(contentType))
                {
                    json.AppendProperty("contentType", contentType);                    
                }
              
                object[] rgbColor = ArcGISJsonWriter.BrushToJsonColor(this.BorderBrush);
                // If BorderBrush cannot be turned into a JSON color, "outline" is written with a
                // null value and not as an object.
                if (rgbColor == null)
                {
                    json.AppendProperty("outline", rgbColor, false);
                }
                else
                {                    
                    // The outline is a nested esriSLS line symbol: its style comes from
                    // SimpleFillSymbol's brush mapping, its color is the RGB array and its width
                    // is BorderThickness converted from pixels to points.
                    json.StartAppendProperty("outline");
                    json.StartObject();
                    json.WriteProperty("type", "esriSLS");
                    json.AppendProperty("style", SimpleFillSymbol.BorderBrushToJsonEsriStyle(this.BorderBrush));
                    json.StartAppendProperty("color");
                    json.WriteArrayValue(rgbColor);
                    json.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(this.BorderThickness));
                    json.EndObject();
                }

                // NaN is the fallback passed to GetPixelWidth and GetPixelHeight when the image
                // size cannot be read, and that result is passed on to the points conversion.
                json.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(ImageSourceExtension.GetPixelWidth(this.Source, double.NaN)));
                json.AppendProperty("height", ArcGISJsonWriter.FromPixelsToPoints(ImageSourceExtension.GetPixelHeight(this.Source, double.NaN)));
             
                json.EndObject();
            }
            return sb.ToString();
        }

        #endregion
    }
}
