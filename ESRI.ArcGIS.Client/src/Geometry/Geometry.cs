using System;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Client.Geometry
{
	/// <summary>
	/// The base class of the geometry types: a shape with a spatial reference and an extent.
	/// </summary>
	[DataContract]
	[KnownType(typeof(MapPoint))]
	[KnownType(typeof(MultiPoint))]
	[KnownType(typeof(Polyline))]
	[KnownType(typeof(Polygon))]
	[KnownType(typeof(Envelope))]
	public abstract class Geometry
	{
		private SpatialReference spatialReference;

		/// <summary>
		/// Gets or sets the spatial reference of the geometry.
		/// </summary>
		[DataMember(Name = "spatialReference", EmitDefaultValue = false)]
		public SpatialReference SpatialReference
		{
			get { return spatialReference; }
			set
			{
				if (spatialReference != value)
				{
					spatialReference = value;
					raiseGeometryChanged();
				}
			}
		}

		/// <summary>
		/// Gets the smallest envelope that covers the geometry.
		/// </summary>
		public abstract Envelope Extent { get; }

		/// <summary>
		/// Occurs when the shape or the spatial reference of the geometry changes.
		/// </summary>
		public event EventHandler GeometryChanged;

		/// <summary>
		/// Raises <see cref="GeometryChanged"/>.
		/// </summary>
		protected void raiseGeometryChanged()
		{
			EventHandler handler = GeometryChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Returns a deep copy of a geometry, or null for null.
		/// </summary>
		public static Geometry Clone(Geometry geometry)
		{
			if (geometry is MapPoint)
				return (geometry as MapPoint).Clone();
			if (geometry is MultiPoint)
				return (geometry as MultiPoint).Clone();
			if (geometry is Polyline)
				return (geometry as Polyline).Clone();
			if (geometry is Polygon)
				return (geometry as Polygon).Clone();
			if (geometry is Envelope)
				return (geometry as Envelope).Clone();
			return null;
		}

		/// <summary>
		/// Moves a geometry that crosses or lies beyond the dateline of its spatial reference back
		/// into the range of the central meridian, splitting it at the dateline where needed.
		/// </summary>
		public static Geometry NormalizeCentralMeridian(Geometry geometry)
		{
			return Utils.Normalization.Normalize(geometry);
		}
	}
}
