namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// The shape that the Draw tool draws.
    /// </summary>
    public enum DrawMode
    {
        None,
        Point,
        Polyline,
        Polygon,
        Rectangle,
        Freehand,
        Arrow,
        Triangle,
        Circle,
        Ellipse,
        LineSegment,
        Line
    }
}
