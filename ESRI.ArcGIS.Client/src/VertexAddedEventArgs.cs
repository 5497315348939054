using System;

using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
  /// <summary>
  /// Represents the method that handles the VertexAdded event of a Draw or Edit control.
  /// </summary>
  public class VertexAddedEventArgs : EventArgs
  {
    /// <summary>
    /// Initializes a new instance of the VertexAddedEventArgs class.
    /// </summary>
    public VertexAddedEventArgs()
    {
    }

    /// <summary>
    /// Gets the Vertex of the VertexAdded event.
    /// </summary>
    public MapPoint Vertex { get; internal set; }
    /// <summary>
    /// Gets the DrawMode of the VertexAdded event.
    /// </summary>
    public DrawMode DrawMode { get; internal set; }
  }
}
