using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// A geodata transformation applied to a raster added to or updated in an image service.
    /// </summary>
    public interface IGeodataTransformation
    {
        /// <summary>
        /// Gets the spatial reference of the transformation's points.
        /// </summary>
        SpatialReference SpatialReference { get; }

        /// <summary>
        /// Returns the transformation as the JSON the image service reads.
        /// </summary>
        string ToJson();
    }
}
