using System.Runtime.Serialization;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// The locator a location column geocodes with, and the spatial reference of its results when
    /// they carry none.
    /// </summary>
    [DataContract]
    public class LocatorInfo
    {
        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public SpatialReference SpatialReference { get; set; }

        [DataMember]
        public LocatorType LocatorType { get; set; }
    }

    /// <summary>
    /// A Bing locator returns its best match first; an ArcGIS locator scores its candidates.
    /// </summary>
    public enum LocatorType
    {
        ArcGIS,
        BING
    }
}
