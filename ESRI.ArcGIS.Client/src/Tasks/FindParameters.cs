using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Specifies the input parameters for a find task.
	/// </summary>
	public sealed class FindParameters
	{
      /// <summary>
      /// The list is created here and exposed only through a getter, so callers add to it rather
      /// than replace it; an empty list is the "not set" case that searches all fields.
      /// </summary>
      private List<string> searchFields = new List<string>();
      /// <summary>
      /// Same pattern as the search fields: an empty list means every search layer is searched, and
      /// the instance cannot be swapped out.
      /// </summary>
      private List<int> layerIds = new List<int>();
        /// <summary>
        /// Initializes a new instance of the <see cref="FindParameters"/> class.
        /// </summary>
        public FindParameters()
        {
            // Substring matching is the default, so a new instance finds partial matches unless
            // this is set to false.
            Contains = true;
            // Geometry is returned by default; set false to get attributes only.
            ReturnGeometry = true;
        }

        /// <summary>
        /// Gets or sets the search string.
        /// </summary>
        /// <value>The search string.</value>
        public string SearchText { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to search by matching a substring. If true, the search returns results containing the specified search string, otherwise
        /// returns exact matches only.
        /// </summary>
        public bool Contains { get; set; }

        /// <summary>
        /// Gets the list of field names to search. If not set, all fields are searched.
        /// </summary>
        public List<string> SearchFields { get { return searchFields; } }

        /// <summary>
        /// Gets or sets spatial reference for the returned geometry.
        /// </summary>
        /// <value>The spatial reference.</value>
        public SpatialReference SpatialReference { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to return geometry for the result.
        /// </summary>
        public bool ReturnGeometry { get; set; }

        /// <summary>
        ///  Gets the list of layer ids to search.  If not set, all search layers are searched.
        /// </summary>
        public List<int> LayerIds { get { return layerIds; } }

        /// <summary>
        /// Gets or set the layer definitions for this request.
        /// Allows you to filter the features of individual layers in the exported map.
        /// </summary>
        public System.Collections.Generic.IEnumerable<LayerDefinition> LayerDefinitions { get; set; }

        /// <summary>
        /// Gets or sets the maximum allowable offset value.
        /// </summary>
        public double MaxAllowableOffset { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Z values are returned.
        /// </summary>
        public bool ReturnZ { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether M values are returned.
        /// </summary>
        public bool ReturnM { get; set; }

        /// <summary>
        /// Gets or sets the geodatabase version name of which to query the dynamic layers.
        /// </summary>
        public string GdbVersion { get; set; }

        /// <summary>
        /// Gets or sets the dynamic layer definitions and/or custom data sources for this request.
        /// Allows you to override or customize individual layers in the exported map. Each dynamic
        /// layer can specify a <see cref="DynamicLayerInfo.DataSource"/> with layer data supplied by
        /// either a <see cref="WorkspaceDataSource"/> or a <see cref="QueryDataSource"/>.
        /// </summary>
        public DynamicLayerInfoCollection DynamicLayerInfos { get; set; }
    }
}
