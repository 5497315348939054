using System.Globalization;
using System.Runtime.Serialization;
using System;

namespace ESRI.ArcGIS.Client.Geometry
{
	/// <summary>
	/// Represents a spatial reference for geometry objects.
	/// </summary>
	[DataContract]
	public class SpatialReference : WellKnownObject, System.IEquatable<SpatialReference> 
	{
		/// <summary>
		/// Initializes a new instance of the SpatialReference class. 
		/// </summary>
		public SpatialReference()
			: base(0) { }

		/// <summary>
		/// Initializes a new instance of the SpatialReference class. 
		/// </summary>
		/// <param name="WKID">The well-known ID (WKID) of the spatial 
		/// reference. Common values include 4326 for geographic 
		/// coordinates, and 102100/3785/102113 for the Web Mercator projection. For 
		/// other spatial reference identifiers, see 
		/// <a href="http://spatialreference.org">http://spatialreference.org.</a> If 
		/// this value is non-zero, it is not necessary to specify a WKT 
		/// value.</param>
		public SpatialReference(int WKID)
			: base(WKID) { }

		/// <summary>
		/// Initializes a new instance of the SpatialReference class. 
		/// </summary>
		/// <param name="WKID">The horizontal well-known ID (WKID) of the spatial 
		/// reference. Common values include 4326 for geographic 
		/// coordinates, and 102100/3785/102113 for the Web Mercator projection. For 
		/// other spatial reference identifiers, see 
		/// <a href="http://spatialreference.org">http://spatialreference.org.</a></param>
		/// <param name="VcsWKID">The vertical well-known ID (WKID) of the spatial 
		/// reference.</param>
		public SpatialReference(int WKID, int VcsWKID)
			: base(WKID) 
		{
			this.VcsWKID = VcsWKID;
		}

		/// <summary>
		/// Initializes a new instance of the SpatialReference class. 
		/// </summary>
		/// <param name="wkt">The well-known text (WKT) representation of the spatial 
		/// reference. This is optional if a WKID is provided.</param>
		public SpatialReference(string wkt)
			: base(wkt) { }

		/// <summary>
		/// Gets or sets the well-known ID (WKID) associated with the vertical
		/// coordinates of the spatial reference. If this value is non-zero, it
		/// is not necessary to specify a WKT value for the VCS.
		/// </summary>
		[DataMember(Name = "vcsWkid", IsRequired = false, EmitDefaultValue = false)]
		public int VcsWKID { get; set; }

		/// <summary>
		/// Returns a JSON representation of the current SpatialReference instance.
		/// </summary>
		/// <returns>String containing JSON representation of the current instance.</returns>
		internal override string ToJson()
		{
			// A WKID of zero or less means no well-known ID; WKT is written only then, and a
			// vertical WKID is written only alongside a positive horizontal one.
			if (WKID > 0 && VcsWKID > 0)
				return string.Format("{{\"wkid\":{0},\"vcsWkid\":{1}}}", WKID, VcsWKID);
			else if (WKID < 1 && !string.IsNullOrEmpty(WKT))
				return string.Format("{{\"wkt\":\"{0}\"}}", WKT.Replace("\"", "\\\""));
			else
				return string.Format("{{\"wkid\":{0}}}", WKID);
		}

		/// <summary>
		/// Creates a new SpatialReference instance with the same properties as this one.
		/// </summary>
		/// <returns>Copy of the current SpatialReference instance.</returns>
		public SpatialReference Clone()
		{
			// Built with the parameterless constructor and then assigned, so the copy carries both
			// WKID and WKT rather than only the one a constructor takes.
			return new SpatialReference() { WKID = WKID, WKT = WKT, VcsWKID = VcsWKID };
		}

		/// <summary>
		/// Returns a value indicating whether the provided SpatialReference is equivalent to the current one.
		/// Two definitions are considered equivalent when they have the same WKID if the WKID is nonzero. If 
		/// WKIDs are not using, the WKT descriptions are compared. WKT comparisons are case insensitive.
		/// </summary>
		/// <param name="other">The SpatialReference to compare to the current SpatialReference for equality.</param>
		/// <returns>True if the provided SpatialReference represents the same spatial reference as the current 
		/// SpatialReference, false otherwise.</returns>
		public bool Equals(SpatialReference other)
		{
			return AreEqual(this, other, false);
		}

		/// <summary>
		/// This function is safe to use with null values
		/// </summary>
		public static bool AreEqual(SpatialReference sref1, SpatialReference sref2, bool ignoreNulls)
		{
			//If objects are referencing same memory location OR both equal null, then they equal each other...
			if (ReferenceEquals((object)sref1, (object)sref2))
				return true;

			//If one or other (but NOT both) equal null, they must not be the same...
			if ((sref1 == null && sref2 != null) || (sref1 != null && sref2 == null))
				return ignoreNulls;

			// WKIDs decide the result when either side has one; WKT is only consulted when at most
			// one side has a positive WKID.
			if (sref1.WKID > 0 || sref2.WKID > 0)
			{
				// Differing vertical IDs make the references unequal only when both sides set one;
				// a zero VcsWKID matches any vertical ID.
				if (sref1.VcsWKID > 0 && sref2.VcsWKID > 0 && sref1.VcsWKID != sref2.VcsWKID)
					return false;
				if (sref1.WKID == sref2.WKID)
					return true;
				// 102113, 102100 and 3857 are treated as the same Web Mercator definition, so any
				// pair of them compares equal.
				if (sref1.WKID == 102113 || sref1.WKID == 102100 || sref1.WKID == 3857)
				{
					if (sref2.WKID == 102113 || sref2.WKID == 102100 || sref2.WKID == 3857)
						return true;
				}
				// Both sides carry different positive WKIDs, so WKT is not allowed to make them
				// equal.
				if (sref1.WKID > 0 && sref2.WKID > 0)
					return false;
			}
			if (sref2.WKT != null && sref1.WKT != null)
				return sref1.WKT.Equals(sref2.WKT, System.StringComparison.OrdinalIgnoreCase);
			// Reached when one WKT is null: equal only if both WKTs are null and the WKIDs match.
			return (sref1.WKT == sref2.WKT && sref1.WKID == sref2.WKID);
		}

		/// <summary>
		/// Gets the value of the dateline for spatial references that support wrap around, like WGS84
		/// and WebMercator. If the spatial reference does not support wrapping, NaN is returned.
		/// </summary>
		internal double Dateline
		{
			get
			{
				// Web Mercator goes through Equals so all three of its WKIDs get the same
				// dateline.
				if (WKID == 4326) return 180;
				else if (Equals(WebMercator)) return 20037508.3427892;
				return double.NaN;
			}
		}

		/// <summary>
		/// Static routine that does return the world width for the spatial reference.
		/// </summary>
		/// <returns>The world with based on the dateline.</returns>
		/// <param name="sref" type="SpatialReference">
		/// <para>The spatial reference referenced.</para>
		/// </param>
		public static double WorldWidth(SpatialReference sref)
		{
			if (sref == null)
				return double.NaN;
			double dateline = sref.Dateline;
			if (double.IsNaN(dateline))
				return double.NaN;
			// For example, 4326 gives 360 and Web Mercator gives about 40075016.69.
			return (dateline * 2);
		}

		/// <summary>
		/// The WebMercator SpatialReference (WKID 102100)
		/// </summary>
		internal static SpatialReference WebMercator =
			new SpatialReference(102100);

		/// <summary>
		/// Uses the spatial reference's dateline to normalize an extent as received by a geometry service.
		/// </summary>
		/// <returns>An updated extent that may use a new spatial reference, or the exact same extent that it received.</returns>
		/// <param name="extent" type="Envelope">
		/// <para>The extent.</para>
		/// </param>
		/// <param name="dateline" type="double">
		/// <para>The dateline.</para>
		/// </param>
		internal static Envelope FixWrap(Envelope extent, double dateline)
		{
			// A NaN dateline means the reference does not wrap, so the extent is returned
			// unchanged.
			if (!double.IsNaN(dateline))
			{
				double xmin = extent.XMin, xmax = extent.XMax;
				// normalize the X values before fixing the wrap point
				if (xmin > dateline)
				{
					// Shifts by whole world widths until xmin is at or below the dateline; xmax
					// moves by the same amount so the width is kept. With dateline 180, xmin 370
					// and xmax 400 become 10 and 40.
					while (xmin > dateline)
					{
						xmin -= dateline * 2;
						xmax -= dateline * 2;
					}
				}
				else if (xmin < dateline)
				{
					// With dateline 180, xmin -400 and xmax -350 become -40 and 10.
					while (xmin < -dateline)
					{
						xmin += dateline * 2;
						xmax += dateline * 2;
					}
				}

				SpatialReference sref = extent.SpatialReference;
				// After normalizing, xmin lies within [-dateline, dateline]; only an extent whose
				// xmax is still past the dateline needs a new reference.
				if (xmin < dateline && xmax > dateline)
				{
					// The extent's values no longer match its spatial reference...
					// For example, in the FeatureLayer.SelectFeatures method, if the map 
					// has continous wrap on and the view spans the dateline, the extent
					// will be split in two, otherwise the extent will need to be normalized
					// with a new spatial reference that has the wrap point at the center of its value
					// range.
					string projWkt = null;
					double cm = xmin;
					if (sref.WKID == 4326)
					{
						// GCS_WGS_1984 #WGS_1984_Plate_Carree
						projWkt = "PROJCS[\"World_Plate_Carree\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.017453292519943295]],PROJECTION[\"Plate_Carree\"],PARAMETER[\"False_Easting\",0],PARAMETER[\"False_Northing\",0],PARAMETER[\"Central_Meridian\",{0}],UNIT[\"Degrees\",111319.491]]";
					}
					else
					{
						projWkt = "PROJCS[\"WGS_1984_Web_Mercator_Auxiliary_Sphere\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Mercator_Auxiliary_Sphere\"],PARAMETER[\"False_Easting\",0.0],PARAMETER[\"False_Northing\",0.0],PARAMETER[\"Central_Meridian\",{0}],PARAMETER[\"Standard_Parallel_1\",0.0],PARAMETER[\"Auxiliary_Sphere_Type\",0.0],UNIT[\"Meter\",1.0]]";
						// The Web Mercator WKT takes its central meridian in degrees, so the metre
						// x value is converted to a longitude first.
						cm = ((new ESRI.ArcGIS.Client.Projection.WebMercator()).ToGeographic(new MapPoint(cm, 0)) as MapPoint).X;
					}
					// Brings the longitude into [0, 360] so that cm - 180 gives a central meridian
					// in [-180, 180].
					while (cm > 360)
						cm -= 360;
					while (cm < 0)
						cm += 360;
					// InvariantCulture keeps the decimal point in the WKT number whatever the
					// current culture is.
					sref = new SpatialReference(string.Format(CultureInfo.InvariantCulture, projWkt, cm - 180));
					// Moves the extent so its left edge sits at -dateline and keeps its width.
					// With dateline 180, xmin 170 and xmax 200 become -180 and -150.
					xmax = xmax - (xmin + dateline);
					xmin = -dateline;
				}
				return new Envelope(xmin, extent.YMin, xmax, extent.YMax) { SpatialReference = sref };
			}
			return extent;
		}
	}
}
