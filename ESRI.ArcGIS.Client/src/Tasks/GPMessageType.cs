namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// The kind of a geoprocessing message.
    /// </summary>
    public enum GPMessageType
    {
        Informative,
        Warning,
        Error,
        Empty,
        Abort
    }
}
