using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Utils
{
    /// <summary>
    /// Utility methods for implementing edit tools using a vertex approach
    /// </summary>
    static class Snapping
    {
        /// <summary>
        /// Returns the vertex, or edge sample point when enableSnapToEdge is set, of g that lies
        /// closest to snapPoint and within maxDistance; otherwise null, with distanceSquared set to
        /// NaN. The distance reported is squared, so callers compare it against maxDistance *
        /// maxDistance.
        /// </summary>
        internal static MapPoint FindClosestVertex(this Geometry.Geometry g, MapPoint snapPoint, double maxDistance, out double distanceSquared, bool enableSnapToEdge, double mapResolution)
        {
            distanceSquared = double.NaN;
            Envelope extent = g.Extent;

            // Cheap envelope test before any per-vertex work; passing double.MaxValue as
            // maxDistance skips it, since adding it to a coordinate would overflow the bounds
            // check.
            if (
                maxDistance < double.MaxValue &&
                !IntersectTolerance(extent, snapPoint, maxDistance)
                )
            {
                return null;
            }

            MapPoint closestPnt = null;

            if (g is MapPoint)
            {
                closestPnt = g as MapPoint;
                distanceSquared = Math.Pow(closestPnt.X - snapPoint.X, 2) + Math.Pow(closestPnt.Y - snapPoint.Y, 2);
            }
            else if (g is Polygon)
            {
                closestPnt = FindClosestVertex((g as Polygon).Rings, snapPoint, maxDistance, out distanceSquared, enableSnapToEdge, mapResolution);
            }
            else if (g is Polyline)
            {
                closestPnt = FindClosestVertex((g as Polyline).Paths, snapPoint, maxDistance, out distanceSquared, enableSnapToEdge, mapResolution);
            }
            else if (g is MultiPoint)
            {
                closestPnt = FindClosestVertex((g as MultiPoint).Points, snapPoint, maxDistance, out distanceSquared, enableSnapToEdge, mapResolution);
            }

            // The collection overloads only prune by envelope, so the exact squared distance must
            // still be checked against the limit here.
            if (closestPnt != null)
            {
                // make sure it is within the max distance
                if (distanceSquared > maxDistance * maxDistance)
                {
                    distanceSquared = double.NaN;
                    return null;
                }
            }

            return closestPnt;
        }


        /// <summary>
        /// Picks the best result across rings or paths; parts that report NaN or return null are
        /// skipped, and an empty sequence leaves dist at PositiveInfinity.
        /// </summary>
        private static MapPoint FindClosestVertex(IEnumerable<PointCollection> pntColl, MapPoint p, double maxDistance, out double dist, bool enableSnapToEdge, double mapResolution)
        {
            MapPoint closestVertex = null;
            dist = double.PositiveInfinity;
            foreach(PointCollection pnts in pntColl)
            {
                double d = 0;
                MapPoint v = FindClosestVertex(pnts, p, maxDistance, out d, enableSnapToEdge, mapResolution);
                // Strict comparison keeps the first part found when two parts tie.
                if (v != null && dist > d)
                {
                    closestVertex = v;
                    dist = d;
                }
            }
            return closestVertex;
        }

        /// <summary>
        /// Starts at PositiveInfinity so the first vertex always wins the comparison; an empty
        /// collection returns null with that infinite distance.
        /// </summary>
        internal static MapPoint FindClosestVertex(this PointCollection pnts, MapPoint p, double maxDistance, out double distanceSquared, bool enableSnapToEdge, double mapResolution)
        {
            distanceSquared = double.PositiveInfinity;

            if (
                maxDistance < double.MaxValue &&
                !IntersectTolerance(pnts.GetEnvelope(), p, maxDistance)
                )
            {
                distanceSquared = double.NaN;
                return null;
            }

            MapPoint closestPnt = null;
            int idx = 0;

            foreach(MapPoint next in pnts)
            {
                // Check vertexes first
                double d = Math.Pow(next.X - p.X, 2) + Math.Pow(next.Y - p.Y, 2);

                // SnapToEdge sampling
                if (enableSnapToEdge && idx + 1 < pnts.Count)
                {
                    MapPoint s = next;
                    MapPoint e = pnts[idx + 1];

                    var snsPnts = GetPointsAlongLine(s, e, mapResolution);

                    double dist = 0;
                    // The sampled points are run through the same method, so they are
                    // envelope-pruned too; edge sampling is not repeated there because consecutive
                    // samples lie on one straight segment already checked.
                    MapPoint closestVertex = FindClosestVertex(snsPnts, p, maxDistance, out dist, enableSnapToEdge, mapResolution);

                    if (closestVertex != null && distanceSquared > dist)
                    {
                        closestPnt = closestVertex;
                        distanceSquared = dist;
                    }
                }

                // Check against vertex
                if (d < distanceSquared)
                {
                    distanceSquared = d;
                    closestPnt = next;
                }
                idx++;
            }
            return closestPnt;
        }

        /// <summary>
        /// Samples the segment at a spacing of twice mapResolution, always starting at start and
        /// never including end. Example: a 100 unit segment with mapResolution 2 gives ptCnt 25 and
        /// samples every 4 units.
        /// </summary>
        private static PointCollection GetPointsAlongLine(MapPoint start, MapPoint end, double mapResolution)
        {
            // Get the total distance between the start and end points
            // Assuming the spatial reference is projected
            double dX = end.X - start.X;
            double dY = end.Y - start.Y;

            // Truncating to int means segments shorter than one unit give len 0 and so no samples
            // at all.
            int len = (int)Math.Sqrt(Math.Pow(Math.Abs(dX), 2) + Math.Pow(Math.Abs(dY), 2));

            // Determine how many points to compare.  The more points we
            // have, the more accurate the returned results.  We'll only
            // check every denominator pixel.  So the if the line is 100 pixels
            // long, and the denominator is set to 2, we'll check 50 points, incrementing by 2.  
            // If the line is 7 pixels long, and the denominator is set to 3, 
            // we'll check 2 points.  If the line is ~2.5 pixels long, 
            // with the denominator set to 3, we'll just check the end points.
            double ptCnt = len / (2 * mapResolution);

            //find the dX and dY values for each point
            double dXnext = dX / ptCnt;
            double dYnext = dY / ptCnt;

            PointCollection snsPnts = new PointCollection();
            for (int i = 0; i < ptCnt; i++)
            {
                snsPnts.Add(new MapPoint(start.X + (dXnext * i), start.Y + (dYnext * i), start.SpatialReference));
            }
            return snsPnts;
        }

        /// <summary>
        /// Treats the snap tolerance as a square around snapPoint and reports whether it overlaps
        /// the envelope; touching edges count as overlapping.
        /// </summary>
        private static bool IntersectTolerance(this Envelope extent, MapPoint snapPoint, double maxDistance)
        {
            return 
                !(extent.XMin > snapPoint.X + maxDistance) && 
                !(extent.XMax < snapPoint.X - maxDistance) &&
                !(extent.YMin > snapPoint.Y + maxDistance) &&
                !(extent.YMax < snapPoint.Y - maxDistance);
        }
    }
}
