namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// A linear unit; the value is the unit's well-known code, which is what the server is sent.
    /// </summary>
    public enum LinearUnit
    {
        Meter = 9001,
        Foot = 9002,
        SurveyFoot = 9003,
        NauticalMile = 9030,
        SurveyMile = 9035,
        Kilometer = 9036,
        StatuteMile = 9093,
        InternationalYard = 9096
    }
}
