using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ESRI.ArcGIS.Client.Geometry;
using System.IO;

namespace ESRI.ArcGIS.Client
{
  /// <summary>
  /// DynamicLayer is the base class for map layers that retrieve
  /// map images dynamically.
  /// </summary>
  public abstract class DynamicLayer : Layer
  {
    /// <summary>The completion callback for generating an image for the defined extent, width, and height.</summary>
    /// <param name="image">The image.</param>
    /// <param name="extent">The image extent.</param>
    /// <param name="width">Image width in pixels.</param>
    /// <param name="height">Image height in pixels.</param>
    public delegate void OnImageComplete(ImageSource image, int width, int height, Envelope extent);

    /// <summary>The completion callback for generating an image for the defined extent, width, and height.</summary>
    /// <param name="imageData">The image stream.</param>
    /// <param name="imageWidth">The width of the image in the imageData stream.</param>
    /// <param name="imageHeight">The height of the image in the imageData stream.</param>
    /// <param name="imageExtent">The extent of the image in the imageData stream.</param>
    internal delegate void OnImageDataReceived(Stream imageData, int imageWidth, int imageHeight, Envelope imageExtent);

    /// <summary>
    /// Retrieves the source for the DynamicLayer.
    /// </summary>
    /// <param name="extent">The requested image extent.</param>
    /// <param name="width">The requested image width in pixels.</param>
    /// <param name="height">The requested image height in pixels.</param>
    /// <param name="onComplete">Callback routine providing the resulting image.</param>
    protected abstract void GetSource(Envelope extent, int width, int height, OnImageComplete onComplete);

    /// <summary>
    /// Stamp of the latest request. Cancel and each Draw bump it, so callbacks carrying an older
    /// stamp are discarded.
    /// </summary>
    private int requestID;

    /// <summary>
    /// Initializes a new instance of the DynamicLayer class.
    /// </summary>
    public DynamicLayer() : base()
    {
      // Weight this layer's progress carries in the map's overall progress report.
      progressWeight = 1.0;
    }

    /// <summary>
    /// Re-draws the layer.
    /// </summary>
    public void Refresh()
    {
      OnLayerChanged();
    }

    /// <summary>
    /// Detaches every image's handlers and source before the layer moves to another map, so pending
    /// downloads no longer reach this layer's images.
    /// </summary>
    protected override void OnMapChanged(Map oldValue, Map newValue)
    {
      foreach (var child in this.Canvas.Children)
        UnhookImageHandlers(child as Image); 
      base.OnMapChanged(oldValue, newValue);
    }

    protected override void Cancel()
    {
      base.Cancel();
      // Bumping the stamp after the base cancel makes any callback still in flight fail its id
      // check and be dropped.
      requestID++;
    }

    internal override void Draw(Envelope extent, double resolution, MapPoint canvasOrigin, bool useTransitions, bool isContinuous)
    {
      // Without an extent or while hidden nothing is requested, and progress is never reset to 0.
      if (extent == null || !Visible)
        return;

      // Pixel size is the extent in map units divided by units per pixel, e.g. 1000 wide at 2.5
      // per pixel gives 400 pixels.
      var width = (int)Math.Round(extent.Width / resolution);
      var height = (int)Math.Round(extent.Height / resolution);

      OnProgress(0);

      // The id is taken when the request is made, so a completion from an older request fails
      // the id check.
      int id = ++requestID;
      GetSource(extent, width, height, 
        (image, w, h, env) => getSourceComplete(image, w, h, env, useTransitions, id));
    }

    private void getSourceComplete(ImageSource source, int width, int height, Envelope extent, bool useTransitions, int id)
    {
      // A completion from a superseded request is ignored and leaves the current images as they
      // are.
      if (id != requestID)
      {
        return; // should not happen, since a new request should have cancelled outstanding tile downloads.
      }

      // A failed or empty result clears the canvas and reports 100 so the map's progress does not
      // stall.
      if (source == null || extent == null)
      {
        foreach (var child in this.Canvas.Children)
          UnhookImageHandlers(child as Image);

        Canvas.Children.Clear();
        OnProgress(100);
        return;
      }

      Image img = new Image()
      {
        IsHitTestVisible = false,
        Opacity = 1.0,
        DataContext = useTransitions // store animate or not.
      };  
      LayerCanvas.SetExtent(img, extent);
      
      img.ImageFailed += (s, e) => img_ImageFailed(s, e);
      img.Stretch = Stretch.Fill;

      // Only a BitmapImage with a non-empty UriSource counts as a download. Stream-backed images
      // are shown at once.
      bool isDownload = (source is BitmapImage && 
                        (source as BitmapImage).UriSource != null && 
                        !string.IsNullOrEmpty((source as BitmapImage).UriSource.OriginalString));
      bool isDownloading = true;
      if (isDownload) isDownloading = (source as BitmapImage).IsDownloading;
      else isDownloading = false;

      if (isDownload && isDownloading)
      {
        // The handler is declared before it is assigned so the lambda can pass itself along and be
        // removed later.
        EventHandler<DownloadProgressEventArgs> onProgressEventHandler = null;
        onProgressEventHandler = (sender, e) =>
        {
          bitmap_DownloadProgress(sender, e, img, onProgressEventHandler, id);
        };

        (source as BitmapImage).DownloadProgress += onProgressEventHandler;
      }

      img.Source = source;

      // The new image joins the canvas next to the old ones. The old ones are removed only in
      // showImage, so the view stays filled while the new image loads.
      Canvas.Children.Add(img);

      if (!isDownload || !isDownloading)
      {
        showImage(img);
        OnProgress(100);
      }
    }

    private void bitmap_DownloadProgress(object sender, DownloadProgressEventArgs e, Image img, EventHandler<DownloadProgressEventArgs> onProgressEventHandler, int id)
    {
      // A newer request has started, so this image is detached and taken off the canvas, not
      // shown.
      if (id != requestID)
      {
        UnhookImageHandlers(img, onProgressEventHandler);
        if (img.Parent != null) (img.Parent as Panel).Children.Remove(img);
        return;
      }
      string url = (sender as BitmapImage).UriSource.OriginalString;
      if (url == null)
      {
        return;
      }
      // At 100 percent the handler unhooks itself before the image is shown, so it runs at most
      // once for completion.
      if (e.Progress == 100)
      {
        (sender as BitmapImage).DownloadProgress -= onProgressEventHandler;
        showImage(img);
      }
      OnProgress(e.Progress);
    }

    /// <summary>Unhook event handlers that might not be collected by garbage collection, e.g. to prevent memory leaks.</summary>
    private void UnhookImageHandlers(Image img, EventHandler<DownloadProgressEventArgs> onProgressEventHandler = null)
    {
      // Children that are not Images come in as null and are skipped.
      if (img == null) return;
      // Remove downloader resource.
      if (onProgressEventHandler != null && img.Source is BitmapImage)
        (img.Source as BitmapImage).DownloadProgress -= onProgressEventHandler;
      img.ImageFailed -= img_ImageFailed;
      // Clearing UriSource and Source drops the image's link to its downloaded bitmap.
      if (img.Source is BitmapImage)
        (img.Source as BitmapImage).UriSource = null;
      img.Source = null;
    }

    private void showImage(Image img)
    {
      // Index i only advances past the new image. Every other child is removed, so index i always
      // points at the next child to look at.
      int i = 0;
      // WORKAROUND: Silverlight 4 nested visibility bug.  Occurs on the MapTip.
      for (var z = Canvas.Children.Count - 1; z >= 0; z--) // Need the count go from the end since we are removing items
      {
        var child = Canvas.Children[i] as FrameworkElement;
        if (img == child)
          i++;  // skip this element as this is the new image we are adding.
        else
        {
          UnhookImageHandlers(child as Image);
          if (child.Parent != null)
            (child.Parent as Panel).Children.Remove(child); // Need to manually remove all other objects
        }
      }
      
      img.Opacity = 1.0; // WORKAROUND: Silverlight 4 nested visibility bug.  To test, remove.
      // DataContext is always set to a bool in getSourceComplete, so this cast assumes the image
      // came from there.
      bool transitions = (bool)img.DataContext;
      if (transitions)
      {
        Storyboard storyboard = new Storyboard();
        DoubleAnimation da = new DoubleAnimation();
        // Opacity was set to 1.0 just above, so this animation runs from 1.0 to 1.0.
        da.From = img.Opacity;
        da.To = 1.0;
        da.Duration = TimeSpan.FromSeconds(0.5);
        Storyboard.SetTargetProperty(da, new PropertyPath("Opacity"));
        storyboard.Children.Add(da);
        Storyboard.SetTarget(da, img);
        storyboard.Begin();
      }
      else
      {
        img.Opacity = 1.0;
      }
    }

    private void img_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
      // Handlers are detached before the URL is read for the log, so the source is already null
      // and an empty string is logged.
      UnhookImageHandlers(sender as Image);
      Log.Write(
        string.Format(Properties.Resources.DynamicLayer_ImageLoadFailed,
        ((sender is Image) && (sender as Image).Source != null && (sender as Image).Source is BitmapImage && ((sender as Image).Source as BitmapImage).UriSource != null) ? ((sender as Image).Source as BitmapImage).UriSource.OriginalString : ""));
      // Reporting 100 on failure keeps the progress display from waiting on an image that will
      // never load.
      OnProgress(100);
    }

    /// <summary>
    /// Method called by DynamicMapLayer subclasses to report
    /// fetch/refresh progress.
    /// </summary>
    /// <param name="progress">Progress in percent (mandatory).</param>
    protected void OnProgress(int progress)
    {
      base.OnProgress(progress);
    }
  }
}
