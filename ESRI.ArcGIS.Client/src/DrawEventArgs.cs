using System;

namespace ESRI.ArcGIS.Client
{
  /// <summary>
  /// Represents the method that handles the SelectionCompleted event of a DrawSelection control.
  /// </summary>
  public class DrawEventArgs : EventArgs
  {
    /// <summary>
    /// Initializes a new instance of the DrawEventArgs class.
    /// </summary>
    public DrawEventArgs()
    {
    }

    /// <summary>
    /// Gets the Geometry of the SelectionCompleted event.
    /// </summary>
    public Geometry.Geometry Geometry { get; internal set; }
    /// <summary>
    /// Gets the DrawMode of the SelectionCompleted event.
    /// </summary>
    public DrawMode DrawMode { get; internal set; }
  }
}
