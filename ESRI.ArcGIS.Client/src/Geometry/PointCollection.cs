using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace ESRI.ArcGIS.Client.Geometry
{
	/// <summary>
	/// An ordered collection of points: a path of a <see cref="Polyline"/>, a ring of a
	/// <see cref="Polygon"/> or the points of a <see cref="MultiPoint"/>.
	/// </summary>
	[TypeConverter(typeof(PointCollectionConverter))]
	public class PointCollection : ObservableCollection<MapPoint>
	{
		/// <summary>
		/// Initializes an empty collection.
		/// </summary>
		public PointCollection()
		{
		}

		/// <summary>
		/// Initializes a collection holding the given points.
		/// </summary>
		public PointCollection(IEnumerable<MapPoint> points)
			: base(points)
		{
			foreach (MapPoint point in this)
				Attach(point);
		}

		/// <summary>
		/// Occurs when a point of the collection moves.
		/// </summary>
		public event EventHandler PointChanged;

		/// <summary>
		/// Gets whether the points run clockwise, with y up (the orientation of an outer ring).
		/// </summary>
		public bool IsClockwise
		{
			get
			{
				// Twice the signed area by the shoelace formula; it is negative for a clockwise ring.
				double sum = 0;
				for (int i = 0; i < Count; i++)
				{
					MapPoint p1 = this[i];
					MapPoint p2 = this[(i + 1) % Count];
					sum += (p2.X - p1.X) * (p2.Y + p1.Y);
				}
				return sum > 0;
			}
		}

		/// <summary>
		/// Returns the envelope of the points, or null when there are none.
		/// </summary>
		public Envelope GetEnvelope()
		{
			List<MapPoint> points = this.Where(p => p != null).ToList();
			if (points.Count == 0)
				return null;
			return new Envelope(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y))
			{
				SpatialReference = points[0].SpatialReference
			};
		}

		/// <summary>
		/// Returns a new collection with the same points in reverse order.
		/// </summary>
		public PointCollection Reverse()
		{
			return new PointCollection(Enumerable.Reverse(this));
		}

		/// <summary>
		/// Watches added points and stops watching removed ones.
		/// </summary>
		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
				foreach (MapPoint point in e.OldItems)
					Detach(point);
			if (e.NewItems != null)
				foreach (MapPoint point in e.NewItems)
					Attach(point);
			base.OnCollectionChanged(e);
		}

		/// <summary>
		/// Stops watching every point before the collection empties.
		/// </summary>
		protected override void ClearItems()
		{
			foreach (MapPoint point in this)
				Detach(point);
			base.ClearItems();
		}

		private void Attach(MapPoint point)
		{
			if (point != null)
				point.GeometryChanged += Point_GeometryChanged;
		}

		private void Detach(MapPoint point)
		{
			if (point != null)
				point.GeometryChanged -= Point_GeometryChanged;
		}

		private void Point_GeometryChanged(object sender, EventArgs e)
		{
			EventHandler handler = PointChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
