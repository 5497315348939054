namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A definition expression that limits the features drawn, found or identified in one layer
    /// of a map service, sent as layerDefs keyed by the layer ID.
    /// </summary>
    public sealed class LayerDefinition
    {
        /// <summary>
        /// Gets or sets the ID of the layer the definition applies to.
        /// </summary>
        public int LayerID { get; set; }

        /// <summary>
        /// Gets or sets the definition expression, a SQL where clause such as "POP2000 &gt; 100000".
        /// </summary>
        public string Definition { get; set; }
    }
}
