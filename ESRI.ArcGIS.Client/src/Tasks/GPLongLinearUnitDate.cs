using System;
using System.Globalization;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Generates parameter values of the geodatabase Long field type for use in a geoprocessing task.
    /// </summary>
    public class GPLong : GPParameter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GPLong"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public GPLong(string name, int value)
            : base(name)
        {
            Value = value;
        }

        /// <summary>
        /// Gets or sets the integer value.
        /// </summary>
        public int Value { get; set; }

        internal override string ToJson()
        {
            // No culture is given, but an int has no decimal separator, so the output is the same
            // under any culture.
            return string.Format("{0}", Value);
        }
    }

    /// <summary>
    /// Generates linear unit parameter values, a distance with its unit, for use in a geoprocessing task.  
    /// </summary>
    public class GPLinearUnit : GPParameter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GPLinearUnit"/> class.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="distance">The distance.</param>
        public GPLinearUnit(string name, esriUnits unit, double distance)
            : base(name)
        {
            Unit = unit;
            Distance = distance;
        }

        /// <summary>
        /// Gets or sets the unit.
        /// </summary>
        public esriUnits Unit { get; set; }

        /// <summary>
        /// Gets or sets the distance.
        /// </summary>
        public double Distance { get; set; }

        internal override string ToJson()
        {
            // The unit is written by its enum name, so an esriUnits value must have a name the
            // server accepts; for example 5 and esriMeters become
            // {"distance":5,"units":"esriMeters"}.
            return string.Format(CultureInfo.InvariantCulture, "{{\"distance\":{0},\"units\":\"{1}\"}}", Distance, Enum.GetName(typeof(esriUnits), Unit));
        }
    }

    /// <summary>
    /// Generates parameter values of the geodatabase Date field type for use in a geoprocessing task.  
    /// </summary>
    public class GPDate : GPParameter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GPDate"/> class.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <param name="value">A date and time.</param>
        public GPDate(string name, DateTime value)
            : base(name)
        {
            Value = value;
            // Format only sets the default pattern; ToJson does not use it and always sends epoch
            // milliseconds.
            Format = "M/d/yyyy h:mm:ss tt";
        }

        /// <summary>
        /// Gets or sets the value date and time.
        /// </summary>
        public DateTime Value { get; set; }

        /// <summary>
        /// Gets or sets the format
        /// </summary>
        public string Format { get; set; }

        internal override string ToJson()
        {
            // The value is converted to UTC first, so a local time and the same moment in UTC
            // serialize to the same number; it is rounded to whole milliseconds.
            return String.Format("{0}", (long)Math.Round((Value.ToUniversalTime() - Services.MapService.Epoch).TotalMilliseconds));
        }
    }
}
