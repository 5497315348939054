using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Net;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
  /// <summary>
  /// DynamicMapServiceLayer is the base class for map layers that retrieve
  /// map images dynamically from a URL.
  /// </summary>
  public abstract class DynamicMapServiceLayer : DynamicLayer
  {
    /// <summary>Identifies the Credentials dependency property.</summary>
    public static readonly DependencyProperty CredentialsProperty =
        DependencyProperty.Register("Credentials", typeof(ICredentials),
        typeof(DynamicMapServiceLayer), null);
    
    /// <summary>Gets or sets a value that identifies the network credentials used for accessing the map service.</summary>
    /// <value>The credentials used for accessing the map service.</value>
    public ICredentials Credentials
    {
      get
      {
        // Stored as a dependency property so it can be set through bindings and styles.
        return (ICredentials)GetValue(CredentialsProperty);
      }
      set
      {
        SetValue(CredentialsProperty, value);
      }
    }

    /// <summary>
    /// Calls back with the Url in order to get the image. Subclasses must implement this method.
    /// </summary>
    /// <param name="extent">The extent of the view.</param>
    /// <param name="width">The width of the view.</param>
    /// <param name="height">The height of the view.</param>
    /// <param name="onComplete">The handler to call with the resulting url.</param>
    public abstract void GetUrl(Envelope extent, int width, int height, OnUrlComplete onComplete);
    /// <summary>The completion callback for generating a request Url for an image for the defined extent, width, and height.</summary>
    /// <param name="url">The URL to request the image from.</param>
    /// <param name="width">Expected width of the image.</param>
    /// <param name="height">Expected height of the image.</param>
    /// <param name="extent">The extent of the image to request.</param>
    public delegate void OnUrlComplete(string url, int width, int height, Envelope extent);

    /// <summary>
    /// Initializes a new instance of the DynamicMapServiceLayer class.
    /// </summary>
    public DynamicMapServiceLayer()
      : base()
    {
    }

    /// <summary>
    /// Retrieves the image source for the DynamicMapServiceLayer from a URL received from the MapService.
    /// </summary>
    /// <param name="extent">The extent of the image requested</param>
    /// <param name="width">The width in pixels of the image requested</param>
    /// <param name="height">The height in pixels of the image requested</param>
    /// <param name="onComplete">Callback routine that provides the resulting image.</param>
    protected override void GetSource(Envelope extent, int width, int height, OnImageComplete onComplete)
    {
      // A null stream, or one the decoder rejects, comes back as a null image, and the base layer
      // then clears the canvas.
      GetImageStream(extent, width, height, (Stream stream, int resultWidth, int resultHeight, Envelope resultExtent) =>
        {
          if (stream == null)
          {
            onComplete(null, -1, -1, null);
            return;
          }

          BitmapImage bmi = null;
            bmi = new BitmapImage();
            try
            {
              bmi.BeginInit();
              bmi.StreamSource = stream;
              // OnLoad decodes the whole stream during EndInit, so the image no longer depends on
              // the stream afterwards.
              bmi.CacheOption = BitmapCacheOption.OnLoad;
              bmi.EndInit();
            }
            catch
            {
              onComplete(null, -1, -1, null);
              return;
            }

          onComplete(bmi, resultWidth, resultHeight, resultExtent);
        });
    }

    internal virtual void GetImageStream(Envelope extent, int width, int height, OnImageDataReceived onImageDataReceived)
    {
      // A null URL or a non-positive size means there is no image. It is passed on as a null
      // stream with -1 sizes.
      GetUrl(extent, width, height, (imageUrl, imageWidth, imageHeight, imageExtent) =>
        {
          if (imageUrl == null || imageWidth <= 0 || imageHeight <= 0)
          {
            onImageDataReceived(null, -1, -1, null);
            return;
          }
          WebClient wc = new WebClient();
          if (Credentials != null) wc.Credentials = this.Credentials;
          // Default cache level lets the platform's normal HTTP caching rules apply to map images.
          wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Default);
          wc.DownloadDataCompleted += (s, e) =>
          {
            // Cancelled or failed downloads report no data. The error itself is not passed on.
            if (e.Cancelled || e.Error != null)
            {
              onImageDataReceived(null, -1, -1, null);
              return;
            }

            // The downloaded bytes are wrapped in a stream for the decoder, together with the size
            // and extent from the URL callback.
            onImageDataReceived(new MemoryStream(e.Result), imageWidth, imageHeight, imageExtent);
          };
          // The URL must be absolute, or the Uri constructor throws before any download starts.
          wc.DownloadDataAsync(new Uri(imageUrl, UriKind.Absolute));
        });
    }
  }
}
