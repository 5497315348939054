using System.Windows;
using System.Windows.Media;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Client.Symbols
{  
  /// <summary>
  /// Base class for symbols used to draw point graphics.  A MarkerSymbol is a symbol 
  /// that positions markerTemplate symbols at a geographic location, that 
  /// graphic can consist of a path, an image, or a URI pointing to external resources. 
  /// The symbol can have styling specific to the template type chosen, including color, 
  /// border properties, etc.
  /// <seealso cref="Graphic"/>
  /// </summary>
  [KnownType(typeof(SimpleMarkerSymbol))]
  [KnownType(typeof(PictureMarkerSymbol))]
  [KnownType(typeof(TextSymbol))]
  public class MarkerSymbol : Symbol
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the MarkerSymbol class.
    /// </summary>
    public MarkerSymbol()
    { }

    #endregion Constructors

    #region Public Properties

    /// <summary>
    /// Identifies the <see cref="OffsetX"/> Dependency Property.
    /// </summary>
    public static readonly DependencyProperty OffsetXProperty = DependencyProperty.Register("OffsetX", typeof(double), typeof(MarkerSymbol), new PropertyMetadata(0.000, OnOffsetXPropertyChanged));
    /// <summary>
    /// Identifies the <see cref="OffsetY"/> Dependency Property.
    /// </summary>
    public static readonly DependencyProperty OffsetYProperty = DependencyProperty.Register("OffsetY", typeof(double), typeof(MarkerSymbol), new PropertyMetadata(0.000, OnOffsetYPropertyChanged));

    /// <summary>
    /// Gets or sets the offset x of the symbol as it is drawn.
    /// </summary>
    public virtual double OffsetX
    {
        get { return (double)GetValue(OffsetXProperty); }
        set { SetValue(OffsetXProperty, value); }
    }

    /// <summary>
    /// Raises the symbol's change notification whenever the dependency property changes, including
    /// changes from bindings and styles, not only the CLR setter.
    /// </summary>
    private static void OnOffsetXPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The property is registered on MarkerSymbol, so d is always a MarkerSymbol or a subclass
        // here.
        MarkerSymbol s = d as MarkerSymbol;
        s.OnPropertyChanged("OffsetX");
    }

    /// <summary>
    /// Gets or sets the offset y of the symbol as it is drawn.
    /// </summary>
    public virtual double OffsetY
    {
      get { return (double)GetValue(OffsetYProperty); }
      set { SetValue(OffsetYProperty, value); }
    }

    private static void OnOffsetYPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        MarkerSymbol s = d as MarkerSymbol;
        s.OnPropertyChanged("OffsetY");
    }


    #endregion Public Properties
  }

  /// <summary>
  /// TextSymbol used to draw text.
  /// </summary>
  public sealed class TextSymbol : MarkerSymbol
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the TextSymbol class. 
    /// </summary>
    public TextSymbol()
    {
      // Defaults are set as local values in the constructor, so each instance gets its own brush
      // and font family rather than sharing one metadata default.
      this.Foreground = new SolidColorBrush(Colors.Black);
      this.FontFamily = new System.Windows.Media.FontFamily("Arial");
      // The visual comes from the shared resource dictionary under the key "TextSymbol"; if that
      // entry is absent or not a ControlTemplate, the template is left null.
      ControlTemplate = ResourceData.Dictionary["TextSymbol"] as System.Windows.Controls.ControlTemplate;
    }

    #endregion Constructors

    #region Public Properties

    /// <summary>
    /// Identifies the Text Dependency Property.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextSymbol), new PropertyMetadata(OnTextPropertyChanged));
    /// <summary>
    /// Identifies the FontFamily Dependency Property.
    /// </summary>    
    public static new readonly DependencyProperty FontFamilyProperty = DependencyProperty.Register("FontFamily", typeof(System.Windows.Media.FontFamily), typeof(TextSymbol), new PropertyMetadata(OnFontFamilyPropertyChanged));
    /// <summary>
    /// Identifies the FontSize Dependency Property.
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(TextSymbol), new PropertyMetadata(10.00, OnFontSizePropertyChanged));
    /// <summary>
    /// Identifies the Foreground Dependency Property.
    /// </summary>    
    public static readonly new DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(TextSymbol), new PropertyMetadata(OnForegroundPropertyChanged));

    /// <summary>
    /// Gets or sets the text of the symbol.
    /// </summary>
    public string Text
    {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    /// <summary>
    /// Each property has its own callback so that listeners receive the exact property name.
    /// </summary>
    private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        TextSymbol s = d as TextSymbol;
        s.OnPropertyChanged("Text");
    }

    /// <summary>
    /// Gets or sets the font family of the symbol.
    /// </summary>
    public new FontFamily FontFamily
    {
        get { return (FontFamily)GetValue(FontFamilyProperty); }
        set { SetValue(FontFamilyProperty, value); }
    }

    private static void OnFontFamilyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        TextSymbol s = d as TextSymbol;
        s.OnPropertyChanged("FontFamily");
    }

    /// <summary>
    /// Gets or sets the font size of the symbol.
    /// </summary>
    public double FontSize
    {
        get { return (double)GetValue(FontSizeProperty); }
        set { SetValue(FontSizeProperty, value); }
    }

    private static void OnFontSizePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        TextSymbol s = d as TextSymbol;
        s.OnPropertyChanged("FontSize");
    }

    /// <summary>
    /// Gets or sets the color of the symbol.
    /// </summary>
    public new Brush Foreground
    {
        get { return (Brush)GetValue(ForegroundProperty); }
        set { SetValue(ForegroundProperty, value); }
    }

    private static void OnForegroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        TextSymbol s = d as TextSymbol;
        s.OnPropertyChanged("Foreground");
    }

    #endregion
  }
}
