namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// How trim/extend extends lines; flags sent to the server as their integer value.
    /// </summary>
    [System.Flags]
    public enum CurveExtension
    {
        DefaultCurveExtension = 0,
        RelocateEnds = 1,
        KeepEndAttributes = 2,
        NoEndAttributes = 4,
        NoExtendAtFrom = 8,
        NoExtendAtTo = 16
    }
}
