using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;
namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Represents the common input parameters for performing Add, Update, and Remove operations
    /// with a <see cref="ImageServiceEditTask"/>.
    /// </summary>
    public abstract class ImageServiceEditBaseParameters
    {
        /// <summary>
        /// NaN marks the factor as unset, since zero could be a real value; a check with
        /// double.IsNaN tells a chosen factor from the default.
        /// </summary>
        private double minimumCellSizeFactor = Double.NaN;
        /// <summary>
        /// Unset until assigned, same as the minimum factor; comparing NaN with == is always false,
        /// so use double.IsNaN.
        /// </summary>
        private double maximumCellSizeFactor = Double.NaN;

        /// <summary>
        /// The list of item ids to add or update or remove.
        /// </summary>
        public IEnumerable<string> ItemIds { get; set; }

        /// <summary>
        /// The Image Service Application url.
        /// This url is different than the Image Service Task url.
        /// </summary>
        public Uri ServiceUrl { get; set; }

        /// <summary>
        /// If true, statistics will be calculated for the image service.
        /// </summary>
        public bool ComputeStatistics { get; set; }

        /// <summary>
        /// If true, pyramids will be built for the image service.
        /// </summary>
        public bool BuildPyramids { get; set; }

        /// <summary>
        /// If true, the image service thumbnail will be rebuilt.
        /// </summary>
        public bool BuildThumbnail { get; set; }

        /// <summary>
        /// When the rules to calculate rasters cell size are set to include minimum or maximum, in additional to mean cell size calculations.
        /// This property defines the minimum cell size factor allowed.
        /// </summary>
        public double MinimumCellSizeFactor
        {
            get
            {
                // Returns NaN if no value was ever assigned.
                return minimumCellSizeFactor;
            }
            set
            {
                // Stored as given with no range check, so NaN, negatives or infinity pass through
                // unchanged.
                minimumCellSizeFactor = value;
            }
        }

        /// <summary>
        /// When the rules to calculate rasters cell size are set to include minimum or maximum, in additional to mean cell size calculations.
        /// This property defines the maximum cell size factor allowed.
        /// </summary>
        public double MaximumCellSizeFactor
        {
            get
            {
                // Returns NaN if no value was ever assigned.
                return maximumCellSizeFactor;
            }
            set
            {
                // Stored as given; nothing checks it against the minimum factor.
                maximumCellSizeFactor = value;
            }
        }

        /// <summary>
        /// Attributes to insert/update into the Image Service Catalog for the raster(s).
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> Attributes { get; set; }

        /// <summary>
        /// Specify a sequence of GT methods to apply to the data.
        /// </summary>
        public CompositeTransformations GeodataTransformations { get; set; }

        /// <summary>
        /// Specify options indicating which of the raster source data points will be applied the GeodataTransformations function(s).
        /// </summary>
        public GeodataTransformApplyMethod GeodataTransformApplyMethod { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        protected ImageServiceEditBaseParameters()
        {
        }
    }

    /// <summary>
    /// Represents the input parameters for a add operation.
    /// </summary>
    public sealed class ImageServiceAddParameters : ImageServiceEditBaseParameters
    {
        /// <summary>
        /// Left null unless the caller sets it.
        /// </summary>
        public string RasterType { get; set; }
    }

    /// <summary>
    /// Represents the input parameters for a update operation.
    /// </summary>
    public sealed class ImageServiceUpdateParameters : ImageServiceEditBaseParameters
    {
        /// <summary>
        /// Defines the Footprint. Optional if you specify attributes.
        /// </summary>
        public Polygon Footprint { get; set; }

        /// <summary>        
        /// Defines the RasterID. Only supported if you specify at least 1 item id.
        /// </summary>
        public int RasterID { get; set; }
    }
}
