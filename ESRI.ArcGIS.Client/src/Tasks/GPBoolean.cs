namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// A boolean value to be used as a Geoprocessing service parameter.
	/// </summary>
	/// <seealso cref="ESRI.ArcGIS.Client.Tasks.GPString"/>
	/// <seealso cref="ESRI.ArcGIS.Client.Tasks.GPDouble"/>
	/// <seealso cref="ESRI.ArcGIS.Client.Tasks.GPLong"/>
	/// <seealso cref="ESRI.ArcGIS.Client.Tasks.GPRecordSet"/>
	/// <seealso cref="ESRI.ArcGIS.Client.Tasks.GPLinearUnit"/>
	/// <seealso cref="ESRI.ArcGIS.Client.Tasks.GPMultiValue"/>
	/// <seealso cref="ESRI.ArcGIS.Client.Tasks.GPDataValueTable"/>
	/// <seealso cref="ESRI.ArcGIS.Client.Tasks.GPFeatureRecordSetLayer"/>
	public class GPBoolean : GPParameter
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ESRI.ArcGIS.Client.Tasks.GPBoolean"/> class.
		/// </summary>
		/// <param name="name">The name of the parameter.</param>
		/// <param name="value">The value of the parameter.</param>
		public GPBoolean(string name, bool value)
			: base(name)
		{
			Value = value;
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public bool Value { get; set; }

		internal override string ToJson()
		{
			// JSON needs lowercase literals; bool.ToString would give "True" and "False".
			return Value ? "true" : "false";
		}
	}
}
