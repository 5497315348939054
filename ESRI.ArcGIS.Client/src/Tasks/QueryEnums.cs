using System.Windows;
using System.Windows.Controls;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Specifies the spatial relationship to be applied on the input geometry 
    /// while performing the query.
    /// </summary>
    /// <remarks>
    /// These enumeration values correspond to those used by other ArcGIS 
    /// components for spatial querying.
    /// </remarks>
    public enum SpatialRelationship
    {
        /// <summary>The geometries intersect.</summary>
        esriSpatialRelIntersects,
        
        /// <summary>The primary geometry contains the second geometry.</summary>
        esriSpatialRelContains,
        
        /// <summary>The geometries cross.</summary>
        esriSpatialRelCrosses,

        /// <summary>The envelopes of the two geometries intersect.</summary>
        esriSpatialRelEnvelopeIntersects,
        
        /// <summary>
        /// Listed between EnvelopeIntersects and Overlaps; members have implicit numbers, so moving
        /// or inserting one shifts every later value.
        /// </summary>
        esriSpatialRelIndexIntersects,
        
        /// <summary>The intersection of the interiors of the geometries has the same dimension as the geometries themselves but is not equal to either of the geometries.</summary>
        esriSpatialRelOverlaps,
        
        /// <summary>The boundary of one of the geometries intersects the boundary or interior of the other but the interiors do not intersect.</summary>
        esriSpatialRelTouches,
        
        /// <summary>The primary geometry is within the second geometry.</summary>
        esriSpatialRelWithin,
        
        ///<summary>The geometries are related in the manner specified by a relation parameter.</summary>
        esriSpatialRelRelation
    }

    /// <summary>
    /// Specifies the type of statistic to calculate.
    /// </summary>
    public enum StatisticType
    {
        /// <summary>
        /// Members are numbered implicitly from zero in declaration order, so reordering changes
        /// each value's number.
        /// </summary>
        Sum,

        Min,

        Max,

        /// <summary>Specifies the average unit for statistics of attribute values. Should only be set for attributes of numeric type.</summary>
        Average,
        
        /// <summary>Specifies the count unit for statistics of attribute values. The value is calculated as the number of features.</summary>
        Count,

        /// <summary>
        /// StandardDeviationInterval gives the range for statistics that need one.
        /// </summary>
        StandardDeviation,
        
        /// <summary>
        /// Last member; new kinds added at the end keep the existing numbers unchanged.
        /// </summary>
        Variance
    }

    /// <summary>
    /// Indicates the interval for statistics that require a range.
    /// </summary>
    public enum StandardDeviationInterval
    {
        /// <summary>Standard deviation interval of 1.</summary>
        One,

        /// <summary>Standard deviation interval of 1/2.</summary>
        OneHalf,

        /// <summary>Standard deviation interval of 1/3.</summary>
        OneThird,

        /// <summary>Standard deviation interval of 1/4.</summary>
        OneQuarter
    }
}
