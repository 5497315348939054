namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A tool that takes over the map's mouse input while it is enabled. The map holds the active
    /// tool in <see cref="Map.MapToolProperty"/>, and a tool being enabled switches the previous one
    /// off.
    /// </summary>
    internal interface IMapTool
    {
        /// <summary>
        /// Gets or sets whether the tool is active on its map.
        /// </summary>
        bool IsEnabled { get; set; }
    }
}
