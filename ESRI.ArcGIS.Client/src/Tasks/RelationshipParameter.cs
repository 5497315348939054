using System.Collections.Generic;
using System.ComponentModel;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// The input which defines the arguments for finding features related to a feature in a relationship table on another layer.
  /// </summary>
  public sealed class RelationshipParameter
  {
    /// <summary>
    /// Constructs a new <c>RelationshipParameter</c> instance.
    /// </summary>
    public RelationshipParameter()
    {
      // Geometry is returned by default; Z and M values are left off and MaxAllowableOffset is 0
      // unless set.
      ReturnGeometry = true;
    }

    /// <summary>
    /// Gets or sets the object ids of the features whose related features are to be found on another layer.
    /// </summary>
    [TypeConverter(typeof(StringToInt32ArrayConverter))]
    public IEnumerable<int> ObjectIds { get; set; }

    /// <summary>
    /// Gets or sets the relationship id to use to find features on another layer.
    /// </summary>
    public int RelationshipId { get; set; }

    /// <summary>
    /// Gets or sets a string array specifying which fields should be contained in the query feature set.
    /// </summary>
    /// <value>OutFields are the fields in your query that you would like returned in the features specified by the results.</value>
    [TypeConverter(typeof(StringToStringArrayConverter))]
    public IEnumerable<string> OutFields {get; set;}

    /// <summary>
    /// Gets or sets an sql statement to filter and refine the search results.
    /// </summary>
    public string DefinitionExpression { get; set; }

    /// <summary>
    /// Gets or sets a property indicating whether or not to return the geometry of the queried features.
    /// </summary>
    public bool ReturnGeometry { get; set; }

    /// <summary>
    /// Gets or sets a property indicating whether or not to return the Z-values for the returned geometries.
    /// </summary>
    public bool ReturnZ { get; set; }

    /// <summary>
    /// Gets or sets a property indicating whether or not to return the M-values for the returned geometries.
    /// </summary>
    public bool ReturnM { get; set; }

    /// <summary>
    /// Gets or sets a property indicating the maximum allowable offset to return while generalizing geometries.
    /// </summary>
    public double MaxAllowableOffset { get; set; }

    /// <summary>
    /// Gets or sets a property indicating the spatial reference of the returned geometries.
    /// </summary>
    public SpatialReference OutSpatialReference { get; set; }
  }
}
