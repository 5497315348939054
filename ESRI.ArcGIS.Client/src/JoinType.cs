namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// The join of a join data source; sent to the server as esri followed by the name.
    /// </summary>
    public enum JoinType
    {
        LeftOuterJoin,
        LeftInnerJoin
    }
}
