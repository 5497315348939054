using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Runtime.Serialization.Json;

using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Utils;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client.Tasks
{
    using Geometry = ESRI.ArcGIS.Client.Geometry.Geometry;

    /// <summary>
    /// Allows task interactions with a geometry service implementation exposed as a REST endpoint.
    /// </summary>
    public sealed class GeometryService : TaskBase, IProjectionService
    {
        #region Intersect
        /// <summary>
        /// Holds the last intersect result. The public setter raises PropertyChanged so that bound
        /// views update.
        /// </summary>
        private IList<Graphic> intersectLastResult;
        /// <summary>
        /// Result of a <see cref="Intersect(IList&lt;Graphic&gt;, Geometry)"/> or <see cref="IntersectAsync(IList&lt;Graphic&gt;, Geometry)"/>.
        /// </summary>
        public IList<Graphic> IntersectLastResult
        {
            get
            {
                return intersectLastResult;
            }
            // The setter is private, so only this class's operations replace the result.
            private set
            {
                intersectLastResult = value;
                OnPropertyChanged("IntersectLastResult");
            }
        }

        /// <summary>
        /// <para>Determines the spatial intersection of an input array (geometries) and a single geometry 
        /// (the client) in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="geometries">Collection of geometries</param>
        /// <param name="geometry">Geometry</param>
        /// <returns>List of graphics retrieved from query task</returns>
        public IList<Graphic> Intersect(IList<Graphic> geometries, Geometry geometry)
        {
            // The Url check comes before argument checks here, so an unset Url is reported even
            // when the arguments are also bad.
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);

            // Building the parameters validates the inputs. That must happen before geometries[0]
            // is read below.
            Dictionary<string, string> param = GetIntersectParameter(geometries, geometry);
            // The last argument to Request is false for every synchronous operation in this class.
            string resText = Request(Url + "/intersect", param, false);
            // No geometry type is passed, and the results take the first input graphic's
            // reference.
            this.IntersectLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, null, geometries[0].Geometry.SpatialReference);
            return IntersectLastResult;
        }

        /// <summary>
        /// Determines the spatial intersection of an input array (geometries), a single geometry (the client) 
        /// in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="geometries">Collection of geometries</param>
        /// <param name="geometry">Geometry</param>
        public void IntersectAsync(IList<Graphic> geometries, Geometry geometry)
        {
            IntersectAsync(geometries, geometry, null);
        }

        /// <summary>
        /// Determines the spatial intersection of an input array (geometries), a single geometry (the client) 
        /// in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="geometries">Collection of geometries</param>
        /// <param name="geometry">Geometry</param>
        /// <param name="userToken">userToken</param>
        public void IntersectAsync(IList<Graphic> geometries, Geometry geometry, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            // The parameters are built before geometries[0] is read for the state array, so a null
            // or empty list fails with ArgumentNullException rather than an index or
            // null-reference error.
            Dictionary<string, string> param = GetIntersectParameter(geometries, geometry);
            SubmitRequest(Url + "/intersect", param,
                intersect_Completed,
                new object[] {geometries[0].Geometry.SpatialReference, userToken });
        }

        private Dictionary<string, string> GetIntersectParameter(IList<Graphic> geometries, Geometry geometry)
        {
            if (geometries == null || geometries.Count == 0)
                throw new ArgumentNullException("geometries", Resources.Generic_RequiredParameterIsNullOrEmpty);

            if (geometry == null)
                throw new ArgumentNullException("geometry", Resources.Generic_RequiredParameterIsNullOrEmpty);

            GeometryType type;
            return new Dictionary<string, string>
            {
                { "sr", ArcGISJsonWriter.GetSpatialReference(geometries) },
                { "geometries", ArcGISJsonWriter.GraphicsToJson(geometries, false, out type) },
                { "geometry", ArcGISJsonWriter.GeometryToJson(geometry, true, false) }
            };
        }

        private void intersect_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            // A transport error ends the call here, so neither the result nor the completion event
            // is touched.
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            // CheckForServiceError returns true once it has itself reported a service-side error.
            // Returning keeps the last result unchanged in that case.
            if (CheckForServiceError(e, state[1]))
                return;

            intersectLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, null, state[0] as SpatialReference);

            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(intersectLastResult, state[1]);
            OnIntersectCompleted(result);
        }

        /// <summary>
        /// Raised when the Intersect results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> IntersectCompleted;

        /// <summary>
        /// Copying to a local is not done, so the handler is read twice. The null check keeps a
        /// call with no subscribers from throwing.
        /// </summary>
        private void OnIntersectCompleted(GraphicsEventArgs args)
        {
            if (IntersectCompleted != null)
                IntersectCompleted(this, args);
        }
        #endregion

        #region Distance

        /// <summary>
        /// Starts at 0 until a distance call finishes. It is -1 when a response had no distance.
        /// </summary>
        private double distanceLastResult;
        /// <summary>
        /// Result of the last call to the <see cref="Distance"/> service task.
        /// </summary>
        /// <value>The distance result.</value>
        public double DistanceLastResult
        {
            get
            {
                return distanceLastResult;
            }
            private set
            {
                distanceLastResult = value;
                OnPropertyChanged("DistanceLastResult");
            }
        }

        /// <summary>
        /// Determines the 2D euclidean distance between two geomtries in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="geometry1">Geometry1</param>
        /// <param name="geometry2">Geometry2</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Distance</returns>
        public double Distance(Geometry geometry1, Geometry geometry2, DistanceParameters parameters)
        {
            if (geometry1 == null)
            {
                throw new ArgumentNullException("geometry1",
                    Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            if (geometry2 == null)
            {
                throw new ArgumentNullException("geometry2",
                    Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            // Only geometry1's spatial reference is required, because it alone supplies the sr
            // parameter.
            if (geometry1.SpatialReference == null)
            {
                throw new ArgumentNullException("geometry1.SpatialReference",
                    Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);

            Dictionary<string, string> param = GetDistanceParameters(geometry1, geometry2, parameters);
            string resText = Request(Url + "/distance", param, false);
            this.DistanceLastResult = deserializeDistance(resText);
            return DistanceLastResult;
        }

        /// <summary>
        /// Determines the 2D euclidean distance between two geomtries in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="geometry1">Geometry1</param>
        /// <param name="geometry2">Geometry2</param>
        /// <param name="parameters">Parameters</param>
        public void DistanceAsync(Geometry geometry1, Geometry geometry2, DistanceParameters parameters)
        {
            DistanceAsync(geometry1, geometry2, parameters, null);
        }

        /// <summary>
        /// Determines the 2D euclidean distance between two geomtries in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="geometry1">Geometry1</param>
        /// <param name="geometry2">Geometry2</param>
        /// <param name="parameters">Parameters</param>
        /// <param name="userToken">UserToken</param>
        public void DistanceAsync(Geometry geometry1, Geometry geometry2, DistanceParameters parameters, object userToken)
        {
            if (geometry1 == null)
            {
                throw new ArgumentNullException("geometry1",
                    Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            if (geometry2 == null)
            {
                throw new ArgumentNullException("geometry2",
                    Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            if (geometry1.SpatialReference == null)
            {
                throw new ArgumentNullException("geometry1.SpatialReference",
                    Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);

            Dictionary<string, string> param = GetDistanceParameters(geometry1, geometry2, parameters);
            SubmitRequest(Url + "/distance", param,
                distance_Completed,
                userToken);
        }

        private Dictionary<string, string> GetDistanceParameters(Geometry geometry1, Geometry geometry2, DistanceParameters parameters)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            // The first geometry is wrapped in a single-graphic list because GetSpatialReference
            // takes graphics. sr therefore comes from geometry1 alone.
            IList<Graphic> g = new List<Graphic> { new Graphic { Geometry = geometry1 } };
            param.Add("sr", ArcGISJsonWriter.GetSpatialReference(g));
            param.Add("geometry1", ArcGISJsonWriter.GeometryToJson(geometry1, true));
            param.Add("geometry2", ArcGISJsonWriter.GeometryToJson(geometry2, true));
            // Parameters are optional. Without them, neither a unit nor a geodesic flag is sent.
            if (parameters != null)
            {
                if (parameters.DistanceUnit != null)
                {
                    // The unit is sent as the numeric value of the enum. This relies on the enum's
                    // numbers matching the service's unit codes.
                    param.Add("distanceUnit", ((int)parameters.DistanceUnit.Value).ToString());
                }
                if (parameters.Geodesic)
                {
                    // The flag is added only when true. bool.ToString() writes "True", and when
                    // the flag is false nothing is sent, leaving the service default.
                    param.Add("geodesic", parameters.Geodesic.ToString());
                }
            }
            return param;
        }

        private void distance_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            // The distance state is the bare token, so it goes straight into TaskFailedEventArgs.
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }
            if (CheckForServiceError(e, e.UserState))
                return;

            // 2. Parse the json
            this.distanceLastResult = deserializeDistance(e.Result);
            // Now fire the distance event.
            DistanceEventArgs result = new DistanceEventArgs(distanceLastResult, e.UserState);
            OnDistanceCompleted(result);
        }

        private double deserializeDistance(string result)
        {
            // -1 is the value returned when the response is not a JSON object or has no "distance"
            // key. A real distance is never negative, so callers can tell the two apart.
            double distance = -1;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var o = serializer.DeserializeObject(result) as IDictionary<string, object>;
            if (o != null && o.ContainsKey("distance"))
            {
                object responseDistance = o["distance"];
                // Invariant culture keeps the conversion independent of the machine's decimal
                // separator. This matters when the value arrives as a string.
                distance = Convert.ToDouble(responseDistance, CultureInfo.InvariantCulture);
            }
            return distance;
        }

        /// <summary>
        /// Raised when the Distance results are completed.
        /// </summary>
        public event EventHandler<DistanceEventArgs> DistanceCompleted;

        private void OnDistanceCompleted(DistanceEventArgs args)
        {
            if (DistanceCompleted != null)
                DistanceCompleted(this, args);
        }

        #endregion

        #region ConvexHull

        private Geometry convexHullLastResult;
        /// <summary>
        /// Result of a <see cref="ConvexHull(IList&lt;Graphic&gt;)"/> or <see cref="ConvexHullAsync(IList&lt;Graphic&gt;)"/>.
        /// </summary>
        public Geometry ConvexHullLastResult
        {
            get
            {
                return convexHullLastResult;
            }
            private set
            {
                convexHullLastResult = value;
                OnPropertyChanged("ConvexHullLastResult");
            }
        }

        /// <summary>
        /// <para>Determines the smallest convex geometry that contains all the input geometries 
        /// in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        /// <returns>Geometry</returns>
        public Geometry ConvexHull(IList<Graphic> graphics)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetConvexHullParameter(graphics);
            string result = Request(Url + "/convexHull", param, false);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The convex hull response is a single geometry object, not a graphics array, so it is
            // parsed directly as a geometry.
            var geom = serializer.DeserializeObject(result) as IDictionary<string, object>;
            // The hull is returned in the first graphic's spatial reference. That graphic was
            // validated as present by GetConvexHullParameter.
            this.ConvexHullLastResult = ArcGISJsonReader.JsonToGeometry(geom, graphics[0].Geometry.SpatialReference);
            return ConvexHullLastResult;
        }

        /// <summary>
        /// Determines the smallest convex geometry that contains all the input geometries 
        /// in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        public void ConvexHullAsync(IList<Graphic> graphics)
        {
            ConvexHullAsync(graphics, null);
        }

        /// <summary>
        /// Determines the smallest convex geometry that contains all the input geometries 
        /// in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        /// <param name="userToken">UserToken</param>
        public void ConvexHullAsync(IList<Graphic> graphics, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetConvexHullParameter(graphics);
            SubmitRequest(Url + "/convexHull", param,
                convexHull_Completed,
                new object[] {graphics[0].Geometry.SpatialReference, userToken });
        }

        private Dictionary<string, string> GetConvexHullParameter(IList<Graphic> graphics)
        {
            // An empty list is also rejected, because graphics[0] supplies the result's reference.
            if (graphics == null || graphics.Count == 0)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            GeometryType type;
            return new Dictionary<string, string>
            {
                { "sr", ArcGISJsonWriter.GetSpatialReference(graphics) },
                { "geometries", ArcGISJsonWriter.GraphicsToJson(graphics, false, out type) },
            };
        }

        private void convexHull_Completed(object sender, WebRequest.RequestEventArgs e)
        {

            object[] state = (object[])e.UserState;
            // On failure, the token from state[1] reaches TaskFailed, and the last result keeps
            // its previous value.
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Same single-geometry parsing as the synchronous ConvexHull.
            var geom = serializer.DeserializeObject(e.Result) as IDictionary<string, object>;
            this.ConvexHullLastResult = ArcGISJsonReader.JsonToGeometry(geom, state[0] as SpatialReference);
            // Now fire the geometry event.
            GeometryEventArgs result = new GeometryEventArgs(this.ConvexHullLastResult, state[1]);
            OnConvexHullCompleted(result);
        }

        /// <summary>
        /// Raised when the ConvexHull results are completed.
        /// </summary>
        public event EventHandler<GeometryEventArgs> ConvexHullCompleted;

        private void OnConvexHullCompleted(GeometryEventArgs args)
        {
            if (ConvexHullCompleted != null)
                ConvexHullCompleted(this, args);
        }
        #endregion

        #region Cut
        private IList<Graphic> cutLastResult;
        /// <summary>
        /// Result of a <see cref="Cut(IList&lt;Graphic&gt;, Polyline, out int[])"/> or <see cref="CutAsync(IList&lt;Graphic&gt;, Polyline)"/>.
        /// </summary>
        public IList<Graphic> CutLastResult
        {
            get
            {
                return cutLastResult;
            }
            private set
            {
                cutLastResult = value;
                OnPropertyChanged("CutLastResult");
            }
        }
        /// <summary>
        /// <para>Cuts a target collection of polyline using a cutter polyline in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="target">Target polyline Collection</param>
        /// <param name="cutter">Cutter Polyline</param>
        /// <param name="CutIndexes">CutIndexes</param>
        /// <returns>Polyline collection</returns>
        public IList<Graphic> Cut(IList<Graphic> target, Polyline cutter, out int[] CutIndexes)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetCutParameter(target, cutter);
            string resText = Request(Url + "/cut", param, false);
            // The out overload also yields the cut indexes. Each one gives the target index that
            // the matching result piece came from.
            this.CutLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, null, target[0].Geometry.SpatialReference, out CutIndexes);
            return CutLastResult;
        }

        /// <summary>
        /// Cuts a target collection of polyline using a cutter polyline in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="target">Target polyline Collection</param>
        /// <param name="cutter">Cutter Polyline</param>
        public void CutAsync(IList<Graphic> target, Polyline cutter)
        {
            CutAsync(target, cutter, null);
        }

        /// <summary>
        /// Cuts a target collection of polyline using a cutter polyline in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="target">Target polyline Collection</param>
        /// <param name="cutter">Cutter Polyline</param>
        /// <param name="userToken">UserToken</param>
        public void CutAsync(IList<Graphic> target, Polyline cutter, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetCutParameter(target, cutter);
            SubmitRequest(Url + "/cut", param,
                cut_Completed,
                new object[] {target[0].Geometry.SpatialReference, userToken });
        }

        private Dictionary<string, string> GetCutParameter(IList<Graphic> target, Polyline cutter)
        {
            // Empty targets are rejected for the same reason: target[0] supplies the result
            // reference.
            if (target == null || target.Count == 0)
                throw new ArgumentNullException("target", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (cutter == null)
                throw new ArgumentNullException("cutter", Resources.Generic_RequiredParameterIsNullOrEmpty);
            GeometryType type;
            return new Dictionary<string, string>
            {
                { "sr", ArcGISJsonWriter.GetSpatialReference(target) },
                { "target", ArcGISJsonWriter.GraphicsToJson(target, false, out type) },
                { "cutter", ArcGISJsonWriter.PolylineToJson(cutter, false) }
            };
        }

        private void cut_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;

            int[] cutIndexes;
            // The cut indexes are passed alongside the graphics in CutEventArgs so handlers can
            // map each piece back to its target.
            this.CutLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, null, state[0] as SpatialReference, out cutIndexes);

            // Now fire the geometry event.
            CutEventArgs result = new CutEventArgs(CutLastResult, state[1], cutIndexes);
            OnCutCompleted(result);
        }

        /// <summary>
        /// Raised when the Cut results are completed.
        /// </summary>
        public event EventHandler<CutEventArgs> CutCompleted;

        private void OnCutCompleted(CutEventArgs args)
        {
            if (CutCompleted != null)
                CutCompleted(this, args);
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GeometryService"/> class.
        /// </summary>
        public GeometryService() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeometryService"/> class.
        /// </summary>
        /// <param name="Url">The URL.</param>
        public GeometryService(string Url)
            : base(Url)
        {
        }

        #endregion

        #region Lengths

        /// <summary>
        /// Null until the first Lengths call, then a fresh list per call.
        /// </summary>
        private List<double> lengthsLastResult;
        /// <summary>
        /// Result of a <see cref="Lengths(IList&lt;Graphic&gt;, LinearUnit?, bool)"/> or <see cref="LengthsAsync(IList&lt;Graphic&gt;)"/>.
        /// </summary>
        public List<double> LengthsLastResult
        {
            get
            {
                return lengthsLastResult;
            }
            private set
            {
                lengthsLastResult = value;
                OnPropertyChanged("LengthsLastResult");
            }
        }

        /// <summary>
        /// <para>Computes the lengths of the input polylines in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">Collection of graphic</param>
        /// <param name="lengthUnit">Unit of length</param>
        /// <param name="geodesic">Geodesic</param>
        /// <returns>Collection of double value</returns>
        [Obsolete("Replaced by new overload. LengthsAsync(IList<Graphic> graphics, LinearUnit? lengthUnit, CalculationType calculationType)")]
        public List<double> Lengths(IList<Graphic> graphics, LinearUnit? lengthUnit, bool geodesic)
        {
            // The obsolete bool overload maps true to Geodesic and false to Planar.
            return Lengths(graphics, lengthUnit, geodesic ? CalculationType.Geodesic: CalculationType.Planar);
        }

        /// <summary>
        /// <para>Computes the lengths of the input polylines in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">Collection of graphic</param>
        /// <param name="lengthUnit">Unit of length</param>
        /// <param name="calculationType">Calculation type</param>
        /// <returns>Collection of double value</returns>
        public List<double> Lengths(IList<Graphic> graphics, LinearUnit? lengthUnit, CalculationType calculationType)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetLengthsParameters(graphics, lengthUnit, calculationType);
            string resText = Request(Url + "/lengths", param, false);
            this.LengthsLastResult = deserializeLengths(resText);
            return LengthsLastResult;
        }

        /// <summary>
        /// Computes the lengths of the input polylines in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Collection of graphic</param>
        public void LengthsAsync(IList<Graphic> graphics)
        {
            // Defaults: no unit, planar calculation, no token.
            LengthsAsync(graphics, null, CalculationType.Planar, null);
        }

        /// <summary>
        /// Computes the lengths of the input polylines in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Collection of graphic</param>
        /// <param name="userToken">userToken</param>
        public void LengthsAsync(IList<Graphic> graphics, object userToken)
        {
            LengthsAsync(graphics, null, CalculationType.Planar, userToken);
        }

        /// <summary>
        /// Computes the lengths of the input polylines in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Collection of graphic</param>
        /// <param name="lengthUnit">Unit of length</param>
        /// <param name="geodesic">Geodesic</param>
        /// <param name="userToken">userToken</param>
        [Obsolete("Replaced by new overload. LengthsAsync(IList<Graphic> graphics, LinearUnit? lengthUnit, CalculationType calculationType,  object userToken = null)")]
        public void LengthsAsync(IList<Graphic> graphics, LinearUnit? lengthUnit, bool geodesic, object userToken)
        {
            // The obsolete bool overload maps true to Geodesic and false to Planar.
            LengthsAsync(graphics, lengthUnit, geodesic ? CalculationType.Geodesic : CalculationType.Planar, userToken);
        }

        /// <summary>
        /// Computes the lengths of the input polylines in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Collection of graphic</param>
        /// <param name="lengthUnit">Unit of length</param>
        /// <param name="calculationType">Calculation type</param>
        /// <param name="userToken">userToken</param>
        public void LengthsAsync(IList<Graphic> graphics, LinearUnit? lengthUnit, CalculationType calculationType, object userToken = null)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetLengthsParameters(graphics, lengthUnit, calculationType);
            // Lengths passes the bare user token, so lengths_Completed uses e.UserState as the
            // token.
            SubmitRequest(Url + "/lengths", param, lengths_Completed, userToken);
        }

        private Dictionary<string, string> GetLengthsParameters(IList<Graphic> graphics, LinearUnit? lengthUnit, CalculationType calculationType)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            List<Geometry> polylines = new List<Geometry>();
            if (graphics == null || graphics.Count == 0)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            // Only Polyline geometries are sent, and any other geometry in the list is skipped.
            // The returned lengths can therefore be fewer than the input graphics, and their
            // indexes follow the polylines only.
            foreach (Graphic g in graphics)
            {
                if (g.Geometry is Polyline)
                    polylines.Add(g.Geometry);
            }
            // The sr value is taken from the full graphics list, including any non-polyline
            // entries that were filtered out above.
            param.Add("sr", ArcGISJsonWriter.GetSpatialReference(graphics));
            param.Add("polylines", ArcGISJsonWriter.PolylinesToPathArrayJson(polylines, false));
            if (lengthUnit != null)
            {
                param.Add("lengthUnit", ((int)lengthUnit.Value).ToString());
            }            
            // For geodesic requests only "geodesic=true" is sent and calculationType is omitted.
            // Every other type is sent by its enum name, for example "Planar".
            if (calculationType == CalculationType.Geodesic)
            {
                // A lowercase literal is written here, unlike the Distance and Densify paths,
                // which send bool.ToString() as "True".
                param.Add("geodesic", "true");                
            } else {
                param.Add("calculationType", calculationType.ToString());
            }            
            return param;
        }

        private void lengths_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }
            if (CheckForServiceError(e, e.UserState))
                return;

            // 2. Parse the json
            this.LengthsLastResult = deserializeLengths(e.Result);
            // Now fire the lengths event.
            LengthsEventArgs result = new LengthsEventArgs(this.LengthsLastResult, e.UserState);
            OnLengthsCompleted(result);
        }

        private List<double> deserializeLengths(string result)
        {
            // The list starts empty and is returned unchanged when the response has no "lengths"
            // key. A missing result therefore shows up as zero lengths, not null.
            List<double> lengthArray = new List<double>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var o = serializer.DeserializeObject(result) as IDictionary<string, object>;
            if (o != null && o.ContainsKey("lengths"))
            {
                // Each entry is converted with invariant culture, giving one length per polyline
                // in the order they were sent.
                IEnumerable<object> l = o["lengths"] as IEnumerable<object>;
                foreach (object d in l)
                    lengthArray.Add(Convert.ToDouble(d, CultureInfo.InvariantCulture));
            }
            return lengthArray;
        }

        /// <summary>
        /// Raised when the Length results are completed.
        /// </summary>
        public event EventHandler<LengthsEventArgs> LengthsCompleted;

        private void OnLengthsCompleted(LengthsEventArgs args)
        {
            if (LengthsCompleted != null)
                LengthsCompleted(this, args);
        }

        #endregion

        #region AreasAndLengths

        /// <summary>
        /// Null until the first AreasAndLengths call completes.
        /// </summary>
        private AreasAndLengths areasAndLengthsLastResult;

        /// <summary>
        /// Result of the <see cref="AreasAndLengths"/> or <see cref="AreasAndLengthsAsync(IList&lt;Graphic&gt;)"/> tasks.
        /// </summary>
        public AreasAndLengths AreasAndLengthsLastResult
        {
            get
            {
                return areasAndLengthsLastResult;
            }
            private set
            {
                areasAndLengthsLastResult = value;
                OnPropertyChanged("AreasAndLengthsLastResult");
            }
        }

        /// <summary>
        /// <para>Calculates areas and perimeter lengths for each polygon specified in the input array in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        /// <param name="lengthUnit">A length unit</param>
        /// <param name="areaUnit">An area unit</param>
        /// <returns>Areas and lengths</returns>
        public AreasAndLengths AreasAndLengths(IList<Graphic> graphics, LinearUnit? lengthUnit, LinearUnit? areaUnit)
        {
            // The overload without a type defaults to a planar calculation.
            return AreasAndLengths(graphics, lengthUnit, areaUnit, CalculationType.Planar);
        }

        /// <summary>
        /// <para>Calculates areas and perimeter lengths for each polygon specified in the input array in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        /// <param name="lengthUnit">A length unit</param>
        /// <param name="areaUnit">An area unit</param>
        /// <param name="calculationType">Calculation type</param>
        /// <returns>Areas and lengths</returns>
        public AreasAndLengths AreasAndLengths(IList<Graphic> graphics, LinearUnit? lengthUnit, LinearUnit? areaUnit, CalculationType calculationType)
        {
            // graphics is checked here as well as in the builder because
            // GetAreasAndLengthsParameters iterates it without its own null check.
            if (graphics == null)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetAreasAndLengthsParameters(graphics, lengthUnit, areaUnit, calculationType);
            string resText = Request(Url + "/areasAndLengths", param, false);
            this.AreasAndLengthsLastResult = deserializeAreaAndLengths(resText);
            return AreasAndLengthsLastResult;
        }

        /// <summary>
        /// Calculates areas and perimeter lengths for each polygon specified in the input array in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        public void AreasAndLengthsAsync(IList<Graphic> graphics)
        {
            // Defaults: no units, planar calculation, no token.
            AreasAndLengthsAsync(graphics, null, null, CalculationType.Planar, null);
        }

        /// <summary>
        /// Calculates areas and perimeter lengths for each polygon specified in the input array in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        /// <param name="userToken">A userToken</param>
        public void AreasAndLengthsAsync(IList<Graphic> graphics, object userToken)
        {
            AreasAndLengthsAsync(graphics, null, null, CalculationType.Planar, userToken);
        }

        /// <summary>
        /// Calculates areas and perimeter lengths for each polygon specified in the input array in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        /// <param name="lengthUnit">A length unit</param>
        /// <param name="areaUnit">An area uni</param>
        /// <param name="userToken">A userToken</param>
        public void AreasAndLengthsAsync(IList<Graphic> graphics, LinearUnit? lengthUnit, LinearUnit? areaUnit, object userToken)
        {
            AreasAndLengthsAsync(graphics, lengthUnit, areaUnit, CalculationType.Planar, userToken);
        }

        /// <summary>
        /// Calculates areas and perimeter lengths for each polygon specified in the input array in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        /// <param name="lengthUnit">A length unit</param>
        /// <param name="areaUnit">An area uni</param>
        /// <param name="calculationType">Calculation type</param>
        /// <param name="userToken">A userToken</param>
        public void AreasAndLengthsAsync(IList<Graphic> graphics, LinearUnit? lengthUnit, LinearUnit? areaUnit, CalculationType calculationType, object userToken = null)
        {
            if (graphics == null)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetAreasAndLengthsParameters(graphics, lengthUnit, areaUnit, calculationType);
            // AreasAndLengths passes the bare user token as state.
            SubmitRequest(Url + "/areasAndLengths", param, areasAndLengthsCompleted, userToken);
        }

        private Dictionary<string, string> GetAreasAndLengthsParameters(IList<Graphic> graphics, LinearUnit? unitLength, LinearUnit? unitArea, CalculationType calculationType)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            List<Geometry> gs = new List<Geometry>();
            foreach (Graphic g in graphics)
            {
                // Only Polygon geometries are sent. Areas and lengths are indexed by the polygons
                // kept, not by the original graphics.
                if (g.Geometry is Polygon)
                    gs.Add(g.Geometry);
            }
            param.Add("sr", ArcGISJsonWriter.GetSpatialReference(graphics));
            param.Add("polygons", ArcGISJsonWriter.PolygonsToRingArrayJson(gs, false));
            if (unitLength != null)
                param.Add("lengthUnit", ((int)unitLength.Value).ToString());
            if (unitArea != null)
                param.Add("areaUnit", ((int)unitArea.Value).ToString());
            // calculationType is always sent here, including for geodesic, as the enum name.
            // AreasAndLengths never uses the "geodesic" flag.
            param.Add("calculationType", calculationType.ToString());
            
            return param;
        }

        private void areasAndLengthsCompleted(object sender, WebRequest.RequestEventArgs e)
        {
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }
            if (CheckForServiceError(e, e.UserState))
                return;
            // 2. fire off event
            AreasAndLengthsLastResult = deserializeAreaAndLengths(e.Result);
            AreasAndLengthsEventArgs result = new AreasAndLengthsEventArgs(AreasAndLengthsLastResult, e.UserState);
            OnAreasAndLengthsCompleted(result);
        }

        private AreasAndLengths deserializeAreaAndLengths(string result)
        {
            // The result object starts with empty Areas and Lengths lists. A key missing from the
            // response leaves its list empty.
            AreasAndLengths ret = new AreasAndLengths();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var o = serializer.DeserializeObject(result) as IDictionary<string, object>;
            if (o != null)
            {
                if (o.ContainsKey("areas"))
                {
                    // Areas are appended in response order, one per polygon sent.
                    IEnumerable<object> l = o["areas"] as IEnumerable<object>;
                    var lis = ret.Areas;
                    foreach (object d in l)
                        lis.Add(Convert.ToDouble(d));
                }
                if (o.ContainsKey("lengths"))
                {
                    // Perimeter lengths are appended in the same order as the areas.
                    IEnumerable<object> l = o["lengths"] as IEnumerable<object>;
                    var lis = ret.Lengths;
                    foreach (object d in l)
                        lis.Add(Convert.ToDouble(d));
                }
            }
            return ret;
        }

        /// <summary>
        /// Raised when the AreasAndLengths results are completed.
        /// </summary>
        public event EventHandler<AreasAndLengthsEventArgs> AreasAndLengthsCompleted;

        private void OnAreasAndLengthsCompleted(AreasAndLengthsEventArgs args)
        {
            if (AreasAndLengthsCompleted != null)
                AreasAndLengthsCompleted(this, args);
        }

        #endregion

        #region Project

        /// <summary>
        /// Replaced on every successful project call; failures keep the prior value.
        /// </summary>
        private IList<Graphic> projectLastResult;
        /// <summary>
        /// Result of a <see cref="Project(IEnumerable&lt;Graphic&gt;, SpatialReference)"/> or <see cref="ProjectAsync(IEnumerable&lt;Graphic&gt;, SpatialReference)"/>.
        /// </summary>
        public IList<Graphic> ProjectLastResult
        {
            get
            {
                return projectLastResult;
            }
            private set
            {
                projectLastResult = value;
                OnPropertyChanged("ProjectLastResult");
            }
        }

        /// <summary>
        /// <para>Takes an array of input geometries and transforms each into
        /// a new geometry with the specified spatial reference in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="outSpatialReference"></param>
        /// <param name="datumTransform">The datum transform to perform when reprojecting.</param>
        /// <param name="transformForward">true to use the num and formula as specified, false to indicate invert the order and invoke an inverse transformation.</param>
        /// <returns>Collection of graphic</returns>
        public IList<Graphic> Project(IEnumerable<Graphic> graphics, SpatialReference outSpatialReference,
            DatumTransform datumTransform = null, bool transformForward = false)
        {
            // Argument checks come before the Url check, unlike most operations here.
            if (graphics == null)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (outSpatialReference == null)
                throw new ArgumentNullException("outSpatialReference", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);

            GeometryType type;
            Dictionary<string, string> param = GetProjectParameter(graphics, outSpatialReference,
                out type, datumTransform, transformForward);
            string resText = Request(Url + "/project", param, false);
            // Projected results are built in the requested output reference, not the input one.
            // The geometry type comes from the serialized input.
            this.ProjectLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, type, outSpatialReference);
            return ProjectLastResult;
        }

        /// <summary>
        /// Takes an array of input geometries and transforms each into
        /// a new geometry with the specified spatial reference in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="outSpatialReference"></param>
        public void ProjectAsync(IEnumerable<Graphic> graphics, SpatialReference outSpatialReference)
        {
            // Defaults: no datum transform, transformForward false, no token.
            ProjectAsync(graphics, outSpatialReference, null, false, null);
        }

        /// <summary>
        /// Takes an array of input geometries and transforms each into
        /// a new geometry with the specified spatial reference in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="outSpatialReference"></param>
        /// <param name="userToken"></param>
        public void ProjectAsync(IEnumerable<Graphic> graphics, SpatialReference outSpatialReference, object userToken)
        {
            ProjectAsync(graphics, outSpatialReference, null, false, userToken);
        }

        /// <summary>
        /// Takes an array of input geometries and transforms each into
        /// a new geometry with the specified spatial reference in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="outSpatialReference"></param>
        /// <param name="datumTransform">The datum transform to perform when reprojecting.</param>
        /// <param name="transformForward">true to use the num and formula as specified, false to indicate invert the order and invoke an inverse transformation.</param>
        /// <param name="userToken"></param>
        public void ProjectAsync(IEnumerable<Graphic> graphics, SpatialReference outSpatialReference, DatumTransform datumTransform,
            bool transformForward = false, object userToken = null)
        {
            if (graphics == null)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (outSpatialReference == null)
                throw new ArgumentNullException("outSpatialReference", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);

            GeometryType type;
            Dictionary<string, string> param = GetProjectParameter(graphics, outSpatialReference,
                out type, datumTransform, transformForward);
            SubmitRequest(Url + "/project", param,
                project_Completed,
                new object[] { outSpatialReference, type, userToken, graphics });
        }

        private Dictionary<string, string> GetProjectParameter(IEnumerable<Graphic> graphics,
            SpatialReference outSpatialReference, out GeometryType geomType, DatumTransform datumTransform, bool transformForward)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            // inSR is taken from the input graphics, so all inputs are assumed to share one
            // reference.
            param.Add("inSR", ArcGISJsonWriter.GetSpatialReference(graphics));
            // A bare WKID is sent only when the output reference has a positive WKID and no
            // vertical coordinate system (VcsWKID below 1). Otherwise the full JSON is sent so the
            // vertical part or a WKID-less reference still reaches the service. For example, WKID
            // 4326 with VcsWKID 0 is sent as "4326", while WKID 4326 with VcsWKID 5703 is sent as
            // its JSON.
            param.Add("outSR",
                (outSpatialReference.WKID > 0 && outSpatialReference.VcsWKID < 1) ?
                outSpatialReference.WKID.ToString() : outSpatialReference.ToJson());
            param.Add("geometries", ArcGISJsonWriter.GraphicsToJson(graphics, false, out geomType));

            // Add DatumTransform if specified.
            if (datumTransform != null)
            {
                // transformation and transformForward are sent only with a datum transform. A
                // transformForward value on its own has no effect.
                param.Add("transformation", datumTransform.ToJson());
                // Lowercase literals are sent rather than bool.ToString().
                param.Add("transformForward", transformForward ? "true" : "false");
            }

            return param;
        }

        private void project_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            // Failure handlers must use the same token index as the success path; for Project it
            // is 2.
            if (e.Error != null)
            {
                // The user token sits at index 2 for Project, not 1 as in most other operations.
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[2]));
                return;
            }
            if (CheckForServiceError(e, state[2]))
                return;

            // The geometry type captured when the request was built is unboxed from state[1]. The
            // cast requires that slot to hold a GeometryType.
            ProjectLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, (GeometryType)state[1], state[0] as SpatialReference);

            // Now fire the event.
            GraphicsEventArgs result = new GraphicsEventArgs(ProjectLastResult, state[2]);
            OnProjectCompleted(result);
        }

        /// <summary>
        /// Raised when the Project results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> ProjectCompleted;

        private void OnProjectCompleted(GraphicsEventArgs args)
        {
            if (ProjectCompleted != null)
                ProjectCompleted(this, args);
        }
        #endregion

        #region Simplify

        private IList<Graphic> simplifyLastResult;
        /// <summary>
        /// Result of a <see cref="Simplify(IList&lt;Graphic&gt;)"/> or <see cref="SimplifyAsync(IList&lt;Graphic&gt;)"/>.
        /// </summary>
        public IList<Graphic> SimplifyLastResult
        {
            get
            {
                return simplifyLastResult;
            }
            private set
            {
                simplifyLastResult = value;
                OnPropertyChanged("SimplifyLastResult");
            }
        }

        /// <summary>
        /// <para>This operation performs the geometry simplification on an array of geometries in the 
        /// ArcGIS Server geometryservice endpoint. Simplification is performed on each geometry independently and relative to its spatial reference. 
        /// Geometries that are polygons or polylines are not guaranteed to retain their topological correctness 
        /// because edges can be added or removed from a polygon or polyline to simplify it. Simplification 
        /// uses a shape-preserving algorithm to ensure that edges do not overlap other edges and polygons 
        /// have a valid ring orientation. The default shape-preserving option can be turned off so that you 
        /// can manually control the simplification of polygons or polylines and preserve their additional properties.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        /// <returns>Collection of graphic</returns>
        public IList<Graphic> Simplify(IList<Graphic> graphics)
        {
            // A null list is rejected; the first element is read later for the result reference.
            if (graphics == null)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            // type receives the geometry type found while serializing. It is reused to parse the
            // response.
            Dictionary<string, string> param = GetSimplifyParameters(graphics, out type);
            string resText = Request(Url + "/simplify", param, false);
            // Results are typed by the serialized input and placed in the first graphic's
            // reference.
            this.SimplifyLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, type, graphics[0].Geometry.SpatialReference);
            return SimplifyLastResult;
        }

        /// <summary>
        /// This operation performs the geometry simplification on an array of geometries in the 
        /// ArcGIS Server geometryservice endpoint. Simplification is performed on each geometry independently and relative to its spatial reference. 
        /// Geometries that are polygons or polylines are not guaranteed to retain their topological correctness 
        /// because edges can be added or removed from a polygon or polyline to simplify it. Simplification 
        /// uses a shape-preserving algorithm to ensure that edges do not overlap other edges and polygons 
        /// have a valid ring orientation. The default shape-preserving option can be turned off so that you 
        /// can manually control the simplification of polygons or polylines and preserve their additional properties.
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        public void SimplifyAsync(IList<Graphic> graphics)
        {
            SimplifyAsync(graphics, null);
        }

        /// <summary>
        /// This operation performs the geometry simplification on an array of geometries in the 
        /// ArcGIS Server geometryservice endpoint. Simplification is performed on each geometry independently and relative to its spatial reference. 
        /// Geometries that are polygons or polylines are not guaranteed to retain their topological correctness 
        /// because edges can be added or removed from a polygon or polyline to simplify it. Simplification 
        /// uses a shape-preserving algorithm to ensure that edges do not overlap other edges and polygons 
        /// have a valid ring orientation. The default shape-preserving option can be turned off so that you 
        /// can manually control the simplification of polygons or polylines and preserve their additional properties.
        /// </summary>
        /// <param name="graphics">A collection of graphics</param>
        /// <param name="userToken">A UserToken</param>
        public void SimplifyAsync(IList<Graphic> graphics, object userToken)
        {
            if (graphics == null)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            Dictionary<string, string> param = GetSimplifyParameters(graphics, out type);
            SubmitRequest(Url + "/simplify", param,
                simplify_Completed,
                new object[] { graphics[0].Geometry.SpatialReference, type, userToken});
        }

        private Dictionary<string, string> GetSimplifyParameters(IList<Graphic> graphics, out GeometryType geomType)
        {
            return new Dictionary<string, string>
            {
                { "sr", ArcGISJsonWriter.GetSpatialReference(graphics) },
                { "geometries", ArcGISJsonWriter.GraphicsToJson(graphics, false, out geomType) }
            };
        }

        private void simplify_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            // For Simplify the token is at index 2.
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[2]));
                return;
            }
            if (CheckForServiceError(e, state[2]))
                return;

            SimplifyLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, (GeometryType)state[1], state[0] as SpatialReference);
            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(SimplifyLastResult, state[2]);
            OnSimplifyCompleted(result);
        }

        /// <summary>
        /// Raised when the Simplify results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> SimplifyCompleted;

        private void OnSimplifyCompleted(GraphicsEventArgs args)
        {
            if (SimplifyCompleted != null)
                SimplifyCompleted(this, args);
        }
        #endregion

        #region Buffer

        private IList<Graphic> bufferLastResult;
        /// <summary>
        /// Result of the last <see cref="Buffer(BufferParameters)"/> or <see cref="BufferAsync(BufferParameters)"/> call.
        /// </summary>
        /// <value>The buffer result.</value>
        public IList<Graphic> BufferLastResult
        {
            get
            {
                return bufferLastResult;
            }
            private set
            {
                bufferLastResult = value;
                OnPropertyChanged("BufferLastResult");
            }
        }
        /// <summary>
        /// <para>Buffers geometry by a geodesic distance in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="bufferParameters">Parameters</param>
        /// <returns>Graphic collection</returns>
        public IList<Graphic> Buffer(BufferParameters bufferParameters)
        {
            // bufferParameters is checked first because its Distances and Features are read next.
            if (bufferParameters == null)
                throw new ArgumentNullException("bufferParameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
            // An empty distances list is rejected before any request is made, because the service
            // needs at least one distance.
            if (bufferParameters.Distances.Count == 0)
                throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "bufferParameters.Distance");
            // At least one feature is required. Features[0] is read below to choose the fallback
            // spatial reference.
            if (bufferParameters.Features.Count == 0)
                throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "bufferParameters.Features");
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);

            // The reference given to the result graphics is chosen in priority order: the output
            // reference, then the first feature's own reference. It
            // must match what the service returns: with no outSR, the buffered geometries come
            // back in the input reference.
            SpatialReference sref = bufferParameters.OutSpatialReference ?? bufferParameters.Features[0].Geometry.SpatialReference;
            Dictionary<string, string> param = GetBufferParameters(bufferParameters);
            string resText = Request(Url + "/buffer", param, false);
            // Buffer output is always parsed as polygons, whatever the input geometry type.
            this.BufferLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, GeometryType.Polygon, sref);
            return BufferLastResult;
        }

        /// <summary>
        /// Buffers geometries by a geodesic distance in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="bufferParameters"></param>
        public void BufferAsync(BufferParameters bufferParameters)
        {
            BufferAsync(bufferParameters, null);
        }

        /// <summary>
        /// Buffers geometries by a geodesic distance in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="bufferParameters"></param>
        /// <param name="userToken"></param>
        public void BufferAsync(BufferParameters bufferParameters, object userToken)
        {
            if (bufferParameters == null)
                throw new ArgumentNullException("bufferParameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (bufferParameters.Distances.Count == 0)
                throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "bufferParameters.Distances");
            if (bufferParameters.Features.Count == 0)
                throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "bufferParameters.Features");
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);

            // Same priority as the synchronous Buffer: output reference,
            // then the first feature's reference. It is computed before submitting because the
            // completion handler only sees what is packed into the state array.
            SpatialReference sref = bufferParameters.OutSpatialReference ?? bufferParameters.Features[0].Geometry.SpatialReference;
            Dictionary<string, string> param = GetBufferParameters(bufferParameters);
            SubmitRequest(Url + "/buffer", param,
                buffer_Completed,
                new object[] { sref, userToken});
        }

        private Dictionary<string, string> GetBufferParameters(BufferParameters bp)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            GeometryType type;
            param.Add("inSR", ArcGISJsonWriter.GetSpatialReference(bp.Features));
            if (bp.OutSpatialReference != null)
            {
                // Same rule as the project outSR: a plain WKID when there is no vertical system,
                // otherwise the full JSON.
                param.Add("outSR", 
                    (bp.OutSpatialReference.WKID > 0 && bp.OutSpatialReference.VcsWKID < 1) ? 
                    bp.OutSpatialReference.WKID.ToString() : bp.OutSpatialReference.ToJson());
            }
            if (bp.BufferSpatialReference != null)
            {
                // The buffer spatial reference follows the same WKID-or-JSON rule. The bufferSR
                // key is omitted entirely when it is null, so the service falls back to its own
                // choice.
                param.Add("bufferSR",
                    (bp.BufferSpatialReference.WKID > 0 && bp.BufferSpatialReference.VcsWKID < 1) ?
                    bp.BufferSpatialReference.WKID.ToString() : bp.BufferSpatialReference.ToJson());
            }
            // All buffer distances are joined into one parameter value. The count check in Buffer
            // guarantees at least one.
            param.Add("distances", bp.Distances.Join());
            if (bp.Unit != null)
                param.Add("unit", ((int)bp.Unit.Value).ToString());
            // unionResults and geodesic are added only when true, so the service defaults apply
            // otherwise.
            if (bp.UnionResults)
                param.Add("unionResults", "true");
            if (bp.Geodesic)
                param.Add("geodesic", "true");
            // The geometry type produced here is not used. Buffer results are always parsed as
            // polygons.
            param.Add("geometries", ArcGISJsonWriter.GraphicsToJson(bp.Features, false, out type));

            return param;
        }

        private void buffer_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;

            // The reference is reread from e.UserState, the same array as state, so this is
            // equivalent to state[0].
            this.BufferLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, GeometryType.Polygon, ((object[])e.UserState)[0] as SpatialReference);
            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(this.BufferLastResult, state[1]);
            OnBufferCompleted(result);
        }

        /// <summary>
        /// Raised when the Buffer results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> BufferCompleted;

        private void OnBufferCompleted(GraphicsEventArgs args)
        {
            if (BufferCompleted != null)
                BufferCompleted(this, args);
        }
        #endregion

        #region LabelPoints

        private IList<Graphic> labelPointsLastResult;
        /// <summary>
        /// Result of the last <see cref="LabelPoints"/> or <see cref="LabelPointsAsync(IList&lt;Graphic&gt;)"/> call.
        /// </summary>
        /// <value>The label point.</value>
        public IList<Graphic> LabelPointsLastResult
        {
            get
            {
                return labelPointsLastResult;
            }
            private set
            {
                labelPointsLastResult = value;
                OnPropertyChanged("LabelPointsLastResult");
            }
        }

        /// <summary>
        /// <para>Finds an optimal label point within each polygon in the input graphics list in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">Collection of graphics</param>
        /// <returns>Collection of graphics</returns>
        public IList<Graphic> LabelPoints(IList<Graphic> graphics)
        {
            // A null list is rejected; GetLabelPointsParameters iterates it without checking.
            if (graphics == null)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);

            Dictionary<string, string> param = GetLabelPointsParameters(graphics);
            string resText = Request(Url + "/labelPoints", param, false);
            // Label points are always parsed as points, in the first input graphic's spatial
            // reference.
            this.LabelPointsLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, GeometryType.Point, graphics[0].Geometry.SpatialReference);
            return LabelPointsLastResult;
        }

        /// <summary>
        /// Finds an optimal label point within each polygon in the input graphics list in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Collection of graphics</param>
        public void LabelPointsAsync(IList<Graphic> graphics)
        {
            LabelPointsAsync(graphics, null);
        }

        /// <summary>
        /// Finds an optimal label point within each polygon in the input graphics list in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Collection of graphics</param>
        /// <param name="userToken">UserToken</param>
        public void LabelPointsAsync(IList<Graphic> graphics, object userToken)
        {
            if (graphics == null)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);

            Dictionary<string, string> param = GetLabelPointsParameters(graphics);
            SubmitRequest(Url + "/labelPoints", param,
                labelPoints_Completed,
                new object[] { graphics[0].Geometry.SpatialReference, userToken});
        }

        private Dictionary<string, string> GetLabelPointsParameters(IList<Graphic> graphics)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            List<Geometry> geoms = new List<Geometry>();
            foreach (Graphic g in graphics)
            {
                // Only polygons are sent, so each label point corresponds to the n-th polygon
                // rather than the n-th input graphic.
                if (g.Geometry is Polygon)
                    geoms.Add(g.Geometry);
            }
            param.Add("sr", ArcGISJsonWriter.GetSpatialReference(graphics));
            param.Add("polygons", ArcGISJsonWriter.PolygonsToRingArrayJson(geoms, false));

            return param;
        }

        private void labelPoints_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;

            // The reference comes from the first slot of the state array built in
            // LabelPointsAsync.
            this.LabelPointsLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, GeometryType.Point, ((object[])e.UserState)[0] as SpatialReference);

            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(LabelPointsLastResult, state[1]);
            OnLabelPointsCompleted(result);
        }

        /// <summary>
        /// Raised when the LabelPoints results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> LabelPointsCompleted;

        private void OnLabelPointsCompleted(GraphicsEventArgs args)
        {
            if (LabelPointsCompleted != null)
                LabelPointsCompleted(this, args);
        }
        #endregion

        #region Relation

        /// <summary>
        /// Holds the relation pairs from the last successful Relation call.
        /// </summary>
        private IList<GeometryRelationPair> relationLastResult;
        /// <summary>
        /// Result of a <see cref="Relation(IList&lt;Graphic&gt;, IList&lt;Graphic&gt;, GeometryRelation, string)"/> or <see cref="RelationAsync(IList&lt;Graphic&gt;, IList&lt;Graphic&gt;, GeometryRelation, string)"/>.
        /// </summary>
        public IList<GeometryRelationPair> RelationLastResult
        {
            get
            {
                return relationLastResult;
            }
            private set
            {
                relationLastResult = value;
                OnPropertyChanged("RelationLastResult");
            }
        }

        /// <summary>
        /// <para>Determines the spatial relationship between two input geometry arrays in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics1">Collection of graphics 1</param>
        /// <param name="graphics2">Collection of graphics 2</param>
        /// <param name="spatialRelationship">Spatial relationship</param>
        /// <param name="comparisonString">If spatialRelationship == GeometryRelation.esriGeometryRelationRelation,
        /// this parameter specifies the contents of the comparison string.</param>
        /// <returns>Collection of geometry relation pairs</returns>
        public IList<GeometryRelationPair> Relation(IList<Graphic> graphics1, IList<Graphic> graphics2,
            GeometryRelation spatialRelationship, string comparisonString)
        {
            // The Url is checked before the graphics lists, so an unset Url takes precedence over
            // argument errors.
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            if (graphics1 == null)
                throw new ArgumentNullException("graphics1", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (graphics1.Count == 0)
                throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "graphics1");
            if (graphics2 == null)
                throw new ArgumentNullException("graphics2", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (graphics2.Count == 0)
                throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "graphics2");
            // The custom relation needs a comparison string. Rejecting it here avoids a round trip
            // that the service would refuse.
            if (spatialRelationship == GeometryRelation.esriGeometryRelationRelation && string.IsNullOrEmpty(comparisonString))
                throw new ArgumentException(Resources.RelationTask_RelationComparisonFailed);

            Dictionary<string, string> param = GetRelationParameters(graphics1, graphics2, spatialRelationship, comparisonString);
            string resText = Request(Url + "/relation", param, false);
            this.RelationLastResult = ArcGISJsonReader.GeometryServiceJsonToRelations(resText);
            return RelationLastResult;
        }

        /// <summary>
        /// Determines the spatial relationship between two input geometry arrays in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics1">Collection of graphics 1</param>
        /// <param name="graphics2">Collection of graphics 2</param>
        /// <param name="spatialRelationship">Spatial relationship</param>
        /// <param name="comparisonString">If spatialRelationship == GeometryRelation.esriGeometryRelationRelation,
        /// this parameter specifies the contents of the comparison string.</param>
        public void RelationAsync(IList<Graphic> graphics1, IList<Graphic> graphics2,
            GeometryRelation spatialRelationship, string comparisonString)
        {
            RelationAsync(graphics1, graphics2, spatialRelationship, comparisonString, null);
        }

        /// <summary>
        /// Determines the spatial relationship between two input geometry arrays in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics1">Collection of graphics 1</param>
        /// <param name="graphics2">Collection of graphics 2</param>
        /// <param name="spatialRelationship">Spatial relationship</param>
        /// <param name="comparisonString">If spatialRelationship == GeometryRelation.esriGeometryRelationRelation,
        /// this parameter specifies the contents of the comparison string.</param>
        /// <param name="userToken">UserToken</param>
        public void RelationAsync(IList<Graphic> graphics1, IList<Graphic> graphics2,
            GeometryRelation spatialRelationship, string comparisonString, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            if (graphics1 == null)
                throw new ArgumentNullException("graphics1", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (graphics1.Count == 0)
                throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "graphics1");
            if (graphics2 == null)
                throw new ArgumentNullException("graphics2", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (graphics2.Count == 0)
                throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "graphics2");
            if (spatialRelationship == GeometryRelation.esriGeometryRelationRelation && string.IsNullOrEmpty(comparisonString))
                throw new ArgumentException(Resources.RelationTask_RelationComparisonFailed);

            Dictionary<string, string> param = GetRelationParameters(graphics1, graphics2, spatialRelationship, comparisonString);
            SubmitRequest(this.Url + "/relation", param,
                relation_Completed,
                userToken);
        }

        private Dictionary<string, string> GetRelationParameters(IList<Graphic> graphics1, IList<Graphic> graphics2, GeometryRelation gr, string comparisonString)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            // sr is taken from the first list only; both lists are sent in that reference.
            param.Add("sr", ArcGISJsonWriter.GetSpatialReference(graphics1));
            // The relation is sent by its enum member name, for example
            // "esriGeometryRelationRelation", so renaming a member changes the wire value.
            param.Add("relation", Enum.GetName(typeof(GeometryRelation), gr));
            // relationParam is sent only when non-empty. It is required for
            // esriGeometryRelationRelation, which the public methods check.
            if (!string.IsNullOrEmpty(comparisonString))
                param.Add("relationParam", comparisonString);
            GeometryType type;
            // Both lists are serialized with the same out variable. The type is not used for
            // relations, so overwriting it is harmless.
            param.Add("geometries1", ArcGISJsonWriter.GraphicsToJson(graphics1, false, out type));
            param.Add("geometries2", ArcGISJsonWriter.GraphicsToJson(graphics2, false, out type));

            return param;
        }

        private void relation_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }
            if (CheckForServiceError(e, e.UserState))
                return;
            // The parsed list is kept in a local so the event carries exactly the value just
            // stored in RelationLastResult.
            var relLastResults = ArcGISJsonReader.GeometryServiceJsonToRelations(e.Result);
            RelationLastResult = relLastResults;
            // Now fire the relation event.
            RelationEventArgs result = new RelationEventArgs(relLastResults, e.UserState);
            OnRelationCompleted(result);
        }

        /// <summary>
        /// Raised when the Relation results are completed.
        /// </summary>
        public event EventHandler<RelationEventArgs> RelationCompleted;

        private void OnRelationCompleted(RelationEventArgs args)
        {
            if (RelationCompleted != null)
                RelationCompleted(this, args);
        }
        #endregion

        #region Densify

        private IList<Graphic> densifyLastResult;
        /// <summary>
        /// Result of a <see cref="Densify(IList&lt;Graphic&gt;, DensifyParameters)"/> or <see cref="DensifyAsync(IList&lt;Graphic&gt;, DensifyParameters)"/>.
        /// </summary>
        public IList<Graphic> DensifyLastResult
        {
            get
            {
                return densifyLastResult;
            }
            private set
            {
                densifyLastResult = value;
                OnPropertyChanged("DensifyLastResult");
            }
        }


        /// <summary>
        /// <para>The densify operation adds vertices to the input geometries such that the distance between vertices 
        /// in the ArcGIS Server geometryservice endpoint
        /// does not exceed the maximum segment length specified in the operation.
        /// Distances are calculated based on the input geometry's native spatial reference.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">Gemetries</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>A graphic collection</returns>
        public IList<Graphic> Densify(IList<Graphic> graphics, DensifyParameters parameters)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetDensifyParameter(graphics, parameters);
            string resText = Request(Url + "/densify", param, false);
            // No geometry type is passed here, and the first graphic's reference is applied.
            this.DensifyLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, null, graphics[0].Geometry.SpatialReference);
            return DensifyLastResult;
        }

        /// <summary>
        /// Densifies a collection of geometries in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">A collections of geometries</param>
        /// <param name="parameters">Parameters</param>
        public void DensifyAsync(IList<Graphic> graphics, DensifyParameters parameters)
        {
            DensifyAsync(graphics, parameters, null);
        }

        /// <summary>
        /// Densifies a collection of geometries in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">A collections of geometries</param>
        /// <param name="parameters">Parameters</param>
        /// <param name="userToken">UserToken</param>
        public void DensifyAsync(IList<Graphic> graphics, DensifyParameters parameters, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetDensifyParameter(graphics, parameters);
            SubmitRequest(Url + "/densify", param,
                densify_Completed,
                new object[] { graphics[0].Geometry.SpatialReference, userToken});
        }

        private Dictionary<string, string> GetDensifyParameter(IList<Graphic> graphics, DensifyParameters parameters)
        {
            // Empty input is rejected, since graphics[0] is read for the result reference.
            if (graphics == null || graphics.Count == 0)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (parameters == null)
                throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
            // Zero is accepted; only negative lengths are rejected here.
            if (parameters.MaxSegmentLength < 0)
                throw new ArgumentOutOfRangeException("DensifyParameters.MaxSegmentLength", Resources.Generic_NumberCannotBeLessThanZero);

            GeometryType ty;
            Dictionary<string, string> req = new Dictionary<string, string>();
            req.Add("geometries", ArcGISJsonWriter.GraphicsToJson(graphics, false, out ty));
            req.Add("sr", ArcGISJsonWriter.GetSpatialReference(graphics));
            // Invariant culture keeps the decimal point, so 0.5 is sent as "0.5" on every locale
            // and never as "0,5".
            req.Add("maxSegmentLength", parameters.MaxSegmentLength.ToString(CultureInfo.InvariantCulture));
            // The geodesic flag is sent only when set, as bool.ToString() ("True").
            if (parameters.Geodesic)
                req.Add("geodesic", parameters.Geodesic.ToString());
            if (parameters.LengthUnit != null)
            {
                // The length unit is sent as the enum's integer code.
                req.Add("lengthUnit", ((int)parameters.LengthUnit.Value).ToString());
            }
            return req;
        }

        private void densify_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;

            this.DensifyLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, null, state[0] as SpatialReference);
            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(DensifyLastResult, state[1]);
            OnDensifyCompleted(result);
        }

        /// <summary>
        /// Raised when the Densify results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> DensifyCompleted;

        private void OnDensifyCompleted(GraphicsEventArgs args)
        {
            if (DensifyCompleted != null)
                DensifyCompleted(this, args);
        }
        #endregion

        #region Union

        private Geometry unionLastResult;

        /// <summary>
        /// Result of a <see cref="Union(IList&lt;Graphic&gt;)"/> or <see cref="UnionAsync(IList&lt;Graphic&gt;)"/>.
        /// </summary>
        public Geometry UnionLastResult
        {
            get
            {
                return unionLastResult;
            }
            private set
            {
                unionLastResult = value;
                OnPropertyChanged("UnionLastResult");
            }
        }

        /// <summary>
        /// <para>Constructs the set-theoretic union of the geometries in the input array in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="geometries">A collection of geometries</param>
        /// <returns>Union of the geometries</returns>
        public Geometry Union(IList<Graphic> geometries)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetUnionParameter(geometries);
            string result = Request(Url + "/union", param, false);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The response must deserialize to a Dictionary<string, object>; any other shape
            // leaves geom null before it is passed to the reader.
            var geom = serializer.DeserializeObject(result) as Dictionary<string, object>;
            this.UnionLastResult = ArcGISJsonReader.JsonToGeometry(geom, geometries[0].Geometry.SpatialReference);
            return UnionLastResult;
        }

        /// <summary>
        /// Constructs the set-theoretic union of the geometries in the input array in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="geometries">A collection of geometries</param>
        public void UnionAsync(IList<Graphic> geometries)
        {
            UnionAsync(geometries, null);
        }

        /// <summary>
        /// Constructs the set-theoretic union of the geometries in the input array in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="geometries">A collection of geometries</param>
        /// <param name="userToken">UserToken</param>
        public void UnionAsync(IList<Graphic> geometries, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetUnionParameter(geometries);
            SubmitRequest(Url + "/union", param,
                union_Completed,
                new object[] { geometries[0].Geometry.SpatialReference, userToken });
        }

        private Dictionary<string, string> GetUnionParameter(IList<Graphic> geometries)
        {
            // Empty input is rejected because geometries[0] supplies the union's reference.
            if (geometries == null || geometries.Count == 0)
                throw new ArgumentNullException("geometries", Resources.Generic_RequiredParameterIsNullOrEmpty);
            GeometryType type;
            return new Dictionary<string, string>
            {
                { "sr", ArcGISJsonWriter.GetSpatialReference(geometries) },
                { "geometries", ArcGISJsonWriter.GraphicsToJson(geometries, false, out type) },
            };
        }

        private void union_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var geom = serializer.DeserializeObject(e.Result) as Dictionary<string, object>;
            // The parsed union geometry is given the reference of the first input graphic.
            this.unionLastResult = ArcGISJsonReader.JsonToGeometry(geom, state[0] as SpatialReference);
            // Now fire the geometry event.
            GeometryEventArgs result = new GeometryEventArgs(unionLastResult, state[1]);
            OnUnionCompleted(result);
        }

        /// <summary>
        /// Raised when the Union results are completed.
        /// </summary>
        public event EventHandler<GeometryEventArgs> UnionCompleted;

        private void OnUnionCompleted(GeometryEventArgs args)
        {
            if (UnionCompleted != null)
                UnionCompleted(this, args);
        }
        #endregion

        #region TrimExtend

        private IList<Graphic> trimExtendLastResult;
        /// <summary>
        /// Result of a <see cref="TrimExtend(IList&lt;Polyline&gt;, Polyline, CurveExtension)"/> or 
        /// <see cref="TrimExtendAsync(IList&lt;Polyline&gt;, Polyline, CurveExtension)"/>.
        /// </summary>
        public IList<Graphic> TrimExtendLastResult
        {
            get
            {
                return trimExtendLastResult;
            }
            private set
            {
                trimExtendLastResult = value;
                OnPropertyChanged("TrimExtendLastResult");
            }
        }

        /// <summary>
        /// <para>Trims or extends a polyline to the nearest intersection with an input polyline in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="polylines">Collection of polyline</param>
        /// <param name="trimExtendTo">Polyline</param>
        /// <param name="extendHow">Curve extension</param>
        /// <returns>Collection of polyline</returns>
        public IList<Graphic> TrimExtend(IList<Polyline> polylines, Polyline trimExtendTo, CurveExtension extendHow)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetTrimExtendParameter(polylines, trimExtendTo, extendHow);
            string ret = Request(Url + "/trimExtend", param, false);
            // Trim/extend output is always parsed as polylines in the first input polyline's
            // reference.
            this.TrimExtendLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(ret, GeometryType.Polyline, polylines[0].SpatialReference);
            return TrimExtendLastResult;
        }

        /// <summary>
        /// Trims or extends a polyline to the nearest intersection with an input polyline in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="polylines">Collection of polyline</param>
        /// <param name="trimExtendTo">Polyline</param>
        /// <param name="extendHow">Curve extension</param>
        public void TrimExtendAsync(IList<Polyline> polylines, Polyline trimExtendTo, CurveExtension extendHow)
        {
            TrimExtendAsync(polylines, trimExtendTo, extendHow, null);
        }

        /// <summary>
        /// Trims or extends a polyline to the nearest intersection with an input polyline in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="polylines">Collection of polyline</param>
        /// <param name="trimExtendTo">Polyline</param>
        /// <param name="extendHow">Curve extension</param>
        /// <param name="userToken">UserToken</param>
        public void TrimExtendAsync(IList<Polyline> polylines, Polyline trimExtendTo, CurveExtension extendHow, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetTrimExtendParameter(polylines, trimExtendTo, extendHow);
            SubmitRequest(Url + "/trimExtend", param,
                trimExtend_Completed,
                new object[] { polylines[0].SpatialReference, userToken });
        }

        private Dictionary<string, string> GetTrimExtendParameter(IList<Polyline> polylines, Polyline trimExtendTo, CurveExtension extendHow)
        {
            // An empty list is rejected because polylines[0] supplies the result reference.
            if (polylines == null || polylines.Count == 0)
                throw new ArgumentNullException("polylines", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (trimExtendTo == null)
                throw new ArgumentNullException("trimExtendTo", Resources.Generic_RequiredParameterIsNullOrEmpty);
            Dictionary<string, string> param = new Dictionary<string, string>();
            // Each polyline is wrapped in a Graphic because GetSpatialReference works on graphics.
            IList<Graphic> gs = new List<Graphic>();
            foreach (Polyline p in polylines)
            {
                gs.Add(new Graphic { Geometry = p });
            }
            param.Add("sr", ArcGISJsonWriter.GetSpatialReference(gs));
            // The extension mode is sent as the enum's integer value.
            param.Add("extendHow", ((int)extendHow).ToString());
            // AsIEnumerable turns IList<Polyline> into IEnumerable<Geometry>. IList<T> is not
            // covariant, so the list cannot be passed to the writer as it is.
            param.Add("polylines", ArcGISJsonWriter.PolylinesToPathArrayJson(AsIEnumerable(polylines), false));
            param.Add("trimExtendTo", ArcGISJsonWriter.PolylineToJson(trimExtendTo, false));
            return param;
        }

        /// <summary>
        /// Yields each polyline typed as Geometry. The enumeration is lazy, so it reads the list at
        /// the moment the writer iterates it.
        /// </summary>
        private static IEnumerable<Geometry> AsIEnumerable(IList<Polyline> geoms)
        {
            foreach (Geometry p in geoms)
            {
                yield return p;
            }
        }

        private void trimExtend_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;
            this.TrimExtendLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, GeometryType.Polyline,
                state[0] as SpatialReference);
            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(TrimExtendLastResult, state[1]);
            OnTrimExtendCompleted(result);
        }

        /// <summary>
        /// Raised when the TrimExtend results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> TrimExtendCompleted;

        private void OnTrimExtendCompleted(GraphicsEventArgs args)
        {
            if (TrimExtendCompleted != null)
                TrimExtendCompleted(this, args);
        }
        #endregion

        #region Difference

        private IList<Graphic> differenceLastResult;
        /// <summary>
        /// Result of a <see cref="Difference(IList&lt;Graphic&gt;, Geometry)"/> or 
        /// <see cref="DifferenceAsync(IList&lt;Graphic&gt;, Geometry)"/>.
        /// </summary>
        public IList<Graphic> DifferenceLastResult
        {
            get
            {
                return differenceLastResult;
            }
            private set
            {
                differenceLastResult = value;
                OnPropertyChanged("DifferenceLastResult");
            }
        }
        /// <summary>
        /// <para>The difference operation is performed on a geometry service resource in the 
        /// ArcGIS Server geometryservice endpoint. This operation constructs the set-theoretic
        /// difference between an array of geometries and another geometry. In other 
        /// words, given an array of geometries (the client) and another 
        /// geometry B, the difference operation returns the point set 
        /// makeup of B that is not in the union of the input geometries.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="geometries">Collection of graphics</param>
        /// <param name="geometry">Geometry</param>
        /// <returns>Collection of graphics</returns>
        public IList<Graphic> Difference(IList<Graphic> geometries, Geometry geometry)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            Dictionary<string, string> param = GetDifferenceParameter(geometries, geometry, out type);
            string resText = Request(Url + "/difference", param, false);
            // The difference results are parsed with the input geometry type and the first
            // graphic's reference.
            this.DifferenceLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, type, geometries[0].Geometry.SpatialReference);
            return DifferenceLastResult;
        }

        /// <summary>
        /// The difference operation is performed on a geometry service resource in the 
        /// ArcGIS Server geometryservice endpoint. This operation constructs the set-theoretic
        /// difference between an array of geometries and another geometry. In other 
        /// words, given an array of geometries (the client) and another 
        /// geometry B, the difference operation returns the point set 
        /// makeup of B that is not in the union of the input geometries.
        /// </summary>
        /// <param name="geometries">Collection of graphics</param>
        /// <param name="geometry">Geometry</param>
        public void DifferenceAsync(IList<Graphic> geometries, Geometry geometry)
        {
            DifferenceAsync(geometries, geometry, null);
        }

        /// <summary>
        /// The difference operation is performed on a geometry service resource in the 
        /// ArcGIS Server geometryservice endpoint. This operation constructs the set-theoretic
        /// difference between an array of geometries and another geometry. In other 
        /// words, given an array of geometries (the client) and another 
        /// geometry B, the difference operation returns the point set 
        /// makeup of B that is not in the union of the input geometries.
        /// </summary>
        /// <param name="geometries">Collection of graphics</param>
        /// <param name="geometry">Geometry</param>
        /// <param name="userToken">UserToken</param>
        public void DifferenceAsync(IList<Graphic> geometries, Geometry geometry, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            Dictionary<string, string> param = GetDifferenceParameter(geometries, geometry, out type);
            SubmitRequest(Url + "/difference", param,
                difference_Completed,
                new object[] { geometries[0].Geometry.SpatialReference, type, userToken });
        }

        private Dictionary<string, string> GetDifferenceParameter(IList<Graphic> geometries, Geometry geometry, out GeometryType geomType)
        {
            if (geometries == null || geometries.Count == 0)
                throw new ArgumentNullException("geometries", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (geometry == null)
                throw new ArgumentNullException("geometry", Resources.Generic_RequiredParameterIsNullOrEmpty);
            return new Dictionary<string, string>
            {
                { "sr", ArcGISJsonWriter.GetSpatialReference(geometries) },
                { "geometries", ArcGISJsonWriter.GraphicsToJson(geometries, false, out geomType) },
                { "geometry", ArcGISJsonWriter.GeometryToJson(geometry, true, false) }
            };
        }

        private void difference_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[2]));
                return;
            }
            if (CheckForServiceError(e, state[2]))
                return;

            this.DifferenceLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, (GeometryType)state[1], state[0] as SpatialReference);
            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(DifferenceLastResult, state[2]);
            OnDifferenceCompleted(result);
        }

        /// <summary>
        /// Raised when the Difference results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> DifferenceCompleted;

        private void OnDifferenceCompleted(GraphicsEventArgs args)
        {
            if (DifferenceCompleted != null)
                DifferenceCompleted(this, args);
        }
        #endregion

        #region AutoComplete

        private IList<Graphic> autoCompleteLastResult;
        /// <summary>
        /// Result of a <see cref="AutoComplete(IList&lt;Graphic&gt;, IList&lt;Graphic&gt;)"/> or 
        /// <see cref="AutoCompleteAsync(IList&lt;Graphic&gt;, IList&lt;Graphic&gt;)"/>.
        /// </summary>
        public IList<Graphic> AutoCompleteLastResult
        {
            get
            {
                return autoCompleteLastResult;
            }
            private set
            {
                autoCompleteLastResult = value;
                OnPropertyChanged("AutoCompleteLastResult");
            }
        }

        /// <summary>
        /// <para>Creates polygons from a combination of existing polygons and new polygons that
        /// are defined by the boundaries of existing polygons and polylines in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="polygons">Collection of graphics</param>
        /// <param name="polylines">Collection of graphics</param>
        /// <returns>Collection of graphics</returns>
        public IList<Graphic> AutoComplete(IList<Graphic> polygons, IList<Graphic> polylines)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            Dictionary<string, string> param = GetAutoCompleteParameter(polygons, polylines, out type);
            string resText = Request(Url + "/autoComplete", param, false);
            // Results are always parsed as polygons in the first polygon's reference.
            this.AutoCompleteLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, GeometryType.Polygon, polygons[0].Geometry.SpatialReference);
            return AutoCompleteLastResult;
        }

        /// <summary>
        /// Creates polygons from a combination of existing polygons and new polygons that
        /// are defined by the boundaries of existing polygons and polylines in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="polygons">Collection of graphics</param>
        /// <param name="polylines">Collection of graphics</param>
        public void AutoCompleteAsync(IList<Graphic> polygons, IList<Graphic> polylines)
        {
            AutoCompleteAsync(polygons, polylines, null);
        }

        /// <summary>
        /// Creates polygons from a combination of existing polygons and new polygons that
        /// are defined by the boundaries of existing polygons and polylines in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="polygons">Collection of graphics</param>
        /// <param name="polylines">Collection of graphics</param>
        /// <param name="userToken">UserToken</param>
        public void AutoCompleteAsync(IList<Graphic> polygons, IList<Graphic> polylines, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            Dictionary<string, string> param = GetAutoCompleteParameter(polygons, polylines, out type);
            SubmitRequest(Url + "/autoComplete", param,
                autoComplete_Completed,
                new object[] { polygons[0].Geometry.SpatialReference, userToken });
        }

        private Dictionary<string, string> GetAutoCompleteParameter(IList<Graphic> polygons, IList<Graphic> polylines, out GeometryType geomType)
        {
            // Both lists must be non-empty. polygons[0] supplies the result reference.
            if (polygons == null || polygons.Count == 0)
                throw new ArgumentNullException("polygons", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (polylines == null || polylines.Count == 0)
                throw new ArgumentNullException("polylines", Resources.Generic_RequiredParameterIsNullOrEmpty);
            GeometryType type;
            return new Dictionary<string, string>
            {
                { "sr", ArcGISJsonWriter.GetSpatialReference(polygons) },
                { "polygons", ArcGISJsonWriter.PolygonsToRingArrayJson(AsIEnumerable(polygons), false, out geomType) },
                { "polylines", ArcGISJsonWriter.PolylinesToPathArrayJson(AsIEnumerable(polylines), false, out type) }
            };
        }

        /// <summary>
        /// Exposes the list as IEnumerable&lt;Graphic&gt;. This selects the writer overloads that
        /// take graphics and report a geometry type.
        /// </summary>
        private static IEnumerable<Graphic> AsIEnumerable(IList<Graphic> geoms)
        {
            foreach (Graphic g in geoms)
            {
                yield return g;
            }
        }

        private void autoComplete_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;

            this.AutoCompleteLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, GeometryType.Polygon, state[0] as SpatialReference);
            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(AutoCompleteLastResult, state[1]);
            OnAutoCompleteCompleted(result);
        }

        /// <summary>
        /// Raised when the AutoComplete results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> AutoCompleteCompleted;

        private void OnAutoCompleteCompleted(GraphicsEventArgs args)
        {
            if (AutoCompleteCompleted != null)
                AutoCompleteCompleted(this, args);
        }
        #endregion

        #region Offset

        private IList<Graphic> offsetLastResult;
        /// <summary>
        /// Result of a <see cref="Offset"/> or <see cref="OffsetAsync(IList&lt;Graphic&gt;, OffsetParameters)"/> call.
        /// </summary>
        public IList<Graphic> OffsetLastResult
        {
            get
            {
                return offsetLastResult;
            }
            private set
            {
                offsetLastResult = value;
                OnPropertyChanged("OffsetLastResult");
            }
        }

        /// <summary>
        /// <para>Constructs geometries that are offset from the given input geometries in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">Input graphics</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>An array of resulting geometries</returns>
        public IList<Graphic> Offset(IList<Graphic> graphics, OffsetParameters parameters)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            Dictionary<string, string> param = GetOffsetParameter(graphics, parameters, out type);
            string resText = Request(Url + "/offset", param, false);
            // Offset results keep the input geometry type and the first graphic's reference.
            this.OffsetLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, type, graphics[0].Geometry.SpatialReference);
            return OffsetLastResult;
        }

        /// <summary>
        /// Constructs geometries that are offset from the given input geometries in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Collection of input graphics</param>
        /// <param name="parameters">Parameters</param>
        public void OffsetAsync(IList<Graphic> graphics, OffsetParameters parameters)
        {
            OffsetAsync(graphics, parameters, null);
        }

        /// <summary>
        /// Constructs geometries that are offset from the given input geometries in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Collection of input graphics</param>
        /// <param name="parameters">Parameters</param>
        /// <param name="userToken">UserToken</param>
        public void OffsetAsync(IList<Graphic> graphics, OffsetParameters parameters, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            Dictionary<string, string> param = GetOffsetParameter(graphics, parameters, out type);
            SubmitRequest(Url + "/offset", param,
                offset_Completed,
                new object[] { graphics[0].Geometry.SpatialReference, type, userToken});
        }

        private Dictionary<string, string> GetOffsetParameter(IList<Graphic> graphics, OffsetParameters parameters, out GeometryType geomType)
        {
            // Empty input is rejected because graphics[0] supplies the result reference.
            if (graphics == null || graphics.Count == 0)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (parameters == null)
                throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
            var req = new Dictionary<string, string>();
            // Now we need to serialize the geometry.
            req.Add("geometries", ArcGISJsonWriter.GraphicsToJson(graphics, false, out geomType));
            req.Add("sr", ArcGISJsonWriter.GetSpatialReference(graphics));
            // The offset distance is formatted with invariant culture so a decimal comma is never
            // sent.
            req.Add("offsetDistance", parameters.OffsetDistance.ToString(CultureInfo.InvariantCulture));
            if (parameters.OffsetUnit != null)
                req.Add("offsetUnit", ((int)parameters.OffsetUnit.Value).ToString());
            // The service expects the full constant name. For example, an OffsetHow value named
            // Rounded is sent as "esriGeometryOffsetRounded".
            req.Add("offsetHow", "esriGeometryOffset" + parameters.OffsetHow.ToString());
            // The bevel ratio is always sent, formatted with invariant culture.
            req.Add("bevelRatio", parameters.BevelRatio.ToString(CultureInfo.InvariantCulture));
            // simplifyResult is added only when requested; otherwise the service default applies.
            if (parameters.Simplify)
                req.Add("simplifyResult", "true");
            return req;
        }

        private void offset_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[2]));
                return;
            }
            if (CheckForServiceError(e, state[2]))
                return;

            this.OffsetLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, (GeometryType)state[1],
                (state[0] as SpatialReference));
            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(OffsetLastResult, state[2]);
            OnOffsetCompleted(result);
        }

        /// <summary>
        /// Raised when the Offset results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> OffsetCompleted;

        private void OnOffsetCompleted(GraphicsEventArgs args)
        {
            if (OffsetCompleted != null)
                OffsetCompleted(this, args);
        }
        #endregion

        #region Generalize

        private IList<Graphic> generalizeLastResult;
        /// <summary>
        /// Result of a <see cref="Generalize(IList&lt;Graphic&gt;, GeneralizeParameters)"/> or 
        /// <see cref="GeneralizeAsync(IList&lt;Graphic&gt;, GeneralizeParameters)"/>.
        /// </summary>
        public IList<Graphic> GeneralizeLastResult
        {
            get
            {
                return generalizeLastResult;
            }
            private set
            {
                generalizeLastResult = value;
                OnPropertyChanged("GeneralizeLastResult");
            }
        }

        /// <summary>
        /// <para>Generalizes a collection of geometries using the Douglas-Peucker algorithm in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="graphics">Graphics</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Collection of graphics</returns>
        public IList<Graphic> Generalize(IList<Graphic> graphics, GeneralizeParameters parameters)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            Dictionary<string, string> param = GetDensifyParameter(graphics, parameters, out type);
            string resText = Request(Url + "/generalize", param, false);
            // No geometry type is passed, and the first graphic's reference is applied.
            this.GeneralizeLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(resText, null, graphics[0].Geometry.SpatialReference);
            return GeneralizeLastResult;
        }

        /// <summary>
        /// Generalizes a collection of geometries using the Douglas-Peucker algorithm in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Graphics</param>
        /// <param name="parameters">Parameters</param>
        public void GeneralizeAsync(IList<Graphic> graphics, GeneralizeParameters parameters)
        {
            GeneralizeAsync(graphics, parameters, null);
        }

        /// <summary>
        /// Generalizes a collection of geometries using the Douglas-Peucker algorithm in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="graphics">Graphics</param>
        /// <param name="parameters">Parameters</param>
        /// <param name="userToken">UserToken</param>
        public void GeneralizeAsync(IList<Graphic> graphics, GeneralizeParameters parameters, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            GeometryType type;
            Dictionary<string, string> param = GetDensifyParameter(graphics, parameters, out type);
            SubmitRequest(Url + "/generalize", param,
                generalize_Completed,
                new object[] { graphics[0].Geometry.SpatialReference, userToken});
        }

        /// <summary>
        /// Builds the generalize request despite the method's name. It shares only the graphics and
        /// null checks with GetDensifyParameter, and sends maxDeviation rather than
        /// maxSegmentLength.
        /// </summary>
        private Dictionary<string, string> GetDensifyParameter(IList<Graphic> graphics, GeneralizeParameters parameters, out GeometryType geomType)
        {
            if (graphics == null || graphics.Count == 0)
                throw new ArgumentNullException("graphics", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (parameters == null)
                throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
            Dictionary<string, string> req = new Dictionary<string, string>();
            // Now we need to serialize the geometry.
            req.Add("geometries", ArcGISJsonWriter.GraphicsToJson(graphics, false, out geomType));
            req.Add("sr", ArcGISJsonWriter.GetSpatialReference(graphics));
            // maxDeviation is formatted with invariant culture for the same decimal-separator
            // reason as the other numeric parameters.
            req.Add("maxDeviation", parameters.MaxDeviation.ToString(CultureInfo.InvariantCulture));
            // The deviation unit is optional and sent as its integer enum code.
            if (parameters.DeviationUnit != null)
                req.Add("deviationUnit", ((int)parameters.DeviationUnit.Value).ToString());
            return req;
        }

        private void generalize_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;

            this.GeneralizeLastResult = ArcGISJsonReader.GeometryServiceJsonToGraphics(e.Result, null, state[0] as SpatialReference);

            // Now fire the geometry event.
            GraphicsEventArgs result = new GraphicsEventArgs(GeneralizeLastResult, state[1]);
            OnGeneralizeCompleted(result);
        }

        /// <summary>
        /// Raised when the Generalize results are completed.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> GeneralizeCompleted;

        private void OnGeneralizeCompleted(GraphicsEventArgs args)
        {
            if (GeneralizeCompleted != null)
                GeneralizeCompleted(this, args);
        }
        #endregion

        #region Reshape
        private Geometry reshapeLastResult;
        /// <summary>
        /// Result of a <see cref="Reshape(Geometry, Polyline)"/> or <see cref="ReshapeAsync(Geometry, Polyline)"/>.
        /// </summary>
        public Geometry ReshapeLastResult
        {
            get
            {
                return reshapeLastResult;
            }
            private set
            {
                reshapeLastResult = value;
                OnPropertyChanged("ReshapeLastResult");
            }
        }

        /// <summary>
        /// <para>Reshapes a target graphic with a reshaper polyline in the ArcGIS Server geometryservice endpoint.</para>
        /// <para>This operation is a synchronous process and waits for the results from ArcGIS Server.</para>
        /// </summary>
        /// <param name="target">Target Graphic</param>
        /// <param name="reshaper">Reshaper</param>
        /// <returns>Graphic collection</returns>
        public Geometry Reshape(Geometry target, Polyline reshaper)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetReshapeParameter(target, reshaper);
            string res = Request(Url + "/reshape", param, false);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var geom = serializer.DeserializeObject(res) as IDictionary<string, object>;
            // The reshaped geometry is returned in the target's spatial reference.
            this.ReshapeLastResult = ArcGISJsonReader.JsonToGeometry(geom, target.SpatialReference);
            return ReshapeLastResult;
        }

        /// <summary>
        /// Reshapes a target graphic using a reshaper polyline in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="target">Target graphic</param>
        /// <param name="reshaper">Reshaper</param>
        public void ReshapeAsync(Geometry target, Polyline reshaper)
        {
            ReshapeAsync(target, reshaper, null);
        }

        /// <summary>
        /// Reshapes a target graphic using a reshaper polyline in the ArcGIS Server geometryservice endpoint.
        /// </summary>
        /// <param name="target">Target graphic</param>
        /// <param name="reshaper">Reshaper</param>
        /// <param name="userToken">UserToken</param>
        public void ReshapeAsync(Geometry target, Polyline reshaper, object userToken)
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            Dictionary<string, string> param = GetReshapeParameter(target, reshaper);
            SubmitRequest(Url + "/reshape", param,
                reshape_Completed,
                new object[] { target.SpatialReference, userToken});
        }

        private Dictionary<string, string> GetReshapeParameter(Geometry target, Polyline reshaper)
        {
            // A null target is rejected before its reference is read for the state and the result.
            if (target == null)
                throw new ArgumentNullException("target", Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (reshaper== null)
                throw new ArgumentNullException("reshaper", Resources.Generic_RequiredParameterIsNullOrEmpty);
            Dictionary<string, string> param = new Dictionary<string, string>();
            // The target is wrapped in a one-element graphic list so its reference can be read
            // with GetSpatialReference.
            IList<Graphic> g = new List<Graphic> { new Graphic { Geometry = target } };
            param.Add("sr", ArcGISJsonWriter.GetSpatialReference(g));
            // The target is written as a geometry including its spatial reference. The reshaper is
            // written as a plain polyline.
            param.Add("target", ArcGISJsonWriter.GeometryToJson(target, true, false));
            param.Add("reshaper", ArcGISJsonWriter.PolylineToJson(reshaper, false));
            return param;
        }

        private void reshape_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            object[] state = (object[])e.UserState;
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, state[1]));
                return;
            }
            if (CheckForServiceError(e, state[1]))
                return;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var geom = serializer.DeserializeObject(e.Result) as IDictionary<string, object>;
            // The field is assigned directly here, while the synchronous Reshape goes through the
            // property setter.
            this.reshapeLastResult = ArcGISJsonReader.JsonToGeometry(geom, state[0] as SpatialReference);
            // Now fire the geometry event.
            GeometryEventArgs result = new GeometryEventArgs(reshapeLastResult, state[1]);
            OnReshapeCompleted(result);
        }

        /// <summary>
        /// Raised when the Reshape results are completed.
        /// </summary>
        public event EventHandler<GeometryEventArgs> ReshapeCompleted;

        private void OnReshapeCompleted(GeometryEventArgs args)
        {
            if (ReshapeCompleted != null)
                ReshapeCompleted(this, args);
        }
        #endregion
    }
}
