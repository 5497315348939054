namespace ESRI.ArcGIS.Client.FeatureService
{
    /// <summary>
    /// The drawing tool a feature template is created with.
    /// </summary>
    public enum FeatureEditTool
    {
        None,
        Point,
        Line,
        Polygon,
        Rectangle,
        Freehand,
        Circle,
        Ellipse,
        AutoCompletePolygon,
        AutoCompleteFreehand
    }
}
