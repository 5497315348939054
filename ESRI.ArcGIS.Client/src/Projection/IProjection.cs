namespace ESRI.ArcGIS.Client.Projection
{
    /// <summary>
    /// A projection between geographic coordinates and a projected coordinate system.
    /// </summary>
    public interface IProjection
    {
        /// <summary>
        /// Projects a geometry in geographic coordinates to the projected coordinate system.
        /// </summary>
        ESRI.ArcGIS.Client.Geometry.Geometry FromGeographic(ESRI.ArcGIS.Client.Geometry.Geometry geometry);

        /// <summary>
        /// Projects a geometry in the projected coordinate system to geographic coordinates.
        /// </summary>
        ESRI.ArcGIS.Client.Geometry.Geometry ToGeographic(ESRI.ArcGIS.Client.Geometry.Geometry geometry);
    }
}
