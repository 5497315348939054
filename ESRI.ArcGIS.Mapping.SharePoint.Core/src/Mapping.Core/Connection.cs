namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// One row of the connections list: a named service address.
    /// </summary>
    public class Connection
    {
        public string Name { get; set; }

        public string Url { get; set; }

        public ConnectionType ConnectionType { get; set; }
    }

    public enum ConnectionType
    {
        Unset,
        ArcGISServer,
        SharePoint,
        SDSService
    }
}
