using System;
using System.Runtime.Serialization;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows;

namespace ESRI.ArcGIS.Client.Geometry
{
	/// <summary>
	/// Represents a pair of xy-coordinates
	/// </summary>
	[DataContract(Name = "point")]
	public class MapPoint : Geometry, IEquatable<MapPoint>
	{
		private double _x, _y;
		[OnDeserializing]
		internal void OnDeserializing(StreamingContext context)
		{
			// Set defaults; Needed because WCF deserialization, unlike DataContractJsonSerializer,
			// does not respect the default member values defined with {get;set;}
			_z = _m = double.NaN;
		}

		/// <summary> 
		/// Creates a new instance of a Point with undefined (NaN) x-y values 
		/// </summary> 
		public MapPoint()
			: this(double.NaN, double.NaN)
		{
		}

		/// <summary> 
		/// Creates a new instance of a Point with x-y values 
		/// </summary> 
		/// <param name="x">The horizontal value of the new instance's coordinates. <see cref="X"/></param> 
		/// <param name="y">The vertical value of the new instance's coordinates. <see cref="Y"/></param> 
		public MapPoint(double x, double y)
			: this(x, y, double.NaN, double.NaN, null)
		{
		}

		/// <summary> 
		/// Creates a new instance of a Point with x-y values 
		/// </summary> 
		/// <param name="x">The horizontal value of the new instance's coordinates. <see cref="X"/></param> 
		/// <param name="y">The vertical value of the new instance's coordinates. <see cref="Y"/></param>
		/// <param name="sref">The spatial reference of the new point. <see cref="SpatialReference"/></param>
		public MapPoint(double x, double y, SpatialReference sref)
			: this(x, y, double.NaN, double.NaN, sref)
		{
		}


		private double _z = double.NaN;
		private double _m = double.NaN;
		/// <summary>
		/// Point coordinates; provided in the Esri JSON Point geometry representation.
		/// </summary>
		/// <param name="x">The horizontal value of the new instance's coordinates. <see cref="X"/></param> 
		/// <param name="y">The vertical value of the new instance's coordinates. <see cref="Y"/></param> 
		/// <param name="z">The height value of the new instance's coordinates. <see cref="Z"/></param> 
		/// <param name="m">The measure value of the new instance's coordinates. <see cref="M"/></param> 
		/// <param name="sref">The spatial reference of the new point. <see cref="SpatialReference"/></param>
		public MapPoint(double x, double y, double z, double m, SpatialReference sref = null)
		{
			_x = x;
			_y = y;
			_z = z;
			_m = m;

			if (sref != null)
				SpatialReference = sref;
		}

		/// <summary> 
		/// Represents the horizontal value of the point. 
		/// </summary> 
		[DataMember(Name = "x")]
		public double X
		{
			get { return _x; }
			set
			{
				// Setting an equal value raises no change event. Setting NaN over NaN always
				// raises one, since NaN never equals itself.
				if (_x != value)
				{
					_x = value;
					raiseGeometryChanged();
				}
			}
		}

		/// <summary> 
		/// Represents the vertical value of the point. 
		/// </summary> 
		[DataMember(Name = "y")]
		public double Y
		{
			get { return _y; }
			set
			{
				if (_y != value)
				{
					_y = value;
					raiseGeometryChanged();
				}
			}
		}

		/// <summary>
		/// Moves the point to a new location based on the arguments
		/// </summary>
		/// <param name="x">The x-component of the new location</param>
		/// <param name="y">The y-component of the new location  </param>
		public void MoveTo(double x, double y) {
			// Both coordinates change before a single change event, so listeners never see a
			// half-moved point.
			if (_y != y || _x != x)
			{
				_y = y;
				_x = x;
				raiseGeometryChanged();
			}
		}

		/// <summary> 
		/// An optional property that indicates the height above the horizontal 
		/// reference plane. 
		/// </summary> 
		[DataMember(Name = "z", EmitDefaultValue = false, IsRequired = false, Order = 3)]
		[System.ComponentModel.DefaultValue(double.NaN)]
		public double Z
		{
			get { return _z; }
			// Unlike X and Y, changing Z or M raises no geometry change event.
			set { _z = value; }
		}

		/// <summary> 
		/// An optional property that represents the location of the measured value. 
		/// </summary> 
		[DataMember(Name = "m", EmitDefaultValue = false, IsRequired = false, Order = 4)]
		[System.ComponentModel.DefaultValue(double.NaN)]
		public double M
		{
			get { return _m; }
			set { _m = value; }
		}

		/// <summary> 
		/// A rectangular envelope represeting the smaller rectangle that completely 
		/// covers this geometry. 
		/// </summary> 
		/// <value>The extent of this geometry.</value> 
		public override Envelope Extent
		{
			get
			{
				// A point with an undefined coordinate has no extent.
				if (double.IsNaN(X) || double.IsNaN(Y))
					return null;
				return new Envelope { XMin = X, XMax = X, YMin = Y, YMax = Y, SpatialReference = SpatialReference };
			}
		}

		///<inheritdoc/>
		public override string ToString()
		{
			if (SpatialReference != null)
			{
				return string.Format(System.Globalization.CultureInfo.InvariantCulture,
					"Point[X={0}, Y={1}, {2}]", X, Y, SpatialReference.WKID >= 1 || string.IsNullOrEmpty(SpatialReference.WKT) ? "WKID=" + SpatialReference.WKID : "WKT=" + SpatialReference.WKT);
			}
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Point[X={0}, Y={1}]", X, Y);
		}

		/// <summary>
		/// The mathematical equality test against another MapPoint
		/// </summary>
		/// <param name="other">the other MapPoint to test</param>
		/// <returns>True if the points are the same geographic location and spatial references</returns>
		public bool Equals(MapPoint other)
		{
			if (other == null)
				return false;
			if (!SpatialReference.AreEqual(SpatialReference, other.SpatialReference, true))
				return false;

			// X and Y use ==, so two NaN coordinates are unequal, while Z and M use Equals, under
			// which NaN matches NaN.
			return (X == other.X) && (Y == other.Y) && this.Z.Equals(other.Z) && this.M.Equals(other.M);
		}

		/// <summary> 
		/// Creates a copy of this Point (not including attributes). 
		/// </summary> 
		/// <returns>A deep copy of this object.</returns> 
		public MapPoint Clone()
		{
			// The spatial reference is cloned separately so the copy does not share it with the
			// source.
			MapPoint newPoint = new MapPoint(X, Y) { Z = Z, M = M };
			if (SpatialReference != null)
				newPoint.SpatialReference = SpatialReference.Clone();
			return newPoint;
		}
	}
}
