namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// The spatial relation that the geometry service's relation operation tests; sent by name.
    /// </summary>
    public enum GeometryRelation
    {
        esriGeometryRelationCross,
        esriGeometryRelationDisjoint,
        esriGeometryRelationIn,
        esriGeometryRelationInteriorIntersection,
        esriGeometryRelationIntersection,
        esriGeometryRelationLineCoincidence,
        esriGeometryRelationLineTouch,
        esriGeometryRelationOverlap,
        esriGeometryRelationPointTouch,
        esriGeometryRelationTouch,
        esriGeometryRelationWithin,
        esriGeometryRelationRelation
    }
}
