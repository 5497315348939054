/*
 * Data-contract enum of distance units; numeric values differ from declaration order, with Feet 3.
 */
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    [DataContract]
    public enum DistanceUnit
    {
        [EnumMember]
        Meters = 0,
        [EnumMember]
        Feet = 3,
        [EnumMember]
        Kilometers = 1,
        [EnumMember]
        Miles = 2
    }
}
