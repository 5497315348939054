using System;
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
  /// An image marker symbol for use in drawing GraphicsLayers.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public sealed class PictureMarkerSymbol : MarkerSymbol, IJsonSerializable
  {

    /// <summary>
    /// Identifies the <see cref="Source"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty SourceProperty =
      DependencyProperty.Register(
      "Source",
      typeof(ImageSource),
      typeof(PictureMarkerSymbol),
      null);

    /// <summary>
    /// Identifies the <see cref="Width"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty WidthProperty =
       DependencyProperty.Register(
       "Width",
       typeof(double),
       typeof(PictureMarkerSymbol),
        new PropertyMetadata(double.NaN, null));

    /// <summary>
    /// Identifies the <see cref="Height"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty HeightProperty =
       DependencyProperty.Register(
       "Height",
       typeof(double),
       typeof(PictureMarkerSymbol), new PropertyMetadata(double.NaN, null));

    /// <summary>
    /// Identifies the <see cref="Opacity"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty OpacityProperty =
       DependencyProperty.Register(
       "Opacity",
       typeof(double),
       typeof(PictureMarkerSymbol), new PropertyMetadata(1.0, null));

    /// <summary>
    /// Identifies the <see cref="Color"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty ColorProperty =
      DependencyProperty.Register(
       "Color",
       typeof(Brush),
       typeof(PictureMarkerSymbol),
        null);

    /// <summary>
    /// Identifies the <see cref="XOffsetFromCenter"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty XOffsetFromCenterProperty =
      DependencyProperty.Register(
       "XOffsetFromCenter",
       typeof(double),
       typeof(PictureMarkerSymbol),
        new PropertyMetadata(0.0, OnXOffsetFromCenterPropertyChanged));

    private static void OnXOffsetFromCenterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // One change notification is raised for each property derived from this offset, so bindings
      // to OffsetX and RenderTransformPoint refresh as well.
      PictureMarkerSymbol symbol = d as PictureMarkerSymbol;
      symbol.OnPropertyChanged("XOffsetFromCenter");
      symbol.OnPropertyChanged("OffsetX");
      symbol.OnPropertyChanged("RenderTransformPoint");
    }

    /// <summary>
    /// Identifies the <see cref="YOffsetFromCenter"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty YOffsetFromCenterProperty =
       DependencyProperty.Register(
       "YOffsetFromCenter",
       typeof(double),
       typeof(PictureMarkerSymbol),
        new PropertyMetadata(0.0, OnYOffsetFromCenterPropertyChanged));

    private static void OnYOffsetFromCenterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      PictureMarkerSymbol symbol = d as PictureMarkerSymbol;
      symbol.OnPropertyChanged("YOffsetFromCenter");
      symbol.OnPropertyChanged("OffsetY");
      symbol.OnPropertyChanged("RenderTransformPoint");
    }

    /// <summary>
    /// Gets the distance in screen pixels from the x-origin of the Symbol to its center:
    /// half of <see cref="Width"/> plus <see cref="XOffsetFromCenter"/>. Setting it is not supported.
    /// </summary>
    /// <value>
    /// Horizontal offset.
    /// </value>
    public override double OffsetX
    {
        get
        {
            // Width defaults to NaN, so this is NaN until Width is set. For example, a width of 20
            // with an offset of 3 gives 13.
            return Width*0.5 + XOffsetFromCenter;
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Gets the distance in screen pixels from the y-origin of the Symbol to its center:
    /// half of <see cref="Height"/> plus <see cref="YOffsetFromCenter"/>. Setting it is not supported.
    /// </summary>
    /// <value>
    /// Vertical offset.
    /// </value>
    public override double OffsetY
    {
        get
        {
            return Height*0.5 + YOffsetFromCenter;
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Identifies the <see cref="Angle"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty AngleProperty =
      DependencyProperty.Register(
      "Angle",
      typeof(double),
      typeof(PictureMarkerSymbol),
       new PropertyMetadata(0.0));

    /// <summary>
    /// Identifies the <see cref="RenderTransformPoint"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty RenderTransformPointProperty =
      DependencyProperty.Register(
      "RenderTransformPoint",
      typeof(Point),
      typeof(PictureMarkerSymbol),
       null);

    /// <summary>
    /// Identifies the <see cref="SelectionColor"/> dependency property.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty SelectionColorProperty =
      DependencyProperty.Register(
      "SelectionColor",
      typeof(Brush),
      typeof(PictureMarkerSymbol),
       null);

    /// <summary>
    /// Initializes a new instance of the PictureMarkerSymbol class with its Control Template defined as a static resource.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public PictureMarkerSymbol()
      : base()
    {
      // Starts out transparent, so by the rule on Color it has no colorizing effect until an
      // opaque brush is set.
      Color = new SolidColorBrush(Colors.Transparent);
      SelectionColor = new SolidColorBrush(Colors.Cyan);
      // The template is taken from a shared resource dictionary by key. If the entry is missing or
      // is not a ControlTemplate, ControlTemplate is set to null.
      ControlTemplate = ResourceData.Dictionary["FS_PictureMarkerSymbol"] as ControlTemplate;
    }

    /// <summary>
    /// Gets or sets the image to use for the symbol.
    /// </summary>
    /// <value>
    /// Image displayed.
    /// </value>
    public ImageSource Source
    {
      get { return (ImageSource)GetValue(SourceProperty); }
      set { SetValue(SourceProperty, value); }
    }

    /// <summary>
    /// Gets or sets the width of the Image. If Double.NaN,
    /// uses the Pixel Extent.
    /// </summary>
    /// <value>
    /// Width dimension.
    /// </value>
    public double Width
    {
      get { return (double)GetValue(WidthProperty); }
      set { SetValue(WidthProperty, value); }
    }

    /// <summary>
    /// Gets or sets the height of the Image. If Double.NaN,
    /// uses the Pixel Extent.
    /// </summary>
    /// <value>
    /// Height dimension.
    /// </value>
    public double Height
    {
      get { return (double)GetValue(HeightProperty); }
      set { SetValue(HeightProperty, value); }
    }

    /// <summary>
    /// Gets or sets the opacity of the image.
    /// </summary>
    /// <value>
    /// Opacity to be displayed with.
    /// </value>
    public double Opacity
    {
      get { return (double)GetValue(OpacityProperty); }
      set { SetValue(OpacityProperty, value); }
    }

    /// <summary>
    /// Gets or sets the colorize brush. This Brush must be
    /// opaque (alpha = 255) or it produces no effect.
    /// </summary>
    /// <value>
    /// Brush to paint with.
    /// </value>
    public Brush Color
    {
      get { return (Brush)GetValue(ColorProperty); }
      set { SetValue(ColorProperty, value); }
    }

    /// <summary>
    /// Gets or sets the x offset in pixels from the center of the symbol.
    /// </summary>
    /// <value>
    /// Horizontal offset from center.
    /// </value>
    public double XOffsetFromCenter
    {
      get { return (double)GetValue(XOffsetFromCenterProperty); }
      set { SetValue(XOffsetFromCenterProperty, value); }
    }

    /// <summary>
    /// Gets or sets the y offset in pixels from the center of the symbol.
    /// </summary>
    /// <value>
    /// Vertical offset from center.
    /// </value>
    public double YOffsetFromCenter
    {
      get { return (double)GetValue(YOffsetFromCenterProperty); }
      set { SetValue(YOffsetFromCenterProperty, value); }
    }

    /// <summary>
    /// Gets or sets the angle of rotation of this symbol, in degrees.
    /// </summary>
    /// <value>
    /// Angle to rotate at.
    /// </value>
    public double Angle
    {
      get { return (double)GetValue(AngleProperty); }
      set { SetValue(AngleProperty, value); }
    }

    /// <summary>
    /// Gets the point at which to apply <see cref="Angle"/> rotations.
    /// </summary>
    /// <remarks>
    /// Given in the coordinate space of the PictureMarkerSymbol, relative to its size
    /// (0,0 is the upper-left corner of the symbol, 1,1 is the lower right).
    /// Setting it is not supported.
    /// </remarks>
    public Point RenderTransformPoint
    {
        // This is the anchor as a fraction of the size. For example, a width of 20 with an
        // XOffsetFromCenter of 0 gives an x of 0.5. With NaN or zero sizes the result is NaN or
        // infinite.
        get { return new Point(OffsetX / Width, OffsetY / Height); }
        set { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Gets or sets the color of the Collider rectangle when the Graphic this PictureMarkerSymbol is providing for is selected.
    /// </summary>
    /// <value>
    /// Brush to paint with.
    /// </value>
    public Brush SelectionColor
    {
      get { return (Brush)GetValue(SelectionColorProperty); }
      set { SetValue(SelectionColorProperty, value); }
    }

    internal string ContentType { get; set; }

    internal string ImageData {get;set;}

    internal string Url { get; set; }

    /// <summary>
    /// Gets the JSON string representing this object instance.
    /// </summary>
    /// <remarks>
    /// Called by the JSON serializer to obtain the object&#39;s serialized representation.
    /// </remarks>
    public string ToJson()
    {
      bool dataPending;
      // Only the synchronous path is used here, so the pending flag is discarded.
      return ToJsonInternal(null, out dataPending);
    }

    /// <summary>
    /// Gets the JSON string representing this object instance.
    /// </summary>
    private string ToJsonInternal(Action jsonReady, out bool dataPending)
    {
      dataPending = false;
      StringBuilder sb = new StringBuilder();
      using (StringWriter writer = new StringWriter(sb))
      using (var json = new JsonWriter(writer))
      {
        json.StartObject();
        json.WriteProperty("type", "esriPMS");

        // The url, imageData and contentType properties are written only when set, so an unset
        // field is left out of the JSON rather than written as empty.
        if (!string.IsNullOrEmpty(Url))
          json.AppendProperty("url", Url, true);

        if (!string.IsNullOrEmpty(ImageData))
          json.AppendProperty("imageData", ImageData, true);

        if (!string.IsNullOrEmpty(ContentType))
          json.AppendProperty("contentType", ContentType, true);

        // The symbol measures in screen pixels, while the JSON carries sizes and offsets in
        // points.
        json.AppendProperty("width", ArcGISJsonWriter.FromPixelsToPoints(Width), true);
        json.AppendProperty("height", ArcGISJsonWriter.FromPixelsToPoints(Height), true);
        // The angle and the x offset are negated back, as they were when read, while the y offset
        // keeps its sign.
        json.AppendProperty("angle", -Angle, true);
        json.AppendProperty("xoffset", -ArcGISJsonWriter.FromPixelsToPoints(XOffsetFromCenter), true);
        json.AppendProperty("yoffset", ArcGISJsonWriter.FromPixelsToPoints(YOffsetFromCenter), true);

        json.EndObject();
      }
      return sb.ToString();
    }
  }
}
