using System;
using System.Runtime.Serialization;
using JSON = ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Geometry
{
	/// <summary> 
	/// Represents a geometry composed of a collection of points. 
	/// </summary> 
	[DataContract]
	public class MultiPoint : Geometry
	{
		private PointCollection points;

		/// <summary> 
		/// Creates and initializes a new instance of the MultiPoint class. 
		/// </summary> 
		public MultiPoint()
		{
			Points = new PointCollection();
		}

		/// <summary> 
		/// Creates and initializes a new instance of the MultiPoint class. 
		/// </summary> 
		/// <param name="points">The collection of points that describes this multipoint.</param> 
		public MultiPoint(PointCollection points)
			: this(points, (SpatialReference)null)
		{
		}

		/// <summary> 
		/// Creates and initializes a new instance of the MultiPoint class. 
		/// </summary> 
		/// <param name="points">The collection of points that describes this multipoint</param> 
		/// <param name="sref">The spatial reference of this multipoint</param> 
		public MultiPoint(PointCollection points, SpatialReference sref)
			: base()
		{
			if (points != null)
				Points = points;
			else
				Points = new PointCollection();
			if (sref != null)
				SpatialReference = sref;
		}

		/// <summary> 
		/// A collection of MapPoint objects. 
		/// </summary> 
		[DataMember]
		public PointCollection Points
		{
			get { return points; }
			set
			{
				// Detaching from the old collection keeps a replaced collection from still raising
				// this geometry's change event.
				if (points != null)
				{
					points.PointChanged -= coll_PointChanged;
					points.CollectionChanged -= coll_PointChanged;
				}
				points = value;
				if (points != null)
				{
					points.PointChanged += coll_PointChanged;
					// Both a point moving and the collection gaining or losing points count as a
					// geometry change.
					points.CollectionChanged += coll_PointChanged;
				}
			}
		}
		private void coll_PointChanged(object sender, EventArgs e)
		{
			raiseGeometryChanged();
		}

		/// <summary>
		/// True if the multipoint includes a Z value on any of its vertices.
		/// </summary>
		public bool HasZ 
		{
			get 
			{
				// A point with a NaN Z or M counts as having none; one real value anywhere makes
				// the whole multipoint report it.
				if (Points == null)
					return false;
				foreach (MapPoint p in Points)
					if (!double.IsNaN(p.Z))
						return true;
				return false;
			} 
		}

		/// <summary>
		/// True if the multipoint includes an M value on any of its vertices.
		/// </summary>
		public bool HasM
		{
			get
			{
				if (Points == null)
					return false;
				foreach (MapPoint p in Points)
					if (!double.IsNaN(p.M))
						return true;
				return false;
			}
		}

		/// <summary> 
		/// A rectangular envelope represeting the smaller rectangle that completely 
		/// covers this geometry. 
		/// </summary> 
		/// <value>The extent of this geometry.</value> 
		public override Envelope Extent
		{
			// Assumes Points is not null; the setter accepts null.
			get { return Points.GetEnvelope(); }
		}

		/// <summary>
		/// Creates a copy of this multipoint (not including attributes)
		/// </summary> 
		/// <returns>A deep copy of this object.</returns> 
		public MultiPoint Clone()
		{
			MultiPoint newMultiPoint = new MultiPoint();
			if (Points != null)
			{
				PointCollection newPoints = new PointCollection();
				foreach (MapPoint p in Points)
				{
					// Null entries are dropped, so the copy can hold fewer points than the source.
					if (p != null)
						newPoints.Add(p.Clone());
				}
				newMultiPoint.Points = newPoints;
			}
			if (SpatialReference != null)
				newMultiPoint.SpatialReference = SpatialReference.Clone();
			return newMultiPoint;
		}
	}
}
