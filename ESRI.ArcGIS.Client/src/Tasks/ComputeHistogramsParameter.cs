using System.Windows;

namespace  ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// The ComputeHistogramsParameter class represents query parameters retrieving 
  /// histogram information from an <see cref="ImageServiceLayer">ImageServiceLayer's</see> ImageService.
  /// </summary>
  /// <seealso cref="ImageServiceLayer.Histograms"/>
  /// <seealso cref="ImageServiceLayer.GetHistogramsAsync(ComputeHistogramsParameter,object)"/>
  /// <seealso cref="ImageServiceLayer.HistogramsCompleted"/>
  /// <seealso cref="ImageService.ComputeHistogramsAsync(ComputeHistogramsParameter, object)"/>
  /// <seealso cref="ImageService.ComputeHistogramsCompleted"/>
  public sealed class ComputeHistogramsParameter
  {
    /// <summary>
    /// Initializes a new instance of the ComputeHistogramsParameter class.
    /// </summary>
    public ComputeHistogramsParameter()
    { }

    /// <summary>
    /// Gets or sets the <see cref="MosaicRule"/> of the operation.  If the 
    /// <see cref="ImageServiceLayer">ImageServiceLayer</see> MosaicRule is 
    /// specified, it is used in place of the ImageService's MosaicRule.
    /// </summary>
    public MosaicRule MosaicRule { get; set; }
    /// <summary>
    /// Gets or sets the <see cref="RenderingRule"/> of the operation.  If the 
    /// <see cref="ImageServiceLayer">ImageServiceLayer</see> RenderingRule is 
    /// specified, it is used in place of the ImageService's RenderingRule.
    /// </summary>
    public RenderingRule RenderingRule { get; set; }
    /// <summary>
    /// Gets or sets the pixel size of the display evnironment. 
    /// </summary>
    public Size PixelSize { get; set; }
  }
}
