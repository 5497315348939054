using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ESRI.ArcGIS.Client
{
  /// <summary>
  /// Represents an ObservableCollection of LayerDrawingOptions objects.
  /// </summary>
  public sealed class LayerDrawingOptionsCollection : ObservableCollection<LayerDrawingOptions>{}

  /// <summary>
  /// LayerDrawingOptions specify how a layer should be drawn.
  /// </summary>
  public class LayerDrawingOptions
  {
    /// <summary>
    /// Creates an instance of a LayerDrawingOptions class.
    /// </summary>
    public LayerDrawingOptions()
    {
        // Starts fully opaque so a new instance matches the DefaultValue of 1 declared on Opacity.
        this.Opacity = 1;
    }

    /// <summary>
    /// The opacity between 0 to 1 for the layer.
    /// </summary>
    [DefaultValue(1)]
    public double Opacity { get; set;}

    /// <summary>
    /// The id of the layer to which these drawing options will be applied.
    /// </summary>
    public int LayerID { get; set; }

    /// <summary>
    /// The renderer to use.
    /// </summary>
    public IRenderer Renderer { get; set; }

    /// <summary>
    /// Will scale the symbols with the scale of the map.
    /// </summary>
    public bool ScaleSymbols { get; set; }

    /// <summary>
    /// Indicates the layer's labels should be displayed.
    /// </summary>
    public bool ShowLabels { get;  set; }
  }
}
