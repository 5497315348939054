namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// The type of a geometry, as the server names it esriGeometry followed by the name.
    /// </summary>
    public enum GeometryType
    {
        Point,
        MultiPoint,
        Polyline,
        Polygon,
        Envelope
    }
}
