using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Specifies an image caches tile information for a map service.
    /// </summary>
    /// <remarks>
    /// Depending on the version of the server, the tiling scheme may describe a single origin for all of the cache or
    /// different origins for each LOD in the cache.
    /// </remarks>
    public sealed class TileInfo
    {
        /// <summary>
        /// Specifies the height (in pixels) of each tile in the tiling scheme.
        /// </summary>
        /// <value>
        /// Typically, this is 256 (pixels).
        /// </value>
        public int Height { get; set; }

        /// <summary>
        /// Specifies the width (in pixels) of each tile in the tiling scheme.
        /// </summary>
        /// <value>
        /// Typically, this is 256 (pixels).
        /// </value>
        public int Width { get; set; }
        /// <summary>
        /// Returns the world coordinates of the upper left corner of the tiling scheme.
        /// </summary>
        /// <value>
        /// Typically, this is [-400, 400].
        /// </value>
        public MapPoint Origin { get; set; }
        /// <summary>
        /// Gets or sets a SpatialReference object which defines the spatial reference of the tiling scheme.
        /// </summary>
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// Gets or sets an array of Lod (Level-of-Detail) objects that describe each zoom level of tiling scheme. 
        /// </summary>
        /// <value>
        /// Typically, a cache may have 21 LOD items which correspond to the levelID 0 - 20. 
        /// LevelID is the zoom level unique identification starting at 0 (most zoomed out).
        /// </value>
        public Lod[] Lods { get; set; }
    }
}
