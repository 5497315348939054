namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Members are LatLng = 0 and ShapeAsJson = 1, in declaration order.
    /// </summary>
    public enum BdcGeometryPattern
    {
        LatLng,
        ShapeAsJson
    }
}
