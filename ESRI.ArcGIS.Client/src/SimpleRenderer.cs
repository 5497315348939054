using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;


namespace ESRI.ArcGIS.Client
{
  /// <summary>
  /// Defines a symbol renderer that draws all features using a single symbol.
  /// </summary>
  [ContentProperty("Symbol")]
  public sealed class SimpleRenderer : DependencyObject, IRenderer, INotifyPropertyChanged, ILegendSupport, IJsonSerializable
  {
    /// <summary>
    /// Gets or sets the symbol.
    /// </summary>
    /// <value>The symbol.</value>
    public Symbol Symbol
    {
      get { return symbol; }
      set
      {
        // Only a real change swaps handlers, so assigning the same symbol again neither subscribes
        // twice nor raises events.
        if (symbol != value)
        {
          // Unhook the old symbol first, so its later changes no longer raise LegendChanged here
          // and this renderer does not keep it alive.
          if (symbol != null)
            symbol.PropertyChanged -= Symbol_PropertyChanged;
          symbol = value;
                    // A null symbol is allowed; it is simply not subscribed.
                    if (symbol != null)
                        symbol.PropertyChanged += Symbol_PropertyChanged;
          OnPropertyChanged("Symbol");
        }
      }
    }
    private Symbol symbol;

    /// <summary>
    /// Gets or sets the label to use for the legend.
    /// </summary>
    public string Label
    {
      get { return _label; }
      set
      {
        if (_label != value)
        {
          _label = value;
          OnPropertyChanged("Label");
        }
      }
    }
    private string _label;

    /// <summary>
    /// Gets or sets the descriptive text to use for the legend.
    /// </summary>
    public string Description
    {
      get { return _description; }
      set
      {
        if (_description != value)
        {
          _description = value;
          OnPropertyChanged("Description");
        }
      }
    }
    private string _description;

    /// <summary>
    /// Indicates that a property has changed.  See <see cref="INotifyPropertyChanged"/>.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Every property change also raises LegendChanged, since the label, description and symbol all
    /// appear in the legend.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      OnLegendChanged();
    }

    /// <summary>
    /// Gets the <see cref="Symbol"/> that should be used when drawing the specified feature,
    /// as required for the <see cref="IRenderer"/> interface.
    /// </summary>
    /// <param name="graphic">The feature that is about to be drawn.</param>
    /// <returns>The <see cref="Symbol"/></returns>
    public Symbol GetSymbol(Graphic graphic)
    {
      // The graphic is ignored: every feature gets the same symbol, or null if none is set.
      return symbol;
    }

    /// <summary>
    /// Queries <see cref="LayerLegendInfo"/> instances for drawing a layer's legend.
    /// </summary>
    /// <param name="callback">The method to call with the results</param>
    /// <param name="errorCallback">The method to call when the query fails</param>
    public void QueryLegendInfos(
      System.Action<LayerLegendInfo> callback,
      System.Action<System.Exception> errorCallback)
    {
      // The callback runs only after the symbol is ready for the legend swatch, so the legend
      // never shows a blank entry.
      WaitSymbols waitSymbols = new WaitSymbols();
      var legendItemInfo = new LegendItemInfo { Label = _label, Description = _description };
      waitSymbols.Add(legendItemInfo, Symbol);
      var legendItemInfos = new[] { legendItemInfo };
      var layerLegendInfo = new LayerLegendInfo { LegendItemInfos = legendItemInfos };
      // The callback may be null; errorCallback is never used here.
      waitSymbols.Wait(() => { if (callback != null) { callback(layerLegendInfo); } });
    }

    /// <summary>
    /// Indicates that something changed that might affect the legend.  See <see cref="ILegendSupport"/>.
    /// </summary>
    public event System.EventHandler<System.EventArgs> LegendChanged;
    private void OnLegendChanged()
    {
      if (LegendChanged != null)
        LegendChanged(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Changes inside the symbol, such as its color, change the legend without changing this
    /// property, so only LegendChanged is raised.
    /// </summary>
    private void Symbol_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      OnLegendChanged();
    }

    #region IJsonSerializable

    /// <summary>
    /// Represents this instance as a string in Json format.
    /// </summary>
    /// <returns>A <see cref="System.String"/> that represents this instance in Json format</returns>
    public string ToJson()
    {
        bool dataPending;
        // Passing null for the ready callback means the result may be returned while symbol data
        // is still pending; that flag is thrown away here.
        return ToJsonInternal(null, out dataPending);
    }

    private string ToJsonInternal(System.Action jsonReady, out bool dataPending)
    {
        dataPending = false;
        var sb = new StringBuilder();
        using (var sw = new JsonWriter(new StringWriter(sb)))
        {
            sw.StartObject();
            sw.WriteProperty("type", "simple");

            // Symbol
            string symbol = this.Symbol.SerializeToJson(jsonReady, out dataPending);
            // An empty symbol string leaves out the "symbol" key completely instead of writing an
            // empty value.
            if (!string.IsNullOrEmpty(symbol))
            {
                // The symbol string is already JSON, so it is written as a raw value, not as a
                // quoted string.
                sw.StartAppendProperty("symbol");
                sw.WriteJsonValue(symbol);
            }

            // Label
            sw.AppendProperty("label", this.Label, true);

            // Description
            sw.AppendProperty("description", this.Description, true);

            sw.EndObject();
        }
        return sb.ToString();
    }

    #endregion
  }
}
