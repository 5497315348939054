namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Which layers identify searches; written into the layers parameter as named.
    /// </summary>
    public enum LayerOption
    {
        top,
        visible,
        all
    }
}
