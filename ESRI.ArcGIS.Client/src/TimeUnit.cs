namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A unit of time; sent to the server as esriTimeUnits followed by the name.
    /// </summary>
    public enum TimeUnit
    {
        Milliseconds,
        Seconds,
        Minutes,
        Hours,
        Days,
        Weeks,
        Months,
        Years
    }
}
