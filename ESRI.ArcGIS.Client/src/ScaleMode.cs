namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// How a drawn shape is scaled: to the envelope dragged out, or by the distance from its start point.
    /// </summary>
    public enum ScaleMode
    {
        Envelope,
        Distance
    }
}
