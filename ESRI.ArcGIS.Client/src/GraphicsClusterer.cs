/*
 * Groups graphics into grid-based clusters on a BackgroundWorker and reports the result through
 * OnClusteringCompleted. ClusterGraphicsAsync copies the input, and the worker runs
 * clusterMapPoints: graphics are binned into square cells one cluster diameter wide, measured from
 * the lowest X and Y, then clusters whose centres are closer than that diameter are merged pass
 * after pass until a pass merges nothing. The completion handler turns each one-graphic cluster
 * into that graphic and each larger one into a graphic made by the subclass's OnCreateGraphic.
 * Starting a new run or cancelling unhooks the previous worker's completion handler, so a
 * superseded run never reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Graphics;
using System.ComponentModel;

namespace ESRI.ArcGIS.Client
{
    using ESRI.ArcGIS.Client.Clustering;
    /// <summary>
    /// Provides methods for managing and clustering a set of graphics.
    /// </summary>
    public abstract class GraphicsClusterer : Clusterer
    {
        /// <summary>
        /// The live worker; replaced on each ClusterGraphicsAsync call and set to null by
        /// CancelAsync.
        /// </summary>
        private BackgroundWorker clusterThread;

        /// <summary>
        /// Gets or sets the clustering grid pixel radius used in the cluster calculation.
        /// </summary>
        public int Radius { get; set; }

        /// <summary>
        /// Create a new clusterer.
        /// </summary>
        public GraphicsClusterer()
        {
            // Default of 20 pixels; with a resolution of 10 map units per pixel this gives a
            // cluster diameter of 400 map units.
            Radius = 20;
        }
        #region IClusterer Members

        /// <summary>
        /// Cancels any processing in the clustering thread.
        /// </summary>
        public override void CancelAsync()
        {
            if (clusterThread != null && clusterThread.IsBusy)
            {
                // Unhooking before cancelling keeps a run that finishes anyway from raising
                // ClusteringCompleted; the work itself stops only where clusterMapPoints next
                // polls CancellationPending.
                clusterThread.RunWorkerCompleted -= clusterThread_RunWorkerCompleted;
                clusterThread.CancelAsync();
            }
            clusterThread = null;

        }

        /// <summary>
        /// Executes an asynchronous clustering task
        /// </summary>
        /// <param name="graphics">List of graphics to cluster</param>
        /// <param name="resolution">The map resolution.  This is used along with the <see cref="GraphicsClusterer.Radius"/> to calculate the cluster grid size.</param>
        public override void ClusterGraphicsAsync(System.Collections.Generic.IEnumerable<Graphic> graphics, double resolution)
        {
            // A null input completes at once, on the calling thread, with an empty collection, and
            // no worker is started.
            if (graphics == null)
            {
                OnClusteringCompleted(new GraphicCollection());
                return;
            }
            if (clusterThread != null)
            {
                // The previous run's result is dropped even if that run has already finished,
                // because its completion handler is unhooked first.
                clusterThread.RunWorkerCompleted -= clusterThread_RunWorkerCompleted;
                if (clusterThread.IsBusy)
                    clusterThread.CancelAsync();
                clusterThread = null;
            }

            clusterThread = new System.ComponentModel.BackgroundWorker() { WorkerSupportsCancellation = true };
            clusterThread.RunWorkerCompleted += clusterThread_RunWorkerCompleted;
            // The input is copied on the calling thread so the worker never enumerates the
            // caller's sequence while it may change.
            var graphicsClone = new System.Collections.Generic.List<Graphic>();
            foreach (var g in graphics)
            {
                graphicsClone.Add(g);
            }
            
            clusterThread.DoWork += (s, e) =>
            {
                // A null result from clusterMapPoints marks a cancelled run, and the completion
                // handler ignores it.
                e.Result = clusterMapPoints(graphicsClone, Radius, resolution, clusterThread);
            };

            clusterThread.RunWorkerAsync(new object[] { graphicsClone, resolution });
        }

        /// <summary>
        /// Creates the appropriate graphic to represent a cluster.
        /// </summary>
        /// <param name="cluster">The graphic collection representing the cluster</param>
        /// <param name="center">The center of all graphics in the cluster as calculated by the clustering algorithm.</param>
        /// <param name="maxClusterCount">The largest cluster size in the set of clusters.</param>
        /// <returns>The Graphic to represent the cluster</returns>
        protected abstract Graphic OnCreateGraphic(GraphicCollection cluster, MapPoint center, int maxClusterCount);

        /// <summary>
        /// In a UI app, BackgroundWorker raises this on the thread that called RunWorkerAsync, so
        /// OnCreateGraphic and ClusteringCompleted run there. Cancelled runs and null results raise
        /// no event.
        /// </summary>
        private void clusterThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Result != null)
            {
                var d = e.Result as System.Collections.Generic.Dictionary<int, Cluster>;
                if (d == null)
                    return;

                var gc = new GraphicCollection();
                var maxClusterCount = 0;
                
                //find largest cluster size
                foreach (var i in d.Keys)
                {
                    // The largest Count is passed to every OnCreateGraphic call, so a subclass can
                    // size each cluster's symbol against the biggest cluster.
                    maxClusterCount = Math.Max(d[i].Count, maxClusterCount);
                }

                //create graphics
                foreach (var i in d.Keys)
                {
                    if (d[i].Graphics.Count == 1)
                    {
                        var g = d[i].Graphics[0];
                        // A DGraphic wraps another graphic, its Owner, at a display geometry; the
                        // Owner is what gets drawn, and the wrapper's attributes and geometry are
                        // then cleared.
                        if (g is DGraphic)
                        {
                            var dg = g as DGraphic;
                            gc.Add(dg.Owner);
                            dg.Attributes = new ObservableDictionary();
                            dg.Geometry = null;
                        }
                        else
                        {
                            gc.Add(g);
                        }
                    }
                    else
                    {
                        //create a graphic representing the group
                        var newCollection = new GraphicCollection(DGraphic.GraphicEnumerator(d[i].Graphics));
                        // The cluster graphic sits at the merged centre; map tips are turned off,
                        // and the member collection is attached through ClusterProperty so
                        // templates and callers can reach the members.
                        var cGraphic = OnCreateGraphic(newCollection, new MapPoint(d[i].X, d[i].Y), maxClusterCount);
                        cGraphic.DisableMapTip = true;
                        cGraphic.SetValue(ClusterProperty, newCollection);
                        gc.Add(cGraphic);

                        //enumerate the clustered graphics and remove their attributes
                        foreach (var g in d[i].Graphics.OfType<DGraphic>())
                        {
                            // Only DGraphic wrappers are cleared here; plain member graphics keep
                            // their attributes and geometry.
                            g.Attributes = new ObservableDictionary();
                            g.Geometry=null;
                        }
                    }
                }
                OnClusteringCompleted(gc);
            }
        }
        #endregion

        /// <summary>
        /// The cell size is the diameter in map units, Radius times two times resolution: for
        /// example 20 * 2 * 10 = 400. Binning gives the first clusters, and merge passes repeat
        /// while a pass reports a merge. Cancellation is checked before each pass and at the end,
        /// and returns null.
        /// </summary>
        private static Dictionary<int, Cluster> clusterMapPoints(IEnumerable<Graphic> graphics, int Radius, double resolution, BackgroundWorker worker)
        {
            var m_diameter = Radius * 2 * resolution;
            var m_overlapExists = false;
            var lowerLeft = getLowerLeft(graphics);
            var m_orig = assignMapPointsToClusters(graphics, lowerLeft, m_diameter);
            do
            {
                if (worker.CancellationPending)
                    return null;
                m_orig = mergeOverlappingClusters(m_diameter, m_orig, lowerLeft, out m_overlapExists, worker);
            } while (m_overlapExists);

            if (worker.CancellationPending)
                return null;
            return m_orig;
        }

        /// <summary>
        /// One merge pass. Each non-empty cluster absorbs nearby clusters found in the cells around
        /// its old cell in m_orig, then is stored under the cell of its moved centre in a new
        /// dictionary. Clusters emptied by an earlier merge are skipped, so their keys drop out.
        /// Returns null when cancellation is pending.
        /// </summary>
        private static Dictionary<int, Cluster> mergeOverlappingClusters(double m_diameter, Dictionary<int, Cluster> m_orig, MapPoint lowerLeft, out bool m_overlapExists, BackgroundWorker worker)
        {
            m_overlapExists = false;

            var newDictionary = new Dictionary<int, Cluster>();
            foreach (var clusterId in m_orig.Keys)
            {
                var cluster = m_orig[clusterId];
                if (cluster.Count == 0)
                    continue;

                // The offsets are column and row steps from the cluster's current cell; any hit
                // closer than the diameter is merged into this cluster and sets the flag that
                // requests another pass.
                m_overlapExists = searchAndMerge(cluster, -1, 0, m_diameter, m_orig, m_overlapExists);
                m_overlapExists = searchAndMerge(cluster, 0, 1, m_diameter, m_orig, m_overlapExists);
                m_overlapExists = searchAndMerge(cluster, 0, -1, m_diameter, m_orig, m_overlapExists);
                m_overlapExists = searchAndMerge(cluster, 1, 1, m_diameter, m_orig, m_overlapExists);
                m_overlapExists = searchAndMerge(cluster, 1, -1, m_diameter, m_orig, m_overlapExists);
                m_overlapExists = searchAndMerge(cluster, -1, 1, m_diameter, m_orig, m_overlapExists);
                m_overlapExists = searchAndMerge(cluster, -1, -1, m_diameter, m_orig, m_overlapExists);

                // The merged centre can drift into another cell. The cell is recomputed from the
                // same origin and diameter used for binning and stored on the cluster for the next
                // pass's neighbour search.
                var cx = (int)Math.Round((cluster.X - lowerLeft.X) / m_diameter);
                var cy = (int)Math.Round((cluster.Y - lowerLeft.Y) / m_diameter);

                cluster.cx = cx;
                cluster.cy = cy;
                // The key packs the column above bit 16 and the row below it: cx 3 and cy 5 give
                // 196613.
                var index = (cx << 16) | cy;
                // When two clusters land on the same key, the later one is merged into the earlier
                // and another pass is run.
                Cluster existing;
                if (newDictionary.TryGetValue(index, out existing) && existing != cluster)
                {
                    merge(existing, cluster);
                    m_overlapExists = true;
                }
                else
                    newDictionary[index] = cluster;

                if (worker.CancellationPending)
                    return null;
            }

            return newDictionary;
        }

        /// <summary>
        /// Looks up the cell at offset (ox, oy) from the cluster's cell in m_orig. That cluster is
        /// merged in when it is non-empty, is a different object and its centre lies strictly
        /// within m_diameter. When nothing merges, the incoming flag is returned unchanged, so
        /// chained calls keep an earlier true.
        /// </summary>
        private static bool searchAndMerge(Cluster cluster, int ox, int oy, double m_diameter, Dictionary<int, Cluster> m_orig, bool m_overlapExists)
        {
            var left = cluster.cx + ox;
            var right = cluster.cy + oy;

            var index = (left << 16) | right;
            if (m_orig.ContainsKey(index) && m_orig[index].Count > 0)
            {
                var lhs = m_orig[index];
                var lhsX = lhs.X - cluster.X;
                var lhsY = lhs.Y - cluster.Y;
                var lhsdist = Math.Sqrt((lhsX * lhsX) + (lhsY * lhsY));
                if (lhsdist < m_diameter && lhs != cluster)
                {
                    m_overlapExists = true;
                    merge(cluster, lhs);
                }
            }
            return m_overlapExists;
        }

        /// <summary>
        /// Folds rhs into lhs. The new centre is the Count-weighted mean of both centres, computed
        /// before any graphics move: 3 at X 0 and 1 at X 4 give X 1. The graphic list of rhs is
        /// cleared afterwards.
        /// </summary>
        private static void merge(Cluster lhs, Cluster rhs)
        {
            var totalCount = lhs.Count + rhs.Count;
            lhs.X = ((lhs.Count) * lhs.X + (rhs.Count) * rhs.X) / totalCount;
            lhs.Y = ((lhs.Count) * lhs.Y + (rhs.Count) * rhs.Y) / totalCount;

            foreach (var gra in rhs.Graphics)
            {
                lhs.Graphics.Add(gra);
            }
            rhs.Graphics.Clear();
        }

        /// <summary>
        /// Gives the grid origin: the smallest X and the smallest Y over all graphics, each taken
        /// from the point itself or from its extent's centre. Null graphics, missing geometry or
        /// extent, and NaN coordinates are skipped. With no usable graphic, both coordinates stay
        /// at double.MaxValue.
        /// </summary>
        private static MapPoint getLowerLeft(IEnumerable<Graphic> graphics)
        {
            MapPoint result = new MapPoint(double.MaxValue, double.MaxValue);

            foreach (var graphic in graphics)
            {
                if (graphic == null || graphic.Geometry == null)
                    continue;

                var p = graphic.Geometry as MapPoint;
                if (p == null)
                {
                    var extent = graphic.Geometry.Extent;
                    if (extent == null)
                        continue;
                    p = extent.GetCenter();
                }

                if (double.IsNaN(p.X) || double.IsNaN(p.Y))
                    continue;

                result.X = Math.Min(result.X, p.X);
                result.Y = Math.Min(result.Y, p.Y);
            }

            return result;
        }
        
        /// <summary>
        /// Bins each graphic, by its point or its extent's centre, into the cell of that position
        /// relative to lowerLeft. Graphics without a geometry or extent end up in no cluster.
        /// </summary>
        private static Dictionary<int, Cluster> assignMapPointsToClusters(IEnumerable<Graphic> Sink, MapPoint lowerLeft, double m_diameter)
        {
            var dictionary = new Dictionary<int, Cluster>();

            
            MapPoint mapPoint = null;
            foreach (var graphic in Sink)
            {
                if (graphic.Geometry == null)
                    continue;

                if (graphic.Geometry is MapPoint)
                    mapPoint = graphic.Geometry as MapPoint;
                else
                {
                    var e = graphic.Geometry.Extent;
                    if (e == null) continue;
                    mapPoint = e.GetCenter();
                }

                //try to add to existing group or create new group
                var px = mapPoint.X;
                var py = mapPoint.Y;

                //Determine cluster location
                var cx = (int)Math.Round((px - lowerLeft.X) / m_diameter);
                var cy = (int)Math.Round((py - lowerLeft.Y) / m_diameter);

                //Add new item to dictionary with x and y as a key.
                //Create new clusters if necessary.
                var key = (cx << 16) | cy;
                if (dictionary.ContainsKey(key))
                {
                    var cluster = dictionary[key];
                    // Each later point pulls the centre halfway toward itself: centre 10 and point
                    // 20 give 15, then point 30 gives 22.5.
                    cluster.X = (cluster.X + px) / 2.0;
                    cluster.Y = (cluster.Y + py) / 2.0;
                    cluster.Graphics.Add(graphic);
                }
                else
                {
                    dictionary[key] = new Cluster(px, py, cx, cy);
                    dictionary[key].Graphics.Add(graphic);
                }
            }
            return dictionary;
        }

        private static bool Contains(Envelope Extent, MapPoint point)
        {
            // The bounds are inclusive on all four sides.
            return point.X >= Extent.XMin && point.X <= Extent.XMax && point.Y >= Extent.YMin && point.Y <= Extent.YMax;
        }
    }
}
