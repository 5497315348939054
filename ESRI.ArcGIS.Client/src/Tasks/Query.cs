using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Query parameter to use when making a <see cref="QueryTask"/>.
    /// </summary>	

	[DataContract(Name = "Query", Namespace = "")]
    public class Query
    {
        /// <summary>
        /// OutFields starts as an empty instance, while the three list properties below are created
        /// on first read.
        /// </summary>
        private OutFields outFields = new OutFields();
        private IList<OrderByField> orderbyFields;
        private IList<string> groupByFieldsForStatistics;
        private IList<OutStatistic> outStaticstics;

        public Query()
        {
            // By default the spatial relationship is intersects.
            this.SpatialRelationship = SpatialRelationship.esriSpatialRelIntersects;
        }

        public SpatialReference OutSpatialReference { get; set; }
        public bool ReturnGeometry { get; set; }
        public bool ReturnZ { get; set; }
        public bool ReturnM { get; set; }
        public bool ReturnIdsOnly { get; set; }
        public TimeExtent TimeExtent { get; set; }
        public SpatialRelationship SpatialRelationship { get; set; }
        public string RelationParameter { get; set; }
        public double MaxAllowableOffset { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Only Geometry, Where, OutFields and ObjectIDs are marked for data-contract
        /// serialization. The other settings are not part of that contract.
        /// </summary>
        [DataMember]
        public Geometry.Geometry Geometry { get; set; }
        [DataMember]
        public string Where { get; set; }
        [DataMember]
        public OutFields OutFields
        {
            get { return outFields; }
            set { outFields = value; }
        }
        [DataMember]
        [TypeConverter(typeof(StringToInt32ArrayConverter))]
        public int[] ObjectIDs { get; set; }
        public LayerSource Source { get; set; }
        public string GdbVersion { get; set; }
        public TimeOption TimeOption { get; set; }
        
        /// <summary>
        /// A collection of <see cref="OrderByField"/>s.
        /// </summary>
        public IList<OrderByField> OrderByFields
        {
            // Reading the property never returns null. A null assigned earlier is replaced with an
            // empty list on the next read.
            get
            {
                if (orderbyFields == null)
                {
                    orderbyFields = new List<OrderByField>();
                }
                return orderbyFields;
            }
            set
            {
                // Assigning the same reference is a no-op.
                if (orderbyFields == value)
                    return;
                orderbyFields = value;
            }
        }

        /// <summary>
        /// A collection of fields, for use when outStatisticsFieldName is specified. If outStatistic is
        /// specified, you can group the outputs based on these fields. For example, you can group a list
        /// of features based on land use type and find the sum of population in each land use category.
        /// </summary>
        public IList<string> GroupByFieldsForStatistics
        {
            get
            {
                if (groupByFieldsForStatistics == null)
                {
                    groupByFieldsForStatistics = new List<string>();
                }
                return groupByFieldsForStatistics;
            }
            set
            {
                if (groupByFieldsForStatistics == value)
                    return;
                groupByFieldsForStatistics = value;
            }
        }

        /// <summary>
        /// A collection of <see cref="OutStatistic"/>s; each OutStatistic describes a
        /// statistic definition.<br />
        /// If outStatistics is defined, it overrides the outFields parameter. outFields will not be
        /// returned even if it’s specified, as long as its listed as a field to return in outStatistics
        /// </summary>
        public IList<OutStatistic> OutStatistics
        {
            get
            {
                if (outStaticstics == null)
                {
                    outStaticstics = new List<OutStatistic>();
                }
                return outStaticstics;
            }
            set
            {
                if (outStaticstics == value)
                    return;
                outStaticstics = value;
            }
        }

    }
}
