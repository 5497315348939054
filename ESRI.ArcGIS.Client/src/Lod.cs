namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A level of detail of a tiling scheme: the map units one screen pixel covers at that level.
    /// </summary>
    public sealed class Lod
    {
        /// <summary>
        /// Gets or sets the resolution, in map units per pixel.
        /// </summary>
        public double Resolution { get; set; }
    }
}
