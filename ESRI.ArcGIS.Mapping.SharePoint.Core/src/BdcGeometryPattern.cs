namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Members are XY = 0 and Shape = 1, in declaration order.
    /// </summary>
    public enum BdcGeometryPattern
    {
        XY,
        Shape
    }
}
