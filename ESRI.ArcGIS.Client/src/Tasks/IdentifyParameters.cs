using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Identify parameters.
    /// </summary>
    public class IdentifyParameters
    {
        /// <summary>
        /// Created once and exposed read-only, so callers fill this list rather than replace it,
        /// and it is never null.
        /// </summary>
        private List<int> layerIDs = new List<int>();

        /// <summary>
        /// Instantiates a new instance of the IdentifyParameters class.
        /// </summary>
        public IdentifyParameters()
        {
            // Defaults: geometries are returned, 96 DPI is the standard screen density, and a 2
            // pixel tolerance lets a click hit features near the pointer.
            ReturnGeometry = true;
            DPI = 96;
            Tolerance = 2;
        }

        /// <summary>
        /// Gets or sets the geometry to identify on.
        /// </summary>
        /// <value>The geometry.</value>
        public Geometry.Geometry Geometry { get; set; }

        /// <summary>
        /// Gets or sets the spatial reference of the given geometry.
        /// </summary>
        /// <value>The spatial reference.</value>
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to return the features' geometries.
        /// </summary>
        public bool ReturnGeometry { get; set; }

        /// <summary>
        /// Gets or sets the layer option.
        /// </summary>
        public LayerOption LayerOption { get; set; }

        /// <summary>
        /// Gets the list of layer ids.
        /// </summary>
        public List<int> LayerIds { get { return layerIDs; } }

        /// <summary>
        /// Gets or sets the tolerance around the identify area, in pixel units.
        /// </summary>
        public int Tolerance { get; set; }

        /// <summary>
        /// Gets or sets the extent of the current map view.
        /// </summary>
        public Envelope MapExtent { get; set; }

        /// <summary>
        /// Gets or sets the width of the current map view in pixel units.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets the height of the current map view, in pixel units.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Gets or sets the dpi of the current map view.
        /// </summary>
        public int DPI { get; set; }

        /// <summary>
        /// Gets or sets an array of layer definition filters that can be used to alter the resultant features returned by querying the map service.
        /// </summary>
        public IEnumerable<LayerDefinition> LayerDefinitions { get; set; }

        /// <summary>
        /// Gets or sets an allowable offset in which to simplify the geometry.
        /// </summary>
        public double MaxAllowableOffset { get; set; }

        /// <summary>
        /// Gets or sets the time extent.
        /// </summary>
        public TimeExtent TimeExtent { get; set; }

        /// <summary>
        /// Gets or sets the time-related options for the identify operation.
        /// </summary>
        public IEnumerable<TimeOption> TimeOptions { get; set; }

        /// <summary>
        /// Gets or sets the dynamic layer info
        /// </summary>
        public DynamicLayerInfoCollection DynamicLayerInfos { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether parameter indicates whether to returns the Z values associated with the features in the result
        /// </summary>
        public bool ReturnZ { get; set;}

        /// <summary>
        /// Gets or sets a value indicating whether parameter indicates whether to returns the M values associated with the features in the result
        /// </summary>
        public bool ReturnM { get; set; }

        /// <summary>
        /// Gets or sets the version name (named version) of the geodatabase to restore layers from.
        /// </summary>
        /// <remarks>If not specified, the current version of the map service is used.</remarks>
        public string GdbVersion { get; set; }
    }


    /// <summary>
    /// Represents a time option.
    /// </summary>
    public sealed class TimeOption
    {
        /// <summary>
        /// Represents a time option
        /// </summary>
        public TimeOption()
        {
            // Time is applied by default; set UseTime to false to ignore the time extent for this
            // layer.
            this.UseTime = true;
        }

        /// <summary>
        /// Gets or sets the layer identifier.
        /// </summary>
        public string LayerId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply the identify using a time extent.
        /// </summary>
        public bool UseTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to retrieve the data cumulatively
        /// </summary>
        public bool TimeDataCumulative { get; set; }

        /// <summary>
        /// Gets or sets the time offset value used to offset the retrieved data 
        /// from the current time extent in time data cumulative scenarios.
        /// </summary>
        public double TimeOffset { get; set; }

        /// <summary>
        /// Gets or sets the time offset unit
        /// </summary>
        public TimeOffsetUnits TimeOffsetUnit { get; set; }
    }
}
