using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using System.Windows;
using System.Windows.Media;
namespace ESRI.ArcGIS.Client.Geometry
{
    /// <summary>
    /// A Polygon consists of any number of collections of three or more
    /// connected vertices.  
    /// Collections must be closed conforming to the Esri JSON specification.
    /// </summary>
    [DataContract]
    public class Polygon :Geometry
    {
        /// <summary>
        /// Each ring is an observed collection; every ring in it gets point-change handlers so that
        /// edits reset the cached extent.
        /// </summary>
        private ObservableCollection<PointCollection> rings;
        /// <summary>
        /// A cached union of the ring envelopes; it is set to null on any change and rebuilt lazily
        /// by Extent.
        /// </summary>
        private Envelope extent;

        /// <summary>
        /// Initializes a new instance of the <see cref="Polygon"/> class.
        /// </summary>
        public Polygon()
        {
            Rings = new ObservableCollection<PointCollection>();
        }
        /// <summary>
        /// Gets or sets a collection of point coordinate collections.  
        /// Each Rings collection is a list of points. 
        /// The first and last points in each ring must be the same.
        /// </summary>
        /// <value>The rings collection.</value>
        [DataMember(Name = "rings")]
        public ObservableCollection<PointCollection> Rings
        {
            get
            {
                return rings;
            }
            set
            {
                // Handlers are taken off the old collection before it is replaced, so a discarded
                // collection no longer raises events on this polygon.
                if (rings != null)
                {
                    rings.CollectionChanged -= new NotifyCollectionChangedEventHandler(Rings_CollectionChanged);
                    RemovePointCollectionEvents(rings);
                }
                rings = value;
                extent = null;

                if(rings != null)
                {
                    rings.CollectionChanged += new NotifyCollectionChangedEventHandler(Rings_CollectionChanged);
                    AddPointCollectionEvents(rings);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the polygon supports Z values.
        /// </summary>
        /// <value><c>true</c> if the polygon supports Z values; otherwise, <c>false</c>.</value>
        public bool HasZ
        {
            get
            {
                if (Rings == null)
                    return false;
                foreach (PointCollection ring in Rings)
                {
                    foreach (MapPoint p in ring)
                    {
                        // The polygon counts as having Z values if any single point has a non-NaN
                        // Z; the same rule applies to M.
                        if (!double.IsNaN(p.Z))
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the polygon supports M values.
        /// </summary>
        /// <value><c>true</c> if the polygon supports M values; otherwise, <c>false</c>.</value>
        public bool HasM
        {
            get
            {
                if (Rings == null)
                    return false;
                foreach (PointCollection ring in Rings)
                {
                    foreach (MapPoint p in ring)
                    {
                        if (!double.IsNaN(p.M))
                            return true;
                    }
                }
                return false;
            }
        }

        private void Rings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                RemovePointCollectionEvents(e.OldItems);
            }
            if (e.NewItems != null)
            {
                AddPointCollectionEvents(e.NewItems);
            }
            // A ring was added or removed, so the extent is invalidated before listeners are
            // notified.
            extent = null;
            raiseGeometryChanged();
        }

        private void RemovePointCollectionEvents(System.Collections.IEnumerable items)
        {
            foreach (var item in items)
            {
                var pc = item as PointCollection;
                if (pc != null)
                {
                    pc.PointChanged -= new EventHandler(coll_PointChanged);
                    pc.CollectionChanged -= new NotifyCollectionChangedEventHandler(coll_PointChanged);
                }
            }
        }

        private void AddPointCollectionEvents(System.Collections.IEnumerable items)
        {
            foreach (var item in items)
            {
                var pc = item as PointCollection;
                if (pc != null)
                {
                    pc.PointChanged += new EventHandler(coll_PointChanged);
                    pc.CollectionChanged += new NotifyCollectionChangedEventHandler(coll_PointChanged);
                }
            }
        }

        void coll_PointChanged(object sender, EventArgs e)
        {
            // Events are ignored from a collection that is no longer one of the rings.
            if (Rings.Contains(sender as PointCollection))
            {
                extent = null;
                raiseGeometryChanged();
            }
        }

        /// <summary>
        /// Gets the extent of the polygon.
        /// </summary>
        public override Envelope Extent
        {
            get
            {
                if (extent == null)
                {
                    // Null rings are skipped. With no non-null rings the extent stays null and is
                    // recomputed on every read.
                    foreach (PointCollection pc in Rings)
                    {
                        if (pc != null)
                        {
                            if (extent == null)
                            {
                                extent = pc.GetEnvelope();
                            }
                            else
                            {
                                extent = extent.Union(pc.GetEnvelope());
                            }
                        }
                    }
                }
                return extent;
            }
        }

        /// <summary>
        /// Clones this object.
        /// </summary>
        /// <returns>An identical copy.</returns>
        public Polygon Clone()
        {
            Polygon poly = new Polygon();
            if (Rings != null)
            {
                foreach(PointCollection pc in Rings)
                {
                    if (pc != null)
                    {
                        PointCollection newpc = new PointCollection();
                        foreach (MapPoint mp in pc)
                        {
                            // Null points are dropped from the copy, but null rings are kept, so
                            // the ring positions still match.
                            if (mp != null)
                            {
                                newpc.Add(mp.Clone());
                            }
                        }
                        poly.Rings.Add(newpc);
                    }
                    else
                    {
                        poly.Rings.Add(null);
                    }
                }
            }

            if (this.SpatialReference != null)
            {
                poly.SpatialReference = this.SpatialReference.Clone();
            }
            return poly;
        }
    }
}
