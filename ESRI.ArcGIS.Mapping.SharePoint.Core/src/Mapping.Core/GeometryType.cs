namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// The kind of geometry a shape column holds.
    /// </summary>
    public enum GeometryType
    {
        Unknown,
        Point,
        Polyline,
        Polygon
    }
}
