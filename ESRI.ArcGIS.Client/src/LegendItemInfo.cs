using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// One entry of a legend: a swatch image with its label and description.
    /// </summary>
    public sealed class LegendItemInfo
    {
        /// <summary>
        /// Gets or sets the label of the item.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the description of the item.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the swatch image of the item.
        /// </summary>
        public ImageSource ImageSource { get; set; }

        /// <summary>
        /// Builds the item from one entry of a legend response, and returns null for a null
        /// dictionary. The swatch is decoded from the embedded imageData when present, otherwise
        /// loaded from the entry's url, which is relative to the layer ({layerUrl}/images/{url})
        /// unless absolute.
        /// </summary>
        internal static LegendItemInfo FromDictionary(IDictionary<string, object> dictionary, string layerUrl)
        {
            if (dictionary == null)
                return null;

            var item = new LegendItemInfo();
            if (dictionary.ContainsKey("label"))
                item.Label = dictionary["label"] as string;
            if (dictionary.ContainsKey("description"))
                item.Description = dictionary["description"] as string;

            string imageData = dictionary.ContainsKey("imageData") ? dictionary["imageData"] as string : null;
            string url = dictionary.ContainsKey("url") ? dictionary["url"] as string : null;
            if (!string.IsNullOrEmpty(imageData))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(Convert.FromBase64String(imageData));
                image.EndInit();
                item.ImageSource = image;
            }
            else if (!string.IsNullOrEmpty(url))
            {
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                    uri = new Uri(string.Format("{0}/images/{1}", layerUrl, url), UriKind.RelativeOrAbsolute);
                item.ImageSource = new BitmapImage(uri);
            }
            return item;
        }
    }
}
