namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Whether travel is measured to or from the facilities.
    /// </summary>
    public enum FacilityTravelDirection
    {
        TravelDirectionToFacility,
        TravelDirectionFromFacility
    }
}
