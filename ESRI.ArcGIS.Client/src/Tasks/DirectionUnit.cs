namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// A unit of angle of a mensuration result.
    /// </summary>
    public enum DirectionUnit
    {
        Radians,
        DecimalDegrees,
        DegreesMinutesSeconds,
        Gradians,
        Gons
    }
}
