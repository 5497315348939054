/*
 * Describes one level of detail as a data contract whose level, resolution and scale map to the
 * lowercase member names given in each DataMember attribute.
 */
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Client.Services
{
    [DataContract]
    internal class LOD
    {
        [DataMember(Name = "level")]
        public int Level { get; set; }
        [DataMember(Name = "resolution")]
        public double Resolution { get; set; }
        [DataMember(Name = "scale")]
        public double Scale { get; set; }
    }
}
