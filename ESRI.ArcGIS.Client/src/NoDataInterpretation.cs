namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Whether a pixel is NoData when any band or when all bands match the NoData values.
    /// </summary>
    public enum NoDataInterpretation
    {
        EsriNoDataMatchAny,
        EsriNoDataMatchAll
    }
}
