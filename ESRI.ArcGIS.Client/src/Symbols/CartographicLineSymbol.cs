using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Symbols
{
  /// <summary>
  /// Represents a cartographic line symbol.
  /// </summary>
  public class CartographicLineSymbol : LineSymbol
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="CartographicLineSymbol"/> class.
    /// </summary>
    /// <remarks>Default values are Flat for the line caps, Bevel for line join,
    /// and 1 for miter limit.</remarks>
    public CartographicLineSymbol()
    {
      // The other defaults come from property metadata: Flat caps, a Bevel join, a miter limit of
      // 1, a dash offset of 0 and a null DashArray.
      ControlTemplate = ResourceData.Dictionary["CartographicLineSymbol"] as ControlTemplate;
    }


    #region DashArray

    /// <summary>
    /// Gets or sets the collection of values corresponding to the lengths of the dashes and spaces in the dash pattern.
    /// </summary>
    /// <remarks>The values are expressed in units relative to the thickness of the stroke.  The default value is null.
    /// See <see cref="System.Windows.Media.DashStyle"/> for details.
    /// </remarks>
    public DoubleCollection DashArray
    {
      get { return (DoubleCollection)GetValue(DashArrayProperty); }
      set { SetValue(DashArrayProperty, value); }
    }

    /// <summary>
    /// The <see cref="DependencyProperty"/> object that
    /// represents the object that backs the
    /// DashArray property.
    /// </summary>
    public static readonly DependencyProperty DashArrayProperty =
        DependencyProperty.Register("DashArray", typeof(DoubleCollection), typeof(CartographicLineSymbol), new PropertyMetadata(OnDashArrayPropertyChanged));

    /// <summary>
    /// Every handler in this class only forwards a change notification; the template is expected to
    /// bind to these properties for drawing.
    /// </summary>
    private static void OnDashArrayPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      CartographicLineSymbol lineSymbol = d as CartographicLineSymbol;
      lineSymbol.OnPropertyChanged("DashArray");
    }
    #endregion

    #region DashCap

    /// <summary>
    /// Gets or sets the <see cref="T:System.Windows.Media.PenLineCap"/> option for the ends of the dashes in a dashed line.
    /// </summary>
    /// <remarks>Default value is Flat.  Also see the <see cref="StartLineCap"/> and <see cref="EndLineCap"/> properties.
    /// Only used when the <see cref="DashArray"/> property has been specified.
    /// </remarks>
    public PenLineCap DashCap
    {
      get { return (PenLineCap)GetValue(DashCapProperty); }
      set { SetValue(DashCapProperty, value); }
    }

    /// <summary>
    /// The <see cref="DependencyProperty"/> object that
    /// represents the object that backs the
    /// DashCap property.
    /// </summary>
    public static readonly DependencyProperty DashCapProperty =
        DependencyProperty.Register("DashCap", typeof(PenLineCap), typeof(CartographicLineSymbol), new PropertyMetadata(PenLineCap.Flat, OnDashCapPropertyChanged));

    private static void OnDashCapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      CartographicLineSymbol lineSymbol = d as CartographicLineSymbol;
      lineSymbol.OnPropertyChanged("DashCap");
    }

    #endregion

    #region DashOffset

    /// <summary>
    /// Gets or sets the distance within the dash pattern where a dash begins.
    /// </summary>
    /// <remarks>
    /// This value is specified in units of relative to the thickness of the stroke.
    /// </remarks>
    public double DashOffset
    {
      get { return (double)GetValue(DashOffsetProperty); }
      set { SetValue(DashOffsetProperty, value); }
    }

    /// <summary>
    /// The <see cref="DependencyProperty"/> object that
    /// represents the object that backs the
    /// DashOffset property.
    /// </summary>
    public static readonly DependencyProperty DashOffsetProperty =
        DependencyProperty.Register("DashOffset", typeof(double), typeof(CartographicLineSymbol), new PropertyMetadata(0.0, OnDashOffsetPropertyChanged));

    private static void OnDashOffsetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      CartographicLineSymbol lineSymbol = d as CartographicLineSymbol;
      lineSymbol.OnPropertyChanged("DashOffset");
    }

    #endregion

    #region StartLineCap

    /// <summary>
    /// Gets or sets a <see cref="PenLineCap"/> enumeration value that specifies the shape at the beginning of a line.
    /// </summary>
    /// <remarks>Default value is Flat.  Also see the <see cref="DashCap"/> and <see cref="EndLineCap"/> properties.</remarks>
    public PenLineCap StartLineCap
    {
      get { return (PenLineCap)GetValue(StartLineCapProperty); }
      set { SetValue(StartLineCapProperty, value); }
    }

    /// <summary>
    /// The <see cref="DependencyProperty"/> object that
    /// represents the object that backs the
    /// StartLineCap property.
    /// </summary>
    public static readonly DependencyProperty StartLineCapProperty =
        DependencyProperty.Register("StartLineCap", typeof(PenLineCap), typeof(CartographicLineSymbol), new PropertyMetadata(PenLineCap.Flat, OnStartLineCapPropertyChanged));

    private static void OnStartLineCapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      CartographicLineSymbol lineSymbol = d as CartographicLineSymbol;
      lineSymbol.OnPropertyChanged("StartLineCap");
    }

    #endregion

    #region EndLineCap

    /// <summary>
    /// Gets or sets the <see cref="PenLineCap"/> enumeration that specifies the shape at the end of a line.
    /// </summary>
    /// <remarks>Default value is Flat.  Also see the <see cref="DashCap"/> and <see cref="StartLineCap"/> properties.</remarks>
    public PenLineCap EndLineCap
    {
      get { return (PenLineCap)GetValue(EndLineCapProperty); }
      set { SetValue(EndLineCapProperty, value); }
    }

    /// <summary>
    /// The <see cref="DependencyProperty"/> object that
    /// represents the object that backs the
    /// EndLineCap property.
    /// </summary>
    public static readonly DependencyProperty EndLineCapProperty =
        DependencyProperty.Register("EndLineCap", typeof(PenLineCap), typeof(CartographicLineSymbol), new PropertyMetadata(PenLineCap.Flat, OnEndLineCapPropertyChanged));

    private static void OnEndLineCapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      CartographicLineSymbol lineSymbol = d as CartographicLineSymbol;
      lineSymbol.OnPropertyChanged("EndLineCap");
    }
    #endregion

    #region LineJoin

    /// <summary>
    /// Gets or sets a enumeration value that specifies the type of join that is used at the vertices of the poly-lines 
    /// or at the corners of a line geometry.
    /// </summary>
    /// <remarks>Default value is Bevel.  Note that in some cases a <see cref="LineJoin"/> of MiterJoin will be converted
    /// to a BevelJoin.</remarks>
    public PenLineJoin LineJoin
    {
      get { return (PenLineJoin)GetValue(LineJoinProperty); }
      set { SetValue(LineJoinProperty, value); }
    }

    /// <summary>
    /// The <see cref="DependencyProperty"/> object that
    /// represents the object that backs the
    /// LineJoin property.
    /// </summary>
    public static readonly DependencyProperty LineJoinProperty =
        DependencyProperty.Register("LineJoin", typeof(PenLineJoin), typeof(CartographicLineSymbol), new PropertyMetadata(PenLineJoin.Bevel, OnLineJoinPropertyChanged));

    private static void OnLineJoinPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      CartographicLineSymbol lineSymbol = d as CartographicLineSymbol;
      lineSymbol.OnPropertyChanged("LineJoin");
    }
    #endregion

    #region MiterLimit

    /// <summary>
    /// Gets or sets the limit on the ratio of the miter length to half the wide of a <see cref="LineSymbol"/> object.
    /// </summary>
    /// <remarks>Default value is 1.  Also see the <see cref="LineSymbol.Width"/> and <see cref="LineJoin"/> properties.</remarks>
    public double MiterLimit
    {
      get { return (double)GetValue(MiterLimitProperty); }
      set { SetValue(MiterLimitProperty, value); }
    }

    /// <summary>
    /// The <see cref="DependencyProperty"/> object that
    /// represents the object that backs the
    /// MiterLimit property.
    /// </summary>
    public static readonly DependencyProperty MiterLimitProperty =
        DependencyProperty.Register("MiterLimit", typeof(double), typeof(CartographicLineSymbol), new PropertyMetadata(1.0, OnMiterLimitPropertyChanged));


    private static void OnMiterLimitPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      CartographicLineSymbol lineSymbol = d as CartographicLineSymbol;
      lineSymbol.OnPropertyChanged("MiterLimit");
    }

    #endregion



  }
}
