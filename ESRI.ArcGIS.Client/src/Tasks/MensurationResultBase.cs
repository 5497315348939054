using System;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Represents the base class for mensuraion results
    /// </summary>
    public class MensurationResultBase
    {
        /// <summary>
        /// Gets the Name of the result object
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Gets the name of the sensor associated with this result
        /// </summary>
        public string SensorName { get; internal set; }
    }

    /// <summary>
    /// Represents the value that contains the uncertainty associated with it.
    /// </summary>
    public class UncertaintyValueBase
    {
        /// <summary>
        /// Measured quantity in the unit held by the derived class; FromJson leaves it NaN when the
        /// server omits it.
        /// </summary>
        public double Value { get; internal set; }
        /// <summary>
        /// Same unit as Value; NaN when the server sends no uncertainty, so check with double.IsNaN
        /// rather than comparing to zero.
        /// </summary>
        public double Uncertainty { get; internal set; }
        /// <summary>
        /// Text supplied by the server, not formatted from Value, so it can differ from Value in
        /// rounding or unit wording.
        /// </summary>
        public string DisplayValue { get; internal set; }

        /// <summary>
        /// Converts the string value to the esriUnits value
        /// </summary>
        /// <param name="s">String representation of the unit value</param>
        /// <param name="defaultUnit">Default unit to fallback on if the string is not matched</param>
        /// <returns>Converted esriUnit value</returns>
        internal static esriUnits StringToLinearUnit(string s, esriUnits defaultUnit)
        {
            // Matching is exact and case-sensitive; a null or empty name falls to the default
            // case, e.g. "esrimeters" yields defaultUnit.
            switch (s)
            {
                case "esriInches": return esriUnits.esriInches;
                case "esriPoints": return esriUnits.esriPoints;
                case "esriFeet": return esriUnits.esriFeet;
                case "esriYards": return esriUnits.esriYards;
                case "esriMiles": return esriUnits.esriMiles;
                case "esriNauticalMiles": return esriUnits.esriNauticalMiles;
                case "esriMillimeters": return esriUnits.esriMillimeters;
                case "esriCentimeters": return esriUnits.esriCentimeters;
                case "esriMeters": return esriUnits.esriMeters;
                case "esriKilometers": return esriUnits.esriKilometers;
                // Decimal degrees is accepted as a linear unit here because esriUnits includes it
                // alongside the length units.
                case "esriDecimalDegrees": return esriUnits.esriDecimalDegrees;
                case "esriDecimeters": return esriUnits.esriDecimeters;
                // An explicit unknown-unit name maps to esriUnknownUnits rather than defaultUnit,
                // so callers can tell "server said unknown" from "name not recognised".
                case "esriUnknownUnits": return esriUnits.esriUnknownUnits;
                default:
                       // Unrecognised names never throw; the caller's default is returned instead.
                       return defaultUnit;
            }
        }

        /// <summary>
        /// Converts the string value to the AreaUnit value
        /// </summary>
        /// <param name="s">String representation of the unit value</param>
        /// <param name="defaultUnit">Default unit to fallback on if the string is not matched</param>
        /// <returns>Converted AreaUnit value</returns>
        internal static AreaUnit StringToAreaUnit(string s, AreaUnit defaultUnit)
        {
            // Exact, case-sensitive match; null or any unlisted name returns defaultUnit.
            switch (s)
            {
                case "esriSquareInches": return AreaUnit.SquareInches;
                case "esriSquareFeet": return AreaUnit.SquareFeet;
                case "esriSquareYards": return AreaUnit.SquareYards;
                case "esriAcres": return AreaUnit.Acres;
                case "esriSquareMiles": return AreaUnit.SquareMiles;
                case "esriSquareMillimeters": return AreaUnit.SquareMillimeters;
                case "esriSquareCentimeters": return AreaUnit.SquareCentimeters;
                case "esriSquareDecimeters": return AreaUnit.SquareDecimeters;
                case "esriSquareMeters": return AreaUnit.SquareMeters;
                // Ares and hectares are metric area units with no linear counterpart in the linear
                // mapping.
                case "esriAres": return AreaUnit.Ares;
                case "esriHectares": return AreaUnit.Hectares;
                case "esriSquareKilometers": return AreaUnit.SquareKilometers;
                default:
                    return defaultUnit;
            }
        }

        /// <summary>
        /// Converts the string value to the DirectionUnit value
        /// </summary>
        /// <param name="s">String representation of the unit value</param>
        /// <param name="defaultUnit">Default unit to fallback on if the string is not matched</param>
        /// <returns>Converted DirectionUnit value</returns>
        internal static DirectionUnit StringToAngularUnit(string s, DirectionUnit defaultUnit)
        {
            // Angular names use the "esriDU" prefix, so a linear or area name passed here always
            // falls back to defaultUnit.
            switch (s)
            {
                case "esriDURadians": return DirectionUnit.Radians;
                case "esriDUDecimalDegrees": return DirectionUnit.DecimalDegrees;
                case "esriDUDegreesMinutesSeconds": return DirectionUnit.DegreesMinutesSeconds;
                case "esriDUGradians": return DirectionUnit.Gradians;
                case "esriDUGons": return DirectionUnit.Gons;
                // No entry for an unknown direction unit, so defaultUnit is the only fallback.
                default:
                    return defaultUnit;
            }
        }
    }

    /// <summary>
    /// Represents the value that contains the height, uncertainty and unit associated with it.
    /// </summary>
    public class LinearUncertaintyValue : UncertaintyValueBase
    {
        public esriUnits LinearUnit { get; internal set; }
    }

    /// <summary>
    /// Represents the value that contains the area, uncertainty and unit associated with it.
    /// </summary>
    public class AreaUncertaintyValue : UncertaintyValueBase
    {
        public AreaUnit AreaUnit { get; internal set; }
    }

    /// <summary>
    /// Represents the value that contains the direction, uncertainty and unit associated with it.
    /// </summary>
    public class AngularUncertaintyValue : UncertaintyValueBase
    {
        public DirectionUnit AngularUnit { get; internal set; }
    }
}
