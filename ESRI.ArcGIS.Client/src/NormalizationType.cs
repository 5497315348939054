namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// How a class breaks renderer normalizes the field value; read from esriNormalizeBy followed by the name.
    /// </summary>
    public enum NormalizationType
    {
        None,
        Field,
        Log,
        PercentOfTotal
    }
}
