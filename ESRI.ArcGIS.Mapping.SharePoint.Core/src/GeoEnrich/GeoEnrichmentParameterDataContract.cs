using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Mapping.Core.GeoEnrich
{
    /// <summary>
    /// The enrichment a list is set up with, as JSON in its DataEnrichParameter folder property:
    /// the service, the data collections and variables to add, and the buffer around each place.
    /// </summary>
    [DataContract]
    public class GeoEnrichmentParameterDataContract
    {
        [DataMember]
        public string GeoEnrichServerUrl { get; set; }

        /// <summary>
        /// The country whose data is used, e.g. "US"; null has it found from the first place.
        /// </summary>
        [DataMember]
        public string SourceCountry { get; set; }

        [DataMember]
        public List<string> DataPacks { get; set; }

        [DataMember]
        public List<PackVariable> Variables { get; set; }

        /// <summary>
        /// The buffer distance, or the drive time, in Unit.
        /// </summary>
        [DataMember]
        public double Radii { get; set; }

        /// <summary>
        /// e.g. "esriMiles", or a drive time unit such as "esriDriveTimeUnitsMinutes".
        /// </summary>
        [DataMember]
        public string Unit { get; set; }
    }

    /// <summary>
    /// A variable of a data collection (Id, as the service names it) and the column it fills
    /// (Alias) with its type name, e.g. "esriFieldTypeDouble".
    /// </summary>
    [DataContract]
    public class PackVariable
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Alias { get; set; }

        [DataMember]
        public string Type { get; set; }
    }
}
