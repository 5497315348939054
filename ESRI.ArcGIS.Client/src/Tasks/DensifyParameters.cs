using System;

namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Represents the input parameters for GeometryService Densify.
	/// </summary>
	/// <since>2.0</since>
    public sealed class DensifyParameters
    {
		/// <summary>
		/// Gets or sets the max segment length to be used for densify.
		/// </summary>
		/// <since>2.0</since>
        public double MaxSegmentLength { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether the geodesic curves should be used. Default value is false.
		/// </summary>
		/// <since>2.0</since>
        public bool Geodesic { get; set; }
		/// <summary>
		/// Gets or sets the <see cref="ESRI.ArcGIS.Client.Tasks.LinearUnit"/> of the <see cref="ESRI.ArcGIS.Client.Tasks.DensifyParameters.MaxSegmentLength"/> value.
		/// </summary>
		/// <remarks>
		/// <para>
		/// You can use all constructors of the LinearUnit class or assign most common units in the LinearUnits class.
		/// </para>
		/// </remarks>
		/// <since>2.0</since>
        public Nullable<LinearUnit> LengthUnit { get; set; }
	}
}
