namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// How lengths and areas are measured: on the projection's plane, along the ellipsoid, or preserving the shape on the ellipsoid.
    /// </summary>
    public enum CalculationType
    {
        Planar,
        Geodesic,
        PreserveShape
    }
}
