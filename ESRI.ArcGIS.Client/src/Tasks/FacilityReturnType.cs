namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Which facilities a closest facility solve returns.
    /// </summary>
    public enum FacilityReturnType
    {
        ServerFacilityReturnAll
    }
}
