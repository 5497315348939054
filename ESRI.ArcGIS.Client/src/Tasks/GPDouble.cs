namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Represents a double-precision floating-point number geoprocessing parameter.
    /// </summary>
    public class GPDouble : GPParameter
    {
        /// <summary>
        /// Creates a new instance of the <see cref="GPDouble"/> class.
        /// </summary>
        /// <param name="name">
        /// The parameter name.
        /// </param>
        /// <param name="value">
        /// The value of the parameter
        /// </param>
        public GPDouble(string name, double value)
            : base(name)
        {
            Value = value;
        }

        /// <summary>
        /// Gets or sets the parameter value.
        /// </summary>
        public double Value { get; set; }

        internal override string ToJson()
        {
            // Invariant culture keeps a dot as the decimal separator whatever the current culture,
            // so the JSON number stays valid.
            return Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
