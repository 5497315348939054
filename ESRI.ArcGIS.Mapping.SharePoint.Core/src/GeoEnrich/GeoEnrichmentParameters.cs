using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Mapping.Core.GeoEnrich
{
    /// <summary>
    /// One enrichment request: the places (Features) and what to add to them.
    /// </summary>
    public class GeoEnrichmentParameters
    {
        public GeoEnrichmentParameters()
        {
            EnrichmentPacks = new List<string>();
            EnrichmentAttributes = new List<EnrichmentAttribute>();
        }

        /// <summary>
        /// The data collections, e.g. "KeyGlobalFacts".
        /// </summary>
        public List<string> EnrichmentPacks { get; private set; }

        /// <summary>
        /// Single variables to add besides the collections.
        /// </summary>
        public List<EnrichmentAttribute> EnrichmentAttributes { get; private set; }

        public BufferedStudyArea StudyAreaOptions { get; set; }

        public Feature[] Features { get; set; }

        public SpatialReference InSR { get; set; }

        public SpatialReference OutSR { get; set; }

        /// <summary>
        /// A JSON object choosing the data, e.g. {"sourceCountry":"US"}.
        /// </summary>
        public string UseData { get; set; }
    }

    public enum BufferType
    {
        Distance,
        DriveTime
    }

    /// <summary>
    /// The area around each place that is enriched: a ring of the radius, or the reach of the
    /// drive time, in units such as "esriMiles".
    /// </summary>
    public class BufferedStudyArea
    {
        public BufferedStudyArea(double radius, BufferType bufferType, string units)
        {
            Radius = radius;
            BufferType = bufferType;
            Units = units;
        }

        public double Radius { get; private set; }

        public BufferType BufferType { get; private set; }

        public string Units { get; private set; }
    }

    /// <summary>
    /// A variable to add, by its service name (Id); its value comes back under Alias when one is
    /// given, else under Id.
    /// </summary>
    public class EnrichmentAttribute
    {
        public EnrichmentAttribute(string id, string alias, string type)
        {
            Id = id;
            Alias = alias;
            Type = type;
        }

        public string Id { get; private set; }

        public string Alias { get; private set; }

        public string Type { get; private set; }
    }

    /// <summary>
    /// A place and its attributes.
    /// </summary>
    public class Feature
    {
        public Geometry Geometry { get; set; }

        public IDictionary<string, object> Attributes { get; set; }
    }
}
