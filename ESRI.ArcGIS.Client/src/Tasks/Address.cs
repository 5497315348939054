using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Results returned by a request to reverse lookup an address and retrieve
  /// information about it.
  /// </summary>
  public class Address
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="Address"/> class.
    /// </summary>
    /// <param name="location">The address being located.</param>
    /// <param name="attributes">The attributes for the address location.</param>
    public Address(MapPoint location, Dictionary<string, object> attributes)
    {
      Location = location;
      // A null attribute map is replaced by an empty one, so Attributes is never null.
      Attributes = attributes ?? new Dictionary<string,object>();
    }

    /// <summary>
    /// Gets a collection of attributes for this address.
    /// </summary>
    public Dictionary<string, object> Attributes
    {
      get;
      private set;
    }

    /// <summary>
    /// Gets the address being located.
    /// </summary>
    public MapPoint Location
    {
      get;
      private set;
    }
  }
}
