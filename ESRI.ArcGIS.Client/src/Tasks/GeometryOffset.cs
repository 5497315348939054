namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// How the offset operation treats corners; sent as esriGeometryOffset followed by the name.
    /// </summary>
    public enum GeometryOffset
    {
        Mitered,
        Bevelled,
        Rounded,
        Squared,
        BevelledWithDistanceRatio
    }
}
