namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A layer whose content is filtered by a time interval (set by the map or by a group layer
    /// that hands its own interval on to its children).
    /// </summary>
    public interface ITimeAwareLayer
    {
        /// <summary>
        /// Gets or sets the time interval the layer displays; null shows all content.
        /// </summary>
        TimeExtent TimeInterval { get; set; }
    }
}
