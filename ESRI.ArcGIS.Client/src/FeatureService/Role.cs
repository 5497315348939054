namespace ESRI.ArcGIS.Client.FeatureService
{
    /// <summary>
    /// The side of a relationship a layer is on; read from esriRelRole followed by the name.
    /// </summary>
    public enum Role
    {
        Origin,
        Destination
    }
}
