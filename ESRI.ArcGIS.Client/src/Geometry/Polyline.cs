using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client.Geometry
{
	/// <summary>
	/// A <see cref="Geometry"/> representing a 2-dimensional line made up of one or more connected lines.
	/// </summary>
    [DataContract]
    public class Polyline : Geometry
	{
        private Envelope extent;
        private ObservableCollection<PointCollection> paths;

		/// <summary>
		/// Initializes a new instance of the <see cref="Polyline"/> class.
		/// </summary>
		public Polyline()
		{
			Paths = new ObservableCollection<PointCollection>();
		}
        /// <summary>
        /// Any change to the path list rewires the per-path listeners, discards the cached extent
        /// and raises GeometryChanged.
        /// </summary>
        private void Paths_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                RemovePointCollectionEvents(e.OldItems);
            if (e.NewItems != null)
                AddPointCollectionEvents(e.NewItems);
            extent = null;
            raiseGeometryChanged();            
        }

        /// <summary>
        /// Non-PointCollection entries, including nulls, are skipped when unsubscribing.
        /// </summary>
        private void RemovePointCollectionEvents(IEnumerable items)
        {
            PointCollection point;
            foreach (var item in items)
            {
                point = item as PointCollection;
                if (point != null)
                {
                    point.PointChanged -= coll_PointChanged;
                    point.CollectionChanged -= coll_PointChanged;
                }
            }
        }

        /// <summary>
        /// Each path is subscribed to both point edits and point additions or removals, and both
        /// route to the same handler.
        /// </summary>
        private void AddPointCollectionEvents(IEnumerable items)
        {
            PointCollection point;
            foreach (var item in items)
            {
                point = item as PointCollection;
                if (point != null)
                {
                    point.PointChanged +=coll_PointChanged;
                    point.CollectionChanged += coll_PointChanged;
                }
            }
        }

        /// <summary>
        /// Only paths still in Paths are acted on. Events from a detached collection are ignored
        /// even if they are still wired.
        /// </summary>
        void coll_PointChanged(object sender, EventArgs e)
        {
            if (Paths.Contains(sender as PointCollection))
            {
                extent = null;
                raiseGeometryChanged();
            }
        }
        
        /// <summary>
        /// The coodinates of the Geometry
        /// </summary>
        [DataMember(Name = "paths")]
        public ObservableCollection<PointCollection> Paths 
        {get
            {
                return paths;
            }

            set
            {
                // Listeners on the old collection are unhooked before it is replaced, so edits to
                // a discarded list cannot invalidate this geometry.
                if (paths != null)
                {
                    paths.CollectionChanged -= Paths_CollectionChanged;
                    RemovePointCollectionEvents(paths);
                }
                // Assigning null is allowed. Extent then throws on enumeration, while HasZ and
                // HasM return false.
                paths = value;
                extent = null;
                if (paths != null)
                {
                    paths.CollectionChanged += Paths_CollectionChanged;
                    AddPointCollectionEvents(paths);
                }
            }
        }

        /// <summary>
        /// Returns a value indicating whether or not the <see cref="Polyline"/> has Z-values.
        /// </summary>
        /// <remarks>
        /// A Polyline has Z-values if at least one MapPoint has non-null Z-value.  If the Z-value of
        /// a MapPoint is NaN then that MapPoint is considered to not have a Z-value.
        /// </remarks>
        public bool HasZ
        {
            // A single point whose Z is not NaN is enough to return true.
            get 
            {
                if (this.Paths == null)
                    return false;
                foreach (PointCollection points in this.Paths)
                    foreach (MapPoint point in points)
                        if (!Double.IsNaN(point.Z))
                            return true;
                return false;
            }
        }

        /// <summary>
        /// Returns a value indicating whether or not the <see cref="Polyline"/> has M-values.
        /// </summary>
        /// <remarks>
        /// A Polyline has M-values if at least one MapPoint has non-null M-value.  If the M-value of
        /// a MapPoint is NaN then that MapPoint is considered to not have a M-value.
        /// </remarks>
        public bool HasM
        {
            get 
            {
                if (this.Paths == null)
                    return false;
                foreach (PointCollection points in this.Paths)
                    foreach (MapPoint point in points)
                        if (!Double.IsNaN(point.M))
                            return true;
                return false;
            }
        }

        /// <summary>
        /// Gets the <see cref="Envelope"/> representing the extent of the 
        /// <see cref="Polyline"/>.
        /// </summary>
        public override Envelope Extent 
        {
            // The extent is computed lazily and cached until a path or point changes. With no
            // paths it stays null.
            get 
            {
                if (extent == null)
                {
                    // The result is the union of each path's envelope. For example, paths spanning
                    // x 0 to 2 and x 5 to 9 give an extent from x 0 to 9.
                    foreach (var points in Paths)
                    {
                        if (extent == null)
                            extent = points.GetEnvelope();
                        else
                            extent = extent.Union(points.GetEnvelope());
                    }
                }
                return extent;
            }
        }

        /// <summary>
        /// Returns a copy of the <see cref="Polyline"/> instance.
        /// </summary>
        /// <returns>A new <see cref="Polyline"/> instance that represents the same shape as the original.</returns>
        public Polyline Clone()
        {
            // The new instance has its own listeners wired, so edits to the clone do not affect
            // this instance.
            Polyline clone = new Polyline();

            // Clone the Paths Property.
            if (this.Paths != null)
            {
                foreach (var path in this.Paths)
                {
                    if (path != null)
                    {
                        PointCollection points = new PointCollection();
                        foreach (var point in path)
                        {
                            // Null points are dropped from the copy, while null paths are
                            // preserved as null entries.
                            if (point != null)
                            {
                                points.Add(point.Clone());
                            }
                        }
                        clone.Paths.Add(points);
                    }
                    else
                    {
                        clone.Paths.Add(null);
                    }
                }
            }

            // Clone the SpatialReference Property.
            if (this.SpatialReference != null)
                clone.SpatialReference = this.SpatialReference.Clone();

            return clone;
        }
    }
}
