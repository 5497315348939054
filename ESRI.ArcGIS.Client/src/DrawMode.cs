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
        /// <summary>The reshape tool's line: drawn as the polyline it stands for.</summary>
        Line = Polyline
    }
}
