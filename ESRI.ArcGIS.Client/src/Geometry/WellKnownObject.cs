using System;
using System.Runtime.Serialization;


namespace ESRI.ArcGIS.Client.Geometry
{
	/// <summary>
	/// Represents a specific <see cref="SpatialReference">SpatialReference</see> or <see cref="DatumTransform">DatumTransform</see>.
	/// </summary>
	[DataContract]
	public abstract class WellKnownObject
	{
		/// <summary>
		/// A WKID of 0 means no id is set. ToJson then falls back to the WKT if one is present.
		/// </summary>
		internal WellKnownObject() : this(0){ }
		internal WellKnownObject(int WKID)
		{
			this.WKID = WKID;
		}
        /// <summary>
        /// When built from WKT, the WKID is forced to 0 so that serialization emits the text form.
        /// </summary>
        internal WellKnownObject(string wkt)
        {
            this.WKT = wkt;
            this.WKID = 0;
        }

		/// <summary>
		/// Gets or sets the Well Known ID (WKID) to the specific object based on the European Petroleum
		/// Survey Group (EPSG) numbering convention.
		/// </summary>
		[DataMember(Name = "wkid", IsRequired = false, EmitDefaultValue = false)]
        public int WKID { get; set; }

        /// <summary>
        /// Gets or sets a string describing the spatial reference system in the Well-Known Text format.
        /// </summary>
        [DataMember(Name = "wkt", IsRequired = false, EmitDefaultValue = false)]
        public string WKT { get; set; }

		/// <summary>
		/// Produces either {"wkt":"..."} or {"wkid":N}. WKT is used only when the WKID is below 1
		/// and the text is non-empty. For example, WKID 4326 gives {"wkid":4326}.
		/// </summary>
		internal virtual string ToJson()
		{
            if (WKID < 1 && !string.IsNullOrEmpty(WKT))
                return String.Format("{{\"wkt\":\"{0}\"}}", this.WKT.Replace("\"", "\\\""));
            else
			    return String.Format("{{\"wkid\":{0}}}", this.WKID);
		}
	}

	/// <summary>
	/// Specifies a geographic coordinate transformation Well Known ID (WKID).
	/// </summary>
	/// <remarks>
	/// Example: A DatumTransform of 1521 represents NAD_1983_To_WGS_1984_5.
	/// </remarks>
	public sealed class DatumTransform : WellKnownObject
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DatumTransform"/> class.
		/// </summary>
		public DatumTransform() : base() { }
		/// <summary>
		/// Initializes a new instance of the <see cref="DatumTransform"/> class with the given WKID.
		/// </summary>
		/// <param name="wkid">The Well Known geographic Transformation ID (WKID).</param>
		public DatumTransform(int wkid) : base(wkid) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="DatumTransform"/> class with the specified well-known text.
        /// </summary>
        /// <param name="wkt">The well-known text representing a geographic transformation.</param>
        public DatumTransform(string wkt) : base(wkt) { }
	}
}
