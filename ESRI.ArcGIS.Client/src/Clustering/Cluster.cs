using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.Clustering
{
    /// <summary>
    /// A group of graphics being clustered: its center in map units, the grid cell it was keyed
    /// by, and its graphics.
    /// </summary>
    internal class Cluster
    {
        public Cluster(double x, double y, int cx, int cy)
        {
            X = x;
            Y = y;
            this.cx = cx;
            this.cy = cy;
            Graphics = new List<Graphic>();
        }

        /// <summary>Gets or sets the x of the center.</summary>
        public double X { get; set; }

        /// <summary>Gets or sets the y of the center.</summary>
        public double Y { get; set; }

        /// <summary>The grid column of the cluster.</summary>
        public int cx;

        /// <summary>The grid row of the cluster.</summary>
        public int cy;

        /// <summary>Gets the graphics of the cluster.</summary>
        public IList<Graphic> Graphics { get; private set; }

        /// <summary>Gets the number of graphics in the cluster.</summary>
        public int Count
        {
            get { return Graphics.Count; }
        }
    }
}
