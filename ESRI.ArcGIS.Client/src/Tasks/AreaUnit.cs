namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// A unit of area of a mensuration result.
    /// </summary>
    public enum AreaUnit
    {
        SquareInches,
        SquareFeet,
        SquareYards,
        Acres,
        SquareMiles,
        SquareMillimeters,
        SquareCentimeters,
        SquareDecimeters,
        SquareMeters,
        Ares,
        Hectares,
        SquareKilometers
    }
}
