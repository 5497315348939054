using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// The reply of a geoprocessing result image request: {"paramName":..., "value":{"mapImage":{...}}}.
    /// </summary>
    [DataContract]
    internal class GPResultImageResponse
    {
        [DataMember(Name = "paramName")]
        public string paramName { get; set; }

        [DataMember(Name = "value")]
        public GPResultImageValue value { get; set; }
    }

    /// <summary>
    /// The value of a geoprocessing result image: the map image the service drew.
    /// </summary>
    [DataContract]
    internal class GPResultImageValue
    {
        [DataMember(Name = "mapImage")]
        public MapImage mapImage { get; set; }
    }
}
