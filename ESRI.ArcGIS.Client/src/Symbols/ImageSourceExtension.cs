/*
 * Extension methods on ImageSource that give pixel dimensions, preferring an explicit size, and
 * that describe an image's source for output. The source is reported either as a URL or as base64
 * data with a content type.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace ESRI.ArcGIS.Client.Symbols
{
    internal static class ImageSourceExtension
    {
        /// <summary>
        /// Returns the image width if this is a bitmap.
        /// </summary>
        internal static double GetPixelWidth(this ImageSource source, double width = double.NaN)
        {
            // An explicit nonzero, non-NaN width wins. Otherwise a bitmap gives its PixelWidth,
            // for example 0 with a 32-pixel bitmap gives 32, and any other source gives NaN.
            if (width != 0 && !double.IsNaN(width))
                return width;
            return (source is BitmapSource) ? (source as BitmapSource).PixelWidth : double.NaN;
        }

        /// <summary>
        /// Returns the image height if this is a bitmap.
        /// </summary>
        internal static double GetPixelHeight(this ImageSource source, double height = double.NaN)
        {
            if (height != 0 && !double.IsNaN(height))
                return height;
            return (source is BitmapSource) ? (source as BitmapSource).PixelHeight : double.NaN;
        }

        /// <summary>
        /// The content type defaults to image/png, and both outputs start as null.
        /// </summary>
        internal static void GetImageInfo(this ImageSource source, out string contentType, out string imageUrl, out string imageData)
        {
            contentType = "image/png";
            imageUrl = imageData = null;

            StreamResourceInfo streamInfo = null;
            if (source != null)
            {
                string uriString = source.ToString();
                Uri itemUri = null;

                // The pack check comes first, so a pack URI that contains "http" is still loaded
                // as data rather than returned as a URL.
                if (uriString.Contains("pack://"))
                    itemUri = new Uri(uriString, UriKind.Absolute);
                else if (uriString.Contains("http"))
                    imageUrl = uriString;

                if (itemUri != null)
                {
                    // Looks in content files first and falls back to embedded resources.
                    streamInfo = Application.GetContentStream(itemUri);
                    if (streamInfo == null)
                        streamInfo = Application.GetResourceStream(itemUri);
                }

                if (streamInfo != null && streamInfo.Stream != null)
                {
                    Int64 size = streamInfo.Stream.Length;

                    // The buffer is sized from the stream length and filled by a single Read; the
                    // bytes become imageData in base64, with the content type taken from the URI
                    // string.
                    Byte[] readContent = new Byte[(int)size];
                    streamInfo.Stream.Read(readContent, 0, (int)size);
                    contentType = WebRequest.GetContentType(uriString);
                    imageData = Convert.ToBase64String(readContent);
                }

            }
        }
    }
}
