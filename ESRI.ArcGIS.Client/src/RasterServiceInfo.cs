using System.Windows;
using System.Runtime.Serialization;

using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Encapsulates information about a supported raster type.
    /// </summary>
    [DataContract]
    public sealed class RasterTypeInfo
    {
        /// <summary>
        /// Gets name of the raster type.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Gets description of the raster type.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }
        /// <summary>
        /// Gets more description and help about the raster type and the properties that can be specified for the raster type.
        /// </summary>
        [DataMember(Name = "help")]
        public string Help { get; set; } 
    }

    /// <summary>
    /// Encapsulates information about a supported raster function.
    /// </summary>
    [DataContract]
    public sealed class RasterFunctionInfo
    {
        /// <summary>
        /// Gets name of the raster function.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Gets description of the raster function.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }
        /// <summary>
        /// Gets more description and help on the raster function.
        /// </summary>
        [DataMember(Name = "help")]
        public string Help { get; set; }
    }

    /// <summary>
    /// Encapsulates metadata about a raster (including a multi-dimensional raster).
    /// </summary>
    [DataContract]
    public sealed class RasterInfo
    {
        /// <summary>
        /// Gets the origin of raster tiled image cache.
        /// </summary>
        [DataMember(Name = "origin")]
        public MapPoint Origin { get; set; }
        /// <summary>
        /// Gets the width of a block inside a raster.
        /// </summary>
        [DataMember(Name = "blockWidth")]
        public double BlockWidth { get; set; }
        /// <summary>
        /// Gets the height of a block inside a raster.
        /// </summary>
        [DataMember(Name = "blockHeight")]
        public double BlockHeight { get; set; }
        /// <summary>
        /// Gets the cellsize of a raster in X.
        /// </summary>
        [DataMember(Name = "pixelSizeX")]
        public double PixelSizeX { get; set; }
        /// <summary>
        /// Gets the cellsize of a raster in Y.
        /// </summary>
        [DataMember(Name = "pixelSizeY")]
        public double PixelSizeY { get; set; }
        /// <summary>
        /// Gets the extent of the raster.
        /// </summary>
        [DataMember(Name = "extent")]
        public Envelope Extent { get; set; }
        /// <summary>
        /// Gets the number of bands in the raster.
        /// </summary>
        [DataMember(Name = "bandCount")]
        public int BandCount { get; set; }
        /// <summary>
        /// Gets the primitive data type of each pixel such as unsigned integer, floating point.
        /// </summary>
        [DataMember(Name = "pixelType")]
        public string PixelType { get; set; }
        /// <summary>
        /// Gets the first pyramid level of raster tiles. 
        /// </summary>
        [DataMember(Name = "firstPyramidLevel")]
        public int FirstPyramidLevel { get; set; }
        /// <summary>
        /// Gets the last pyramid level of raster tiles.
        /// </summary>
        [DataMember(Name = "maxPyramidLevel")]
        public int MaxPyramidLevel { get; set; }
    } 
}
