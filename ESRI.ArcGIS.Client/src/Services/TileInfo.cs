using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Services
{
    /// <summary>
    /// An internal representation of a MapServer or ImageServer TileInfo
    /// object.  This object describes the structure, or tiling scheme, of a 
    /// cached map or image service.
    /// </summary>
    [DataContract]
    internal class TileInfo
    {
        /// <summary>
        /// The number of rows for each tile.
        /// </summary>
        [DataMember(Name = "rows")]
        public int Rows { get; set; }

        /// <summary>
        /// The number of columns for each tile.
        /// </summary>
        [DataMember(Name = "cols")]
        public int Cols { get; set; }

        /// <summary>
        /// The dots per inch of the cached map, or CachedMap.DPI.
        /// </summary>
        [DataMember(Name="dpi")]
        public int DPI { get; set; }

        /// <summary>
        /// The storage format of the tiles.  JPEG, PNG32 or PNG8.
        /// </summary>
        [DataMember(Name = "format")]
        public string Format { get; set; }

        /// <summary>
        /// The quality of the cached map or image if the format is JPEG.
        /// </summary>
        [DataMember(Name = "compressionQuality")]
        public string CompressionQuality { get; set; }

        /// <summary>
        /// The map coordinates of the top left corner of the cached map or image.
        /// These coordinates serve as the map or image's tiling system anchor, 
        /// and all points in the cached map or image are created off of this point.
        /// </summary>
        [DataMember(Name="origin")]
        public MapPoint Origin { get; set; }

        /// <summary>
        /// The spatial reference of the cached map or image
        /// </summary>
        [DataMember(Name = "spatialReference")]
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// The information for all levels of detail (LODs) of the cached map or image.
        /// </summary>
        [DataMember(Name = "lods")]
        public LOD[] LODs { get; set; }
    }
}
