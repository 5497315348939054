/*
 * Turns JSON returned by ArcGIS REST services into client objects: geometries, spatial references,
 * graphics, geoprocessing parameters and messages, symbols and renderers. Callers pass either a
 * JSON string, which is deserialized into nested dictionaries, object arrays and boxed numbers, or
 * one of those dictionaries directly. GetGeometry is the hub for geometry. It dispatches on a
 * GeometryType, hands coordinate arrays to PointList and CoordsToPoint, and hands spatial
 * references to GetJsonSpatialReference. Symbols go through JsonDictionaryToSymbol, which the
 * graphic and renderer readers reuse, and GetSLSProperties supplies the line settings shared by
 * line symbols and the outlines of markers and fills. Apart from the nested struct, every member
 * is static, and none of them keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Graphics;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks.Utils.JSON
{
    using Geometry = ESRI.ArcGIS.Client.Geometry.Geometry;

    /// <summary>
    /// Has no fields. Every method works only on its arguments and on the objects it creates, so
    /// calls do not depend on one another or on their order.
    /// </summary>
    internal sealed class ArcGISJsonReader
    {
        /// <summary>Holds graphic attributes and geometry to pass across threads</summary>
        public struct GraphicThreadSafe
        {
            /// <summary>Graphic Attributes</summary>
            public IDictionary<string, object> Attributes;
            /// <summary>Graphic Geometry</summary>
            public Geometry Geometry;

            /// <summary>Constructor</summary>
            public GraphicThreadSafe(Object[] ThreadSafeItems)
            {
                // Slot 0 must hold the attribute dictionary and slot 1 the geometry. A value of
                // another type becomes null through the as-casts, and an array with fewer than two
                // items throws IndexOutOfRangeException.
                Attributes = ThreadSafeItems[0] as IDictionary<string, object>;
                Geometry = ThreadSafeItems[1] as Geometry;
            }

            /// <summary>Returns a Graphic</summary>
            public Graphic ToGraphic()
            {
                // Builds a new Graphic from the two carried values only. No symbol is set here.
                Graphic g = new Graphic();
                g.Attributes = this.Attributes;
                g.Geometry = this.Geometry;
                return g;
            }
        }

        /// <summary>
        /// Turns one path or ring into points. Each entry may be a coordinate array such as [x, y,
        /// z, m], which CoordsToPoint reads using the hasZ and hasM flags, or an object such as
        /// {"x":1,"y":2}, which GetGeometry reads as a point. An entry of any other shape is
        /// silently skipped, so the result can be shorter than the input.
        /// </summary>
        private static IList<MapPoint> PointList(System.Collections.IEnumerable pointArray, bool hasZ, bool hasM)
        {
            // The list keeps input order, which becomes vertex order in the resulting path or
            // ring.
            IList<MapPoint> newPoints = new List<MapPoint>();

            foreach (object pointCoord in pointArray)
            {
                if (pointCoord is System.Collections.IList)
                {
                    newPoints.Add(CoordsToPoint((pointCoord as System.Collections.IList), hasZ, hasM));
                }
                else
                {
                    if (pointCoord is IDictionary<string, Object>)
                    {
                        // Object-style points carry their own optional z and m keys, so the hasZ
                        // and hasM flags do not apply to them. No fallback spatial reference is
                        // passed.
                        newPoints.Add(GetGeometry(pointCoord as IDictionary<string, Object>, GeometryType.Point, null) as MapPoint);
                    }
                }
            }
            return newPoints;
        }

        /// <summary>
        /// Reads coordinates by position: x at index 0, y at index 1, then z and m in that order
        /// when their flags are set. The flags come from the enclosing geometry, not from the list
        /// length, so extra trailing values are ignored.
        /// </summary>
        private static MapPoint CoordsToPoint(System.Collections.IList coords, bool hasZ, bool hasM)
        {
            // The invariant culture makes numeric strings such as "1.5" parse the same way on
            // machines whose culture uses a comma decimal separator.
            MapPoint resultPoint = new MapPoint(Convert.ToDouble(coords[0], CultureInfo.InvariantCulture), Convert.ToDouble(coords[1], CultureInfo.InvariantCulture));

            if (hasZ)
            {
                // A null entry leaves Z unset, which lets a vertex without a height sit inside a
                // hasZ array. A list too short for the flags throws an out-of-range exception,
                // which GetGeometry rewraps.
                var zCoord = coords[2];
                if (zCoord != null)
                    resultPoint.Z = Convert.ToDouble(zCoord, CultureInfo.InvariantCulture);
            }
            if (hasM)
            {
                // M sits right after Z when both are present and takes Z's slot otherwise. With
                // hasZ false and hasM true, [10, 20, 5] gives M = 5. With both flags true, [10,
                // 20, 3, 5] gives Z = 3 and M = 5.
                var mCoord = coords[2 + (hasZ ? 1 : 0)];
                if (mCoord != null)
                    resultPoint.M = Convert.ToDouble(mCoord, CultureInfo.InvariantCulture);
            }
            return resultPoint;
        }

        /// <summary>
        /// Builds a geometry of the requested type from its JSON object. Returns null for null
        /// input or for a type outside the five handled cases. Any exception while reading, such as
        /// a missing x key or an unparsable number, is rethrown as ArgumentException, with a
        /// message formatted from the caught exception.
        /// </summary>
        public static Geometry GetGeometry(IDictionary<string, Object> json, GeometryType geomType, SpatialReference sr)
        {
            if (json == null)
            {
                return null;
            }
            try
            {
                switch (geomType)
                {
                    case GeometryType.Point:
                        {
                            MapPoint p = new MapPoint();
                            // x and y are required: a missing key makes the indexer throw, which
                            // ends in the ArgumentException below. z and m are optional and also
                            // accept an explicit null.
                            p.X = Convert.ToDouble(json["x"], CultureInfo.InvariantCulture);
                            p.Y = Convert.ToDouble(json["y"], CultureInfo.InvariantCulture);
                            if (json.ContainsKey("z"))
                            {
                                object z = json["z"];
                                if (z != null)
                                    p.Z = Convert.ToDouble(json["z"], CultureInfo.InvariantCulture);
                            }
                            if (json.ContainsKey("m"))
                            {
                                var m = json["m"];
                                if (m != null)
                                    p.M = Convert.ToDouble(json["m"], CultureInfo.InvariantCulture);
                            }
                            // An embedded spatialReference object is used even when
                            // GetJsonSpatialReference returns null for it. The sr argument applies
                            // only when the key is absent entirely. The same rule repeats in every
                            // geometry case below.
                            if (json.ContainsKey("spatialReference"))
                            {
                                p.SpatialReference = GetJsonSpatialReference(json["spatialReference"]);
                            }
                            else if (sr != null)
                            {
                                p.SpatialReference = sr;
                            }
                            // Returned directly from inside the try, so the catch covers only
                            // failures while reading.
                            return p;
                        }
                    case GeometryType.Polyline:
                        {
                            Polyline polyline = new Polyline();
                            // paths holds one coordinate array per path. A missing key makes the
                            // indexer throw, while a value that is not enumerable leaves the
                            // polyline with no paths but still sets its spatial reference.
                            System.Collections.IEnumerable paths = json["paths"] as System.Collections.IEnumerable;
                            if (paths != null)
                            {
                                // hasZ and hasM are read once for the whole geometry. They must be
                                // JSON booleans, because the unboxing cast throws on any other
                                // type. Absent keys mean false.
                                bool hasZ = json.ContainsKey("hasZ") && (bool)json["hasZ"];
                                bool hasM = json.ContainsKey("hasM") && (bool)json["hasM"];
                                // Each path becomes its own PointCollection. For example,
                                // {"paths":[[[0,0],[1,1]],[[5,5],[6,6]]]} gives two collections of
                                // two points each.
                                foreach (System.Collections.IEnumerable pointArray in paths)
                                {
                                    // Each element of a path must itself be enumerable, or the
                                    // foreach cast above throws and the whole geometry fails.
                                    PointCollection newCollection = new PointCollection(PointList(pointArray, hasZ, hasM));
                                    polyline.Paths.Add(newCollection);
                                }
                            }
                            if (json.ContainsKey("spatialReference"))
                            {
                                polyline.SpatialReference = GetJsonSpatialReference(json["spatialReference"]);
                            }
                            else if (sr != null)
                            {
                                polyline.SpatialReference = sr;
                            }
                            return polyline;
                        }
                    case GeometryType.Polygon:
                        {
                            Polygon polygon = new Polygon();
                            // Rings are read exactly like polyline paths. Ring order and closure
                            // come straight from the JSON and are neither checked nor changed
                            // here.
                            System.Collections.IEnumerable rings = json["rings"] as System.Collections.IEnumerable;
                            if (rings != null)
                            {
                                bool hasZ = json.ContainsKey("hasZ") && (bool)json["hasZ"];
                                bool hasM = json.ContainsKey("hasM") && (bool)json["hasM"];

                                foreach (System.Collections.IEnumerable pointArray in rings)
                                {
                                    PointCollection newCollection = new PointCollection(PointList(pointArray, hasZ, hasM));
                                    polygon.Rings.Add(newCollection);
                                }
                            }
                            if (json.ContainsKey("spatialReference"))
                            {
                                polygon.SpatialReference = GetJsonSpatialReference(json["spatialReference"]);
                            }
                            else if (sr != null)
                            {
                                polygon.SpatialReference = sr;
                            }
                            return polygon;
                        }
                    case GeometryType.MultiPoint:
                        {
                            MultiPoint result = new MultiPoint();
                            // Unlike paths and rings, multipoint entries must each be a coordinate
                            // list. The foreach cast throws on an object-style point, which ends
                            // in the ArgumentException.
                            System.Collections.IEnumerable points = json["points"] as System.Collections.IEnumerable;
                            if (points != null)
                            {
                                bool hasZ = json.ContainsKey("hasZ") && (bool)json["hasZ"];
                                bool hasM = json.ContainsKey("hasM") && (bool)json["hasM"];

                                foreach (System.Collections.IList coords in points)
                                {
                                    // Each entry uses the same positional layout as a path vertex,
                                    // so {"points":[[1,2],[3,4]]} gives two points.
                                    result.Points.Add(CoordsToPoint(coords, hasZ, hasM));
                                }
                            }
                            if (json.ContainsKey("spatialReference"))
                            {
                                result.SpatialReference = GetJsonSpatialReference(json["spatialReference"]);
                            }
                            else if (sr != null)
                            {
                                result.SpatialReference = sr;
                            }
                            return result;
                        }
                    case GeometryType.Envelope:
                        {
                            // Every extent member is optional. A missing one keeps the value a new
                            // Envelope starts with, so {"xmin":0,"xmax":10} sets only the x
                            // bounds.
                            Envelope env = new Envelope();
                            if (json.ContainsKey("xmin"))
                                env.XMin = Convert.ToDouble(json["xmin"], CultureInfo.InvariantCulture);
                            if (json.ContainsKey("xmax"))
                                env.XMax = Convert.ToDouble(json["xmax"], CultureInfo.InvariantCulture);
                            if (json.ContainsKey("ymin"))
                                env.YMin = Convert.ToDouble(json["ymin"], CultureInfo.InvariantCulture);
                            if (json.ContainsKey("ymax"))
                                env.YMax = Convert.ToDouble(json["ymax"], CultureInfo.InvariantCulture);
                            if (json.ContainsKey("zmin"))
                                env.ZMin = Convert.ToDouble(json["zmin"], CultureInfo.InvariantCulture);
                            if (json.ContainsKey("zmax"))
                                env.ZMax = Convert.ToDouble(json["zmax"], CultureInfo.InvariantCulture);
                            if (json.ContainsKey("mmin"))
                                env.MMin = Convert.ToDouble(json["mmin"], CultureInfo.InvariantCulture);
                            if (json.ContainsKey("mmax"))
                                env.MMax = Convert.ToDouble(json["mmax"], CultureInfo.InvariantCulture);
                            // z and m bounds are read the same way as x and y, and only when their
                            // keys are present; hasZ and hasM are not consulted for envelopes.
                            if (json.ContainsKey("spatialReference"))
                            {
                                env.SpatialReference = GetJsonSpatialReference(json["spatialReference"]);
                            }
                            else if (sr != null)
                            {
                                env.SpatialReference = sr;
                            }
                            return env;
                        }
                }
                // Reached only for a GeometryType without a case above.
                return null;
            }
            catch (Exception ex)
            {
                // Collapses KeyNotFoundException, InvalidCastException, FormatException and the
                // rest into one exception type. Callers therefore see a single kind of failure for
                // malformed geometry.
                throw new ArgumentException(string.Format(Properties.Resources.JSON_InvalidGeometry, ex));
            }
        }

        /// <summary>
        /// Reads a spatial reference object. A positive wkid wins, paired with vcsWkid when that is
        /// also positive; otherwise a wkt string is used. Input that is not a dictionary, has
        /// neither usable key, or throws during conversion returns null. For example, {"wkid":4326}
        /// gives SpatialReference(4326), while {"wkid":0,"wkt":"..."} falls through to the wkt
        /// branch.
        /// </summary>
        public static SpatialReference GetJsonSpatialReference(object json)
        {
            IDictionary<string, object> srDict = json as IDictionary<string, object>;

            if (srDict != null)
            {
                try
                {
                    if (srDict.ContainsKey("wkid"))
                    {
                        // wkid goes through Convert.ToInt32, so a number that arrives boxed as a
                        // double or long is accepted.
                        int wkid = Convert.ToInt32(srDict["wkid"], CultureInfo.InvariantCulture);
                        if (wkid > 0)
                        {
                            if (srDict.ContainsKey("vcsWkid"))
                            {
                                // Unlike wkid, vcsWkid is unboxed directly, so it must arrive as a
                                // boxed int. Any other boxed type throws, and the catch below
                                // turns that into a null result.
                                int vcs = (int)srDict["vcsWkid"];
                                if (vcs > 0)
                                {
                                    return new SpatialReference(wkid, vcs);
                                }
                            }
                            // Reached when vcsWkid is absent or not positive; the vertical system
                            // is then left out.
                            return new SpatialReference(wkid);
                        }
                    }

                    // Also reached when wkid is present but zero or negative.
                    if (srDict.ContainsKey("wkt"))
                    {
                        // The cast throws if wkt is not a string, and the catch below turns that
                        // into null.
                        return new SpatialReference((string)srDict["wkt"]);
                    }
                    return null;
                }
                catch 
                {
                    // ignore and return null
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the service's geometry type names onto GeometryType. The match is exact and
        /// case-sensitive. Any other name, including null, throws ArgumentException and passes the
        /// name as the exception's parameter name.
        /// </summary>
        public static GeometryType ToGeometryType(string esriGeometryType)
        {
            switch (esriGeometryType) // fast string switch, uses hash codes
            {
                case "esriGeometryPoint":
                    return GeometryType.Point;
                case "esriGeometryMultipoint":
                    return GeometryType.MultiPoint;
                case "esriGeometryPolyline":
                    return GeometryType.Polyline;
                case "esriGeometryPolygon":
                    return GeometryType.Polygon;
                case "esriGeometryEnvelope":
                    return GeometryType.Envelope;
            }

            throw new ArgumentException(Properties.Resources.Generic_GeometryTypeNotSupported, esriGeometryType);
        }

        /// <summary>
        /// Reads a geometry service response listing polygons, given either as a bare array or
        /// under a geometries key. An empty list returns null rather than an empty array. Each item
        /// must be a dictionary, or the cast throws InvalidCastException.
        /// </summary>
        public static Polygon[] JsonToPolygons(string json)
        {
            Polygon[] geoms = null;
            // Throws ArgumentException when the JSON holds no array in either form.
            var items = DeserializeGeometryToObjectArray(json);
            if (items.Length > 0)
            {
                geoms = new Polygon[items.Length];

                for (int i = 0; i < items.Length; ++i)
                {
                    // No fallback spatial reference is passed, so each polygon gets only the one
                    // embedded in its own JSON. A malformed item throws ArgumentException out of
                    // this method.
                    geoms[i] = GetGeometry((IDictionary<string, Object>)items[i], GeometryType.Polygon, null) as Polygon;
                }
            }
            return geoms;
        }

        public static Polyline[] JsonToPolylines(string json)
        {
            Polyline[] geoms = null;
            var items = DeserializeGeometryToObjectArray(json);

            if (items.Length > 0)
            {
                geoms = new Polyline[items.Length];

                for (int i = 0; i < items.Length; ++i)
                {
                    // Same flow as JsonToPolygons, with each item's paths read as polyline parts.
                    geoms[i] = GetGeometry((IDictionary<string, Object>)items[i], GeometryType.Polyline, null) as Polyline;
                }
            }
            return geoms;
        }

        public static MapPoint[] JsonToPoints(string json)
        {
            MapPoint[] geoms = null;
            var items = DeserializeGeometryToObjectArray(json);

            if (items.Length > 0)
            {
                geoms = new MapPoint[items.Length];

                for (int i = 0; i < items.Length; ++i)
                {
                    // Same flow as JsonToPolygons. Each item needs x and y keys, or GetGeometry
                    // throws ArgumentException, which this method does not catch.
                    geoms[i] = GetGeometry((IDictionary<string, Object>)items[i], GeometryType.Point, null) as MapPoint;
                }
            }
            return geoms;
        }


        /// <summary>Returns an array of geometries from a queryresult json response</summary>
        public static Geometry[] GeometryFromQueryResult(string json, GeometryType geomType, SpatialReference sr)
        {
            // Reads the geometry of each feature in a query response's features array, passing sr
            // as the fallback spatial reference. Any failure, such as a missing features key or a
            // feature without a geometry key, makes the method return null instead of a partial
            // array. An empty features array gives an empty array.
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                IDictionary<string, Object> results = ser.DeserializeObject(json) as IDictionary<string, Object>;
                // A features value that is not an object array skips the body and ends in the null
                // return below.
                object[] features = results["features"] as object[];
                if (features != null)
                {
                    // Only Point, Polyline and Polygon allocate an array here, and the array is
                    // typed to the geometry class, e.g. MapPoint[] for points. Callers can
                    // therefore cast the returned Geometry[] to that concrete array type. Other
                    // types end in the catch and a null result.
                    int count = features.Length;
                    Geometry[] geoms = null;
                    switch (geomType)
                    {
                        case GeometryType.Point:
                            geoms = new MapPoint[count];
                            break;
                        case GeometryType.Polyline:
                            geoms = new Polyline[count];
                            break;
                        case GeometryType.Polygon:
                            geoms = new Polygon[count];
                            break;
                    }
                    for (int i = 0; i < count; ++i)
                    {
                        IDictionary<string, Object> r = features[i] as IDictionary<string, Object>;
                        // A geometry member that is null or not an object gives a null entry,
                        // because GetGeometry returns null for null input. A feature with no
                        // geometry key at all throws and ends the whole read.
                        IDictionary<string, Object> g = r["geometry"] as IDictionary<string, Object>;
                        geoms[i] = GetGeometry(g, geomType, sr);
                    }
                    return geoms;
                }
            }
            catch
            {
                // Ignore invalid results
            }
            return null;
        }

        /// <summary>Returns an array of geometries from a identify or find json response</summary>
        public static Geometry[] GeometryFromIdentifyOrFindResult(string json, SpatialReference sr)
        {
            // Reads identify or find results, where each result names its own geometryType, so one
            // response can mix points, lines and polygons. Any failure, such as an unsupported
            // type name, returns null for the whole call. An empty results array gives an empty
            // array.
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                IDictionary<string, Object> results = ser.DeserializeObject(json) as IDictionary<string, Object>;
                object[] feases = results["results"] as object[];
                if (feases != null)
                {
                    int count = feases.Length;
                    // Typed as the base Geometry array, because entries can be of different
                    // concrete types.
                    Geometry[] geos = new Geometry[count];
                    for (int i = 0; i < count; ++i)
                    {
                        IDictionary<string, Object> r = feases[i] as IDictionary<string, Object>;
                        // ToGeometryType throws on unknown or missing names, which ends the loop
                        // in the catch.
                        GeometryType geomType = ToGeometryType(r["geometryType"] as string);
                        IDictionary<string, Object> g = r["geometry"] as IDictionary<string, Object>;
                        geos[i] = GetGeometry(g, geomType, sr);
                    }
                    return geos;
                }
            }
            catch
            {
                // Ignore invalid results
            }
            return null;
        }

        /// <summary>
        /// Parse geometry service response with geometries returned as JSON strings
        /// </summary>
        private static Object[] DeserializeGeometryToObjectArray(string json)
        {
            // Accepts two shapes: a top-level array, or an object whose geometries member is an
            // array, e.g. {"geometries":[{...},{...}]}.
            Object[] objArray = null;
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // The result is an object array for a JSON array and a dictionary for a JSON object,
            // which the two casts below tell apart.
            var results = ser.DeserializeObject(json);
            if (results != null)
            {
                objArray = results as object[];
                if (objArray == null)
                {
                    // sometimes there is a geometries element in the results.
                    var dict = results as IDictionary<string, object>;
                    if (dict != null && dict.Keys.Contains("geometries"))
                    {
                        objArray = dict["geometries"] as object[];
                    }
                }
            }
            // Also reached when the JSON is null or a bare value, or when its geometries member is
            // not an array.
            if (objArray == null)
            {
                throw new ArgumentException(Properties.Resources.JSON_InvalidGeometry);
            }
            return objArray;
        }


        /// <summary>
        /// Convenience overload for callers that do not need cut indexes; the out value is
        /// discarded.
        /// </summary>
        public static List<Graphic> GeometryServiceJsonToGraphics(string json, GeometryType? geomType, SpatialReference sr)
        {
            int[] cutIndexValue;
            return GeometryServiceJsonToGraphics(json, geomType, sr, out cutIndexValue);
        }

        /// <summary>
        /// Parse geometry service response with geometries returned as JSON strings. Graphic.Attributes is not populated.
        /// </summary>
        /// <param name="geomType">null to use the geometry type found in the json response</param>
        public static List<Graphic> GeometryServiceJsonToGraphics(string json, GeometryType? geomType, SpatialReference sr, out int[] CutIndexes)
        {
            // Reads a geometry service response into graphics that carry only a geometry.
            // Geometries come from the geometries array or, when that is absent, from labelPoints.
            // A response with neither gives an empty list. A top-level value that is not an object
            // throws ArgumentException.
            JavaScriptSerializer ser = new JavaScriptSerializer();
            IDictionary<string, object> results = ser.DeserializeObject(json) as IDictionary<string, object>;
            if (results == null)
            {
                throw new ArgumentException(Properties.Resources.JSON_InvalidGeometry);
            }

            List<Graphic> list = new List<Graphic>();

            // geometries is checked first, so a response holding both keys is read from geometries
            // only.
            string geometriesKey = null;
            if (results.ContainsKey("geometries"))
            {
                geometriesKey = "geometries";
            }
            else if (results.ContainsKey("labelPoints"))
            {
                geometriesKey = "labelPoints";
            }

            // An explicit geomType argument takes priority; the response's geometryType is read
            // only when the caller passed null. If geomType is still null when geometries are
            // present, reading .Value below throws InvalidOperationException.
            if (!geomType.HasValue && results.ContainsKey("geometryType"))
            {
                geomType = ToGeometryType(results["geometryType"].ToString());
            }
            if (geometriesKey != null)
            {
                // Each element must be an object, since the foreach cast throws on anything else.
                // GetGeometry failures are not caught here, so one malformed geometry fails the
                // whole call.
                IEnumerable<Object> feasArray = results[geometriesKey] as IEnumerable<Object>;
                foreach (IDictionary<string, Object> g in feasArray)
                {
                    Graphic gr = new Graphic();
                    // sr is cloned for each geometry rather than shared as one instance. It still
                    // acts only as a fallback behind any spatialReference embedded in the
                    // geometry.
                    gr.Geometry = GetGeometry(g, geomType.Value, sr == null ? null : ((SpatialReference)sr).Clone());
                    list.Add(gr);
                }
            }

            // The cut indexes are copied position by position, and each element must be a boxed
            // int or the unboxing cast throws. When the key is absent, the out array is empty
            // rather than null, so callers can read Length without a null check.
            if (results.ContainsKey("cutIndexes"))
            {
                IList<Object> cuts = results["cutIndexes"] as IList<Object>;
                CutIndexes = new int[cuts.Count];
                for (int i = 0; i < cuts.Count; i++)
                {
                    CutIndexes[i] = (int)cuts[i];
                }
            }
            else
            {
                CutIndexes = new int[0];
            }

            return list;
        }

        /// <summary>Creates a geometry from a dictionary returned from JSON</summary>
        public static Geometry JsonToGeometry(IDictionary<string, object> dict, SpatialReference sr)
        {
            // Reads a result object that names its geometryType next to a geometry member, as
            // identify results do. Returns null when the type key is missing or the dictionary is
            // null. Every exception, including an unsupported type, is swallowed into null.
            try
            {
                Geometry geom = null;
                if (dict != null && dict.ContainsKey("geometryType"))
                {
                    GeometryType geomType = ToGeometryType(dict["geometryType"] as string);
                    // A missing geometry key throws and is swallowed; a geometry that is not an
                    // object yields null from GetGeometry.
                    IDictionary<string, object> g = dict["geometry"] as IDictionary<string, object>;
                    geom = GetGeometry(g, geomType, sr);
                }
                return geom;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Deserialize Graphic attributes and geometry.  Attribute dictionary may include Geometry.
        /// </summary>
        public static ObservableDictionary deserializeAttributes(IDictionary<string, object> feature)
        {
            // Needs a non-null feature. A feature without an attributes key gets an empty
            // dictionary. Attribute values that are objects carrying a geometryType key are
            // replaced by the geometry they describe, so
            // {"geometryType":"esriGeometryPoint","x":1,"y":2} becomes a MapPoint.
            if (!feature.ContainsKey("attributes"))
            {
                return new ObservableDictionary();
            }

            // An attributes value that is not an object reaches the constructor as null.
            ObservableDictionary attributes = new ObservableDictionary(feature["attributes"] as IDictionary<string, object>);
            // scan through attributes to find geometric types
            IDictionary<string, Geometry> geometrics = new Dictionary<string, Geometry>();
            // Replacements are gathered first and written in the second loop, so the dictionary is
            // not modified while it is being enumerated.
            foreach (var kvp in attributes)
            {
                var item = kvp.Value as IDictionary<string, object>;
                if (item != null && item.ContainsKey("geometryType"))
                {
                    GeometryType geomType = ToGeometryType(item["geometryType"] as string);
                    // An unknown geometryType throws ArgumentException out of this method.
                    // JsonToGraphic turns that into a null graphic.
                    geometrics.Add(kvp.Key, GetGeometry(item, geomType, null));
                }
            }
            foreach (var kvp in geometrics)
            {
                // Only the keys holding geometry objects are overwritten; every other attribute
                // keeps its deserialized value.
                attributes[kvp.Key] = kvp.Value;
            }
            return attributes;
        }

        /// <summary>
        /// Deserialize Graphic geometry
        /// </summary>
        public static Geometry deserializeGeometry(IDictionary<string, object> feature, GeometryType geomType)
        {
            // geomType comes from the caller, not from the feature, and no fallback spatial
            // reference is given. A geometry member that is null or not an object gives null.
            Geometry geom = null;
            if (feature.ContainsKey("geometry"))
            {
                IDictionary<string, object> g = feature["geometry"] as IDictionary<string, object>;
                geom = GetGeometry(g, geomType, null);
            }
            return geom;
        }

        /// <summary>
        /// Deserialize Graphic symbol
        /// </summary>
        public static ESRI.ArcGIS.Client.Symbols.Symbol deserializeSymbol(IDictionary<string, object> feature)
        {
            ESRI.ArcGIS.Client.Symbols.Symbol symbol = null;
            // A missing symbol key leaves the symbol null. Otherwise the default selection color
            // and no service URL are used.
            if (feature.ContainsKey("symbol"))
            {
                IDictionary<string, object> symbolDict = feature["symbol"] as IDictionary<string, object>;
                symbol = JsonDictionaryToSymbol(symbolDict);
            }
            return symbol;
        }

        /// <summary>
        /// Creates a graphic from dictionary returned from JSON
        /// </summary>
        public static Graphic JsonToGraphic(IDictionary<string, object> feature, GeometryType geomType)
        {
            // Any failure while reading attributes, geometry or symbol makes the whole result null
            // instead of a partly filled graphic.
            try
            {
                Graphic graphic = new Graphic()
                    {
                        Attributes = deserializeAttributes(feature),
                        Geometry = deserializeGeometry(feature, geomType),
                        Symbol = deserializeSymbol(feature)
                    };
                return graphic;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parse the geometry relation response
        /// </summary>
        public static List<GeometryRelationPair> GeometryServiceJsonToRelations(string json)
        {
            // Reads the relations array of a relation response into index pairs. A response that
            // is not an object, or one without relations, gives an empty list.
            var list = new List<GeometryRelationPair>();
            JavaScriptSerializer ser = new JavaScriptSerializer();
            IDictionary<string, Object> results = ser.DeserializeObject(json) as IDictionary<string, Object>;
            if (results != null && results.ContainsKey("relations"))
            {
                IEnumerable<Object> relations = results["relations"] as IEnumerable<Object>;
                foreach (IDictionary<string, Object> dict in relations)
                {
                    // Each index goes through Convert.ToInt32, so a value boxed as a double such
                    // as 2.0 becomes 2. A missing index key throws out of this method.
                    var relation = new GeometryRelationPair(Convert.ToInt32(dict["geometry1Index"]), Convert.ToInt32(dict["geometry2Index"]));
                    list.Add(relation);
                }
            }
            return list;
        }

        /// <summary>Deserialize a GPServer results response</summary>
        internal static GPExecuteResults JsonToGPExecuteResults(string json)
        {
            // The lists are created before the results object and filled afterward. Each parameter
            // and each message has its own try, so one unreadable entry is skipped without losing
            // the others. The outer catch still returns the results object.
            var outputParams = new List<GPParameter>();
            var messages = new List<GPMessage>();
            GPExecuteResults results = new GPExecuteResults(outputParams, messages);
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                IDictionary<string, Object> execResults = ser.DeserializeObject(json) as IDictionary<string, Object>;
                if (execResults != null)
                {
                    IEnumerable<Object> dicts = null;
                    // results and messages are independent; either may be missing without
                    // affecting the other.
                    if (execResults.ContainsKey("results"))
                    {
                        dicts = execResults["results"] as IEnumerable<Object>;
                        // An entry that is not an object breaks the foreach cast outside the inner
                        // try, and the outer catch stops reading at that point.
                        foreach (IDictionary<string, Object> param in dicts)
                        {
                            try
                            {
                                // GPParamFromDictionary may return null for an unknown dataType,
                                // and that null is added to the list like any other parameter.
                                outputParams.Add(GPParamFromDictionary(param));
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (execResults.ContainsKey("messages"))
                    {
                        dicts = execResults["messages"] as IEnumerable<Object>;
                        foreach (IDictionary<string, Object> msg in dicts)
                        {
                            try
                            {
                                // A message needs both description and type keys. A missing key
                                // throws and drops only that message, while an unknown type name
                                // becomes Informative.
                                messages.Add(new GPMessage(msg["description"] as string, GPMessageTypeFromString(msg["type"] as string)));
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
                // don't worry about errors, just return what we have
            }
            return results;
        }

        /// <summary>Create a GPParameter from JSON</summary>
        internal static GPParameter GPParamFromJson(string json)
        {
            // Returns null when the JSON is not an object. An unknown dataType also gives null,
            // through GPParamFromDictionary.
            JavaScriptSerializer ser = new JavaScriptSerializer();
            IDictionary<string, Object> dict = ser.DeserializeObject(json) as IDictionary<string, Object>;
            if (dict != null)
            {
                return GPParamFromDictionary(dict);
            }
            return null;
        }

        private static GPString ToGPString(string name, Object objVal)
        {
            // Non-string values are formatted with the invariant culture, so 3.5 becomes "3.5" and
            // true becomes "True"; a null value stays null.
            string strValue = objVal != null && Type.GetTypeCode(objVal.GetType()) != TypeCode.String ? Convert.ToString(objVal, CultureInfo.InvariantCulture) : (string)objVal;
            return new GPString(name, strValue);
        }

        private static GPDouble ToGPDouble(string name, Object objVal)
        {
            double doubleValue = objVal == null ? double.NaN : (Type.GetTypeCode(objVal.GetType()) != TypeCode.Double ? Convert.ToDouble(objVal, CultureInfo.InvariantCulture) : (double)objVal);
            return new GPDouble(name, doubleValue);
        }

        private static GPBoolean ToGPBoolean(string name, Object objVal)
        {
            // Null becomes false. Non-boolean values go through Convert.ToBoolean, so the string
            // "true" gives true, a nonzero number gives true, and an unparsable string throws.
            bool boolValue = objVal != null && (Type.GetTypeCode(objVal.GetType()) != TypeCode.Boolean ? Convert.ToBoolean(objVal, CultureInfo.InvariantCulture) : (bool)objVal);
            return new GPBoolean(name, boolValue);
        }

        private static GPLong ToGPLong(string name, Object objVal)
        {
            // Null becomes 0. Other numeric types go through Convert.ToInt32, which rounds halves
            // to even, so 2.5 gives 2 and 3.5 gives 4. Values outside the Int32 range throw
            // OverflowException.
            int longValue = objVal == null ? 0 : (Type.GetTypeCode(objVal.GetType()) != TypeCode.Int32 ? Convert.ToInt32(objVal, CultureInfo.InvariantCulture) : (int)objVal);
            return new GPLong(name, longValue);
        }

        private static GPDate ToGPDate(string name, Object objVal)
        {
            // A date arrives either as an object with date and optional format members, or as a
            // number of milliseconds added to MapService.Epoch. For example, 86400000 gives one
            // day after that epoch.
            IDictionary<string, object> dictVal = objVal as IDictionary<string, object>;
            if (dictVal != null)
            {
                // GPDateFromDictionary returns the GPDate typed as GPParameter, so the as-cast
                // recovers the concrete type.
                return GPDateFromDictionary(name, dictVal) as GPDate;
            }
            double doubleValue = objVal == null ? double.NaN : (Type.GetTypeCode(objVal.GetType()) != TypeCode.Double ? Convert.ToDouble(objVal, CultureInfo.InvariantCulture) : (double)objVal);
            DateTime dt = MapService.Epoch.AddMilliseconds(doubleValue);
            return new GPDate(name, dt);
        }

        /// <summary>
        /// Create a GPParameter from a dictionary
        /// </summary>
        private static GPParameter GPParamFromDictionary(IDictionary<string, object> param)
        {
            // paramName, dataType and value must all be present, because the indexer throws on a
            // missing key; the caller's try then skips the parameter. Type names match exactly.
            string name = (string)param["paramName"];
            string dataType = (string)param["dataType"];
            Object val = param["value"];
            switch (dataType)
            {
                case "GPString":
                    return ToGPString(name, val);
                case "GPDouble":
                    return ToGPDouble(name, val);
                case "GPBoolean":
                    return ToGPBoolean(name, val);
                case "GPLong":
                    return ToGPLong(name, val);
                case "GPLinearUnit":
                    // Composite types expect an object value. Any other value reaches the helper
                    // as null, which builds a parameter with empty contents instead of failing.
                    return GPLinearUnitFromDictionary(name, val as IDictionary<string, object>);
                case "GPRecordSet":
                    return GPRecordSetFromDictionary(name, val as IDictionary<string, object>);
                case "GPFeatureRecordSetLayer":
                    return GPFeatureRecordSetLayerFromDictionary(name, val as IDictionary<string, object>);
                case "GPDataFile":
                    return GPDataFileFromDictionary(name, val as IDictionary<string, object>);
                case "GPDate":
                    return ToGPDate(name, val);
                // Both raster type names are read the same way into GPRasterData.
                case "GPRasterData":
                case "GPRasterDataLayer":
                    return GPRasterDataFromDictionary(name, val as IDictionary<string, object>);
                // Multi-value types hold a list. Every element becomes its own single-value
                // parameter carrying the same parameter name, and a value that is not a list
                // yields an empty multi-value.
                case "GPMultiValue:GPString":
                    {
                        var values = val as IList<object>;
                        if (values != null)
                        {
                            var list = new List<GPString>(values.Count);
                            // Elements keep their list order, and a null element gets the same
                            // default its single-value reader gives to null.
                            foreach (object objVal in values)
                            {
                                list.Add(ToGPString(name, objVal));
                            }
                            return new GPMultiValue<GPString>(name, list);
                        }
                        return new GPMultiValue<GPString>(name, new List<GPString>());
                    }
                case "GPMultiValue:GPDouble":
                    {
                        var doubleValues = val as IList<object>;
                        if (doubleValues != null)
                        {
                            var list = new List<GPDouble>(doubleValues.Count);
                            foreach (object objVal in doubleValues)
                            {
                                list.Add(ToGPDouble(name, objVal));
                            }
                            return new GPMultiValue<GPDouble>(name, list);
                        }
                        return new GPMultiValue<GPDouble>(name, new List<GPDouble>());
                    }
                case "GPMultiValue:GPBoolean":
                    {
                        var boolValues = val as IList<object>;
                        if (boolValues != null)
                        {
                            var list = new List<GPBoolean>(boolValues.Count);
                            foreach (object objVal in boolValues)
                            {
                                list.Add(ToGPBoolean(name, objVal));
                            }
                            return new GPMultiValue<GPBoolean>(name, list);
                        }
                        return new GPMultiValue<GPBoolean>(name, new List<GPBoolean>());
                    }
                case "GPMultiValue:GPLong":
                    {
                        var longValues = val as IList<object>;
                        if (longValues != null)
                        {
                            var list = new List<GPLong>(longValues.Count);
                            foreach (object objVal in longValues)
                            {
                                list.Add(ToGPLong(name, objVal));
                            }
                            return new GPMultiValue<GPLong>(name, list);
                        }
                        return new GPMultiValue<GPLong>(name, new List<GPLong>());
                    }
                case "GPMultiValue:GPLinearUnit":
                    {
                        var linearUnits = val as IList<object>;
                        if (linearUnits != null)
                        {
                            var list = new List<GPLinearUnit>(linearUnits.Count);
                            foreach (object objVal in linearUnits)
                            {
                                // An element that is not an object reaches the helper as null and
                                // becomes a linear unit with unknown units and a NaN distance.
                                list.Add(GPLinearUnitFromDictionary(name, objVal as IDictionary<string, object>));
                            }
                            return new GPMultiValue<GPLinearUnit>(name, list);
                        }
                        return new GPMultiValue<GPLinearUnit>(name, new List<GPLinearUnit>());
                    }
                case "GPMultiValue:GPRecordSet":
                    {
                        var recordSets = val as IList<object>;
                        if (recordSets != null)
                        {
                            var list = new List<GPRecordSet>(recordSets.Count);
                            foreach (object objVal in recordSets)
                            {
                                list.Add(GPRecordSetFromDictionary(name, objVal as IDictionary<string, object>));
                            }
                            return new GPMultiValue<GPRecordSet>(name, list);
                        }
                        return new GPMultiValue<GPRecordSet>(name, new List<GPRecordSet>());
                    }
                case "GPMultiValue:GPFeatureRecordSetLayer":
                    {
                        var recordSets = val as IList<object>;
                        if (recordSets != null)
                        {
                            var list = new List<GPFeatureRecordSetLayer>(recordSets.Count);
                            foreach (object objVal in recordSets)
                            {
                                list.Add(GPFeatureRecordSetLayerFromDictionary(name, objVal as IDictionary<string, object>));
                            }
                            return new GPMultiValue<GPFeatureRecordSetLayer>(name, list);
                        }
                        return new GPMultiValue<GPFeatureRecordSetLayer>(name, new List<GPFeatureRecordSetLayer>());
                    }
                case "GPMultiValue:GPDataFile":
                    {
                        var dataFiles = val as IList<object>;
                        if (dataFiles != null)
                        {
                            var list = new List<GPDataFile>(dataFiles.Count);
                            foreach (object objVal in dataFiles)
                            {
                                list.Add(GPDataFileFromDictionary(name, objVal as IDictionary<string, object>));
                            }
                            return new GPMultiValue<GPDataFile>(name, list);
                        }
                        return new GPMultiValue<GPDataFile>(name, new List<GPDataFile>());
                    }
                case "GPMultiValue:GPDate":
                    {
                        var gpDates = val as IList<object>;
                        if (gpDates != null)
                        {
                            var list = new List<GPDate>(gpDates.Count);
                            foreach (object objVal in gpDates)
                            {
                                list.Add(ToGPDate(name, objVal));
                            }
                            return new GPMultiValue<GPDate>(name, list);
                        }
                        return new GPMultiValue<GPDate>(name, new List<GPDate>());
                    }
                case "GPMultiValue:GPRasterData":
                case "GPMultiValue:GPRasterDataLayer":
                    {
                        var rasterFiles = val as IList<object>;
                        if (rasterFiles != null)
                        {
                            var list = new List<GPRasterData>(rasterFiles.Count);
                            foreach (object objVal in rasterFiles)
                            {
                                // All elements are built as GPRasterData, whichever of the two
                                // raster type names was given.
                                list.Add(GPRasterDataFromDictionary(name, objVal as IDictionary<string, object>));
                            }
                            return new GPMultiValue<GPRasterData>(name, list);
                        }
                        return new GPMultiValue<GPRasterData>(name, new List<GPRasterData>());
                    }
            }
            // This wasn't parsed correctly
            return null;
        }

        /// <summary>
        /// url and format are optional. Absent or null members leave them null, and non-string
        /// values are formatted with the invariant culture.
        /// </summary>
        private static GPRasterData GPRasterDataFromDictionary(string name, IDictionary<string, object> dic)
        {
            string url = null;
            string format = null;
            if (dic != null)
            {
                if (dic.ContainsKey("url") && dic["url"] != null)
                {
                    var objVal = dic["url"];
                    url = objVal != null && Type.GetTypeCode(objVal.GetType()) != TypeCode.String ? Convert.ToString(objVal, CultureInfo.InvariantCulture) : (string)objVal;                    
                }
                if (dic.ContainsKey("format") && dic["format"] != null)
                {
                    var objVal = dic["format"];
                    format = objVal != null && Type.GetTypeCode(objVal.GetType()) != TypeCode.String ? Convert.ToString(objVal, CultureInfo.InvariantCulture) : (string)objVal;
                }
            }
            return new GPRasterData(name, url, format);
        }

        /// <summary>
        /// Only url is read. An absent or null url, or a null dictionary, leaves it null.
        /// </summary>
        private static GPDataFile GPDataFileFromDictionary(string name, IDictionary<string, object> dic)
        {
            string url = null;
            if (dic != null)
            {
                if (dic.ContainsKey("url") && dic["url"] != null)
                {
                    var objVal = dic["url"];
                    url = objVal != null && Type.GetTypeCode(objVal.GetType()) != TypeCode.String ? Convert.ToString(objVal, CultureInfo.InvariantCulture) : (string)objVal;                     
                }
            }
            return new GPDataFile(name, url);
        }

        /// <summary>
        /// With no dictionary the date stays default(DateTime). A date member is parsed with
        /// DateTime.Parse under the current culture. When a format member is present too, the text
        /// is parsed again with ParseExact under the invariant culture, and that result is kept. A
        /// parse failure throws out to the caller's try.
        /// </summary>
        private static GPParameter GPDateFromDictionary(string name, IDictionary<string, object> dic)
        {
            DateTime dt = default(DateTime);
            if (dic != null)
            {
                // Seeds the text that ParseExact uses when format is given without a date member.
                string dtStr = Convert.ToString(dt, CultureInfo.InvariantCulture);
                if (dic.ContainsKey("date") && dic["date"] != null)
                {
                    var objVal = dic["date"];
                    dtStr = objVal != null && Type.GetTypeCode(objVal.GetType()) != TypeCode.String ? Convert.ToString(objVal, CultureInfo.InvariantCulture) : (string)objVal;
                    dt = DateTime.Parse(dtStr);
                }
                if (dic.ContainsKey("format") && dic["format"] != null)
                {
                    var objVal = dic["format"];
                    var format = objVal != null && Type.GetTypeCode(objVal.GetType()) != TypeCode.String ? Convert.ToString(objVal, CultureInfo.InvariantCulture) : (string)objVal;
                    dt = DateTime.ParseExact(dtStr, format, CultureInfo.InvariantCulture);
                }
            }
            return new GPDate(name, dt);
        }

        /// <summary>
        /// A missing dictionary gives a record set with a null FeatureSet rather than no parameter.
        /// Otherwise FeatureSet.FromDictionary reads the features.
        /// </summary>
        private static GPRecordSet GPRecordSetFromDictionary(string name, IDictionary<string, object> dic)
        {
            if (dic == null)
            {
                return new GPRecordSet(name, (FeatureSet)null);
            }
            return new GPRecordSet(name, FeatureSet.FromDictionary(dic));
        }

        /// <summary>
        /// Same null handling as GPRecordSetFromDictionary, wrapped in the feature layer parameter
        /// type.
        /// </summary>
        private static GPFeatureRecordSetLayer GPFeatureRecordSetLayerFromDictionary(string name, IDictionary<string, object> dic)
        {
            if (dic == null)
            {
                return new GPFeatureRecordSetLayer(name, (FeatureSet)null);
            }
            return new GPFeatureRecordSetLayer(name, FeatureSet.FromDictionary(dic));
        }

        /// <summary>
        /// units is parsed into esriUnits by name, ignoring case, and an unknown name throws
        /// ArgumentException. distance defaults to NaN and units to esriUnknownUnits when absent; a
        /// null dictionary gives that same unknown, NaN pair.
        /// </summary>
        private static GPLinearUnit GPLinearUnitFromDictionary(string name, IDictionary<string, object> dic)
        {
            if (dic != null)
            {
                esriUnits units = esriUnits.esriUnknownUnits;
                double dist = double.NaN;
                if (dic.ContainsKey("units") && dic["units"] != null)
                {
                    var objVal = dic["units"];
                    string unitsStr = objVal != null && Type.GetTypeCode(objVal.GetType()) != TypeCode.String ? Convert.ToString(objVal, CultureInfo.InvariantCulture) : (string)objVal;
                    units = (esriUnits)Enum.Parse(typeof(esriUnits), unitsStr, true);
                }
                if (dic.ContainsKey("distance") && dic["distance"] != null)
                {
                    var objVal = dic["distance"];
                    // A boxed double is unboxed directly; other numeric types or numeric strings
                    // go through the invariant-culture conversion.
                    dist = objVal != null && Type.GetTypeCode(objVal.GetType()) != TypeCode.Double ? Convert.ToDouble(objVal, CultureInfo.InvariantCulture) : (double)objVal;
                }
                return new GPLinearUnit(name, units, dist);
            }
            return new GPLinearUnit(name, esriUnits.esriUnknownUnits, Double.NaN);
        }

        /// <summary>
        /// Maps job message type names to GPMessageType. Unknown names and null fall back to
        /// Informative instead of failing.
        /// </summary>
        internal static GPMessageType GPMessageTypeFromString(string type)
        {
            switch (type)
            {
                case "esriJobMessageTypeInformative":
                    return GPMessageType.Informative;
                case "esriJobMessageTypeWarning":
                    return GPMessageType.Warning;
                case "esriJobMessageTypeError":
                    return GPMessageType.Error;
                case "esriJobMessageTypeEmpty":
                    return GPMessageType.Empty;
                case "esriJobMessageTypeAbort":
                    return GPMessageType.Abort;
            }
            return GPMessageType.Informative;   // default
        }

        /// <summary>
        /// Reads an [r, g, b, a] array. For example, [255, 0, 0, 255] gives opaque red and [0, 0,
        /// 255, 128] a partly transparent blue. Both List&lt;object&gt; and object[] inputs are
        /// accepted; anything shorter, null or of another type gives fully transparent black. Each
        /// component must fit in a byte, or Convert.ToByte throws OverflowException.
        /// </summary>
        internal static System.Windows.Media.Color JsonArrayToColor(object o)
        {
            // Convert the list to an array if neccessary
            object[] a;
            var list = o as List<object>;
            if (list != null)
            {
                a = list.ToArray();
            }
            else
            {
                a = o as object[];
            }

            if (a == null || a.Length < 4)
            {
                // 4th color is alpha
                return System.Windows.Media.Color.FromArgb(0, 0, 0, 0);
            }
            // Components are reordered because FromArgb takes alpha first.
            return System.Windows.Media.Color.FromArgb(Convert.ToByte(a[3]), Convert.ToByte(a[0]), Convert.ToByte(a[1]),Convert.ToByte(a[2]));
        }

        /// <summary>
        /// Follows the same input rules as JsonArrayToColor, but returns null instead of a
        /// transparent brush when the array is missing or short. Callers can therefore tell an
        /// absent color from a transparent one, and the picture symbols use that to decide whether
        /// to lower opacity.
        /// </summary>
        internal static System.Windows.Media.Brush JsonArrayToColorBrush(object o)
        {
            object[] a;
            var list = o as List<object>;
            if (list != null)
            {
                a = list.ToArray();
            }
            else
            {
                a = o as object[];
            }
            if (a == null || a.Length < 4)
            {
                return null;
            }
            // Passing the already converted array back in skips the list conversion in
            // JsonArrayToColor.
            return new System.Windows.Media.SolidColorBrush(JsonArrayToColor(a));
        }

        /// <summary>
        /// Flips the sign; used for marker x offsets and angles, so an angle of 30 becomes -30.
        /// </summary>
        private static double makeNegative(Object o)
        {
            var d = Convert.ToDouble(o, CultureInfo.InvariantCulture);
            return -d;
        }

        /// <summary>
        /// Converts typographic points to pixels at 96 pixels against 72 points per inch: 12 points
        /// give 16 pixels and 1.5 points give 2.
        /// </summary>
        private static double fromPointsToPixels(Object pts)
        {
            var d = Convert.ToDouble(pts, CultureInfo.InvariantCulture);
            return d * 96 / 72;
        }

        /// <summary>
        /// Invariant-culture conversion, used for picture fill values that are taken as given
        /// without point-to-pixel scaling.
        /// </summary>
        private static double ToDouble(Object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps feature-service marker styles onto client marker styles. Circle, Cross, Diamond and
        /// Square keep their names, and every other style, X included, becomes Circle.
        /// </summary>
        private static SimpleMarkerSymbol.SimpleMarkerStyle GetSMSstyle(ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle style)
        {
            switch (style)
            {
                case ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.Circle:
                    return SimpleMarkerSymbol.SimpleMarkerStyle.Circle;
                case ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.Cross:
                    return SimpleMarkerSymbol.SimpleMarkerStyle.Cross;
                case ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.Diamond:
                    return SimpleMarkerSymbol.SimpleMarkerStyle.Diamond;
                case ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.Square:
                    return SimpleMarkerSymbol.SimpleMarkerStyle.Square;
                default:
                    return SimpleMarkerSymbol.SimpleMarkerStyle.Circle;
            }
        }

        /// <summary>
        /// Builds a symbol from its JSON by type: esriSMS, esriPMS, esriSLS, esriSFS or esriPFS.
        /// Any other type, a missing type, or a null dictionary gives null. Each case fills a
        /// feature-service symbol, and when __type names the matching client symbol class, a plain
        /// client symbol is returned instead, with only the properties listed in that case copied
        /// over.
        /// </summary>
        internal static Symbol JsonDictionaryToSymbol(IDictionary<string, object> dictionary, System.Windows.Media.Brush selectionColor = null, string serviceUrl = null)
        {
            if (selectionColor == null)
            {
                // Without a selectionColor argument, every symbol built by this call gets a new
                // cyan brush.
                selectionColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Cyan);
            }
            if (dictionary == null)
            {
                return null;
            }
            if (dictionary.ContainsKey("type"))
            {
                var type = dictionary["type"] as string;

                // __type names the client symbol type to create instead
                var serverType = dictionary.ContainsKey("__type") ? dictionary["__type"] as string : null;

                switch (type)
                {
                    case "esriSMS": //esriSMSCircle, esriSMSCross, esriSMSDiamond, esriSMSSquare, esriSMSX
                        {
                            ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol simpleMarker = new ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol();
                            if (dictionary.ContainsKey("style"))
                            {
                                var style = dictionary["style"] as string;
                                // Unrecognized and null style names fall to the default label and
                                // become Circle.
                                switch (style)
                                {
                                    case "esriSMSCircle":
                                    default:
                                        simpleMarker.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.Circle;
                                        break;
                                    case "esriSMSCross":
                                        simpleMarker.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.Cross;
                                        break;
                                    case "esriSMSDiamond":
                                        simpleMarker.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.Diamond;
                                        break;
                                    case "esriSMSSquare":
                                        simpleMarker.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.Square;
                                        break;
                                    case "esriSMSX":
                                        simpleMarker.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleMarkerSymbol.SimpleMarkerStyle.X;
                                        break;
                                }
                            }
                            if (dictionary.ContainsKey("color"))
                            {
                                // A missing or short color array leaves Color null.
                                simpleMarker.Color = JsonArrayToColorBrush(dictionary["color"]);
                            }
                            if (dictionary.ContainsKey("size"))
                            {
                                // A size of 12 points becomes 16 pixels.
                                simpleMarker.Size = fromPointsToPixels(dictionary["size"]);
                            }
                            if (dictionary.ContainsKey("xoffset"))
                            {
                                // An xoffset of 3 points becomes 4 pixels and then -4, while
                                // yoffset keeps its sign after the same scaling.
                                simpleMarker.XOffsetFromCenter = makeNegative(fromPointsToPixels(dictionary["xoffset"]));
                            }
                            if (dictionary.ContainsKey("yoffset"))
                            {
                                simpleMarker.YOffsetFromCenter = fromPointsToPixels(dictionary["yoffset"]);
                            }
                            if (dictionary.ContainsKey("angle"))
                            {
                                // The angle is negated but not scaled, so 45 becomes -45.
                                simpleMarker.Angle = makeNegative(dictionary["angle"]);
                            }
                            if (dictionary.ContainsKey("outline"))
                            {
                                double outlineWidth;
                                ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle outlineStyle;
                                System.Windows.Media.Brush outlineColor;
                                // An outline that is not an object yields the GetSLSProperties
                                // defaults: width 0, Solid and no color.
                                GetSLSProperties(dictionary["outline"] as IDictionary<string, object>,
                                    out outlineWidth, out outlineStyle, out outlineColor);
                                simpleMarker.OutlineColor = outlineColor;
                                simpleMarker.OutlineThickness = outlineWidth;
                                simpleMarker.OutlineStyle = outlineStyle;
                            }

                            simpleMarker.SelectionColor = selectionColor;
                            // __type must equal the client class name, a colon and a hash, then
                            // its namespace, e.g.
                            // "SimpleMarkerSymbol:#ESRI.ArcGIS.Client.Symbols". The client symbol
                            // keeps only color, size and style, so outline, offsets, angle and
                            // selection color are dropped, and an X style becomes Circle through
                            // GetSMSstyle.
                            if (serverType != null && string.Equals(serverType, String.Format("{0}:#{1}", typeof(ESRI.ArcGIS.Client.Symbols.SimpleMarkerSymbol).Name, typeof(ESRI.ArcGIS.Client.Symbols.SimpleMarkerSymbol).Namespace)))
                            {
                                return new ESRI.ArcGIS.Client.Symbols.SimpleMarkerSymbol
                                {
                                    Color = simpleMarker.Color, Size = simpleMarker.Size, Style = GetSMSstyle(simpleMarker.Style)
                                };
                            }
                            return simpleMarker;
                        }

                    case "esriPMS":
                        {
                            ESRI.ArcGIS.Client.FeatureService.Symbols.PictureMarkerSymbol picMarker = new ESRI.ArcGIS.Client.FeatureService.Symbols.PictureMarkerSymbol();
                            if (dictionary.ContainsKey("contentType"))
                            {
                                // contentType is read first because the imageData branch below
                                // depends on it.
                                picMarker.ContentType = dictionary["contentType"] as string;
                            }
                            if (dictionary.ContainsKey("url"))
                            {
                                picMarker.Url = dictionary["url"] as string;
                            }
                            // Embedded image data is used only for PNG content with a non-empty
                            // string; other content types go to the url branch. The base64 decode
                            // sits outside the try, so malformed data throws out of this method.
                            // An image that fails to load is ignored and leaves Source unset.
                            if (dictionary.ContainsKey("imageData") && picMarker.ContentType == "image/png" && !string.IsNullOrEmpty(dictionary["imageData"] as string))
                            {
                                picMarker.ImageData = dictionary["imageData"] as string;
                                byte[] bytes = Convert.FromBase64String(picMarker.ImageData);
                                try
                                {
                                    BitmapImage img = new BitmapImage();
                                    img.BeginInit();
                                    img.StreamSource = new MemoryStream(bytes);
                                    img.EndInit();
                                    picMarker.Source = img;
                                }
                                catch
                                {
                                    // doesn't support png, use source for jpg
                                }
                            }
                            else if (!string.IsNullOrEmpty(picMarker.Url))
                            {
                                // A name that neither starts with "http" nor contains a slash is
                                // taken as an image under the service, giving
                                // "<serviceUrl>/images/<name>". Anything else must be an absolute
                                // URI, or the Uri constructor throws UriFormatException.
                                var urlVal = dictionary["url"] as string;
                                picMarker.Url = urlVal;

                                Uri uri = null;
                                if (!urlVal.StartsWith("http") && !urlVal.Contains("/"))
                                {
                                    uri = new Uri(String.Format("{0}/images/{1}", serviceUrl, urlVal), UriKind.RelativeOrAbsolute);
                                }
                                else
                                {
                                    uri = new Uri(urlVal, UriKind.Absolute);
                                }

                                BitmapImage img = new BitmapImage();
                                img.BeginInit();
                                img.UriSource = uri;
                                img.EndInit();
                                picMarker.Source = img;
                            }
                            if (dictionary.ContainsKey("width"))
                            {
                                // width and height are scaled from points to pixels like marker
                                // sizes.
                                picMarker.Width = fromPointsToPixels(dictionary["width"]);
                            }
                            if (dictionary.ContainsKey("height"))
                            {
                                picMarker.Height = fromPointsToPixels(dictionary["height"]);
                            }
                            if (dictionary.ContainsKey("xoffset"))
                            {
                                picMarker.XOffsetFromCenter = makeNegative(fromPointsToPixels(dictionary["xoffset"]));
                            }
                            if (dictionary.ContainsKey("yoffset"))
                            {
                                picMarker.YOffsetFromCenter = fromPointsToPixels(dictionary["yoffset"]);
                            }
                            if (dictionary.ContainsKey("color"))
                            {
                                picMarker.Color = JsonArrayToColorBrush(dictionary["color"]);
                                // Opacity drops to 0.75 only when a usable color array was given.
                                // JsonArrayToColorBrush returns null otherwise, and opacity is
                                // then left alone.
                                if (picMarker.Color != null)
                                {
                                    picMarker.Opacity = 0.75;
                                }
                            }
                            if (dictionary.ContainsKey("angle"))
                            {
                                picMarker.Angle = makeNegative(dictionary["angle"]);
                            }

                            picMarker.SelectionColor = selectionColor;
                            // The client picture symbol keeps offsets, size, opacity and image
                            // source. Url, color, angle and selection color are not carried over.
                            if (serverType != null && String.Equals(serverType, String.Format("{0}:#{1}", typeof(ESRI.ArcGIS.Client.Symbols.PictureMarkerSymbol).Name, typeof(ESRI.ArcGIS.Client.Symbols.PictureMarkerSymbol).Namespace)))
                            {
                                return new ESRI.ArcGIS.Client.Symbols.PictureMarkerSymbol()
                                {
                                    OffsetX = picMarker.OffsetX,
                                    OffsetY = picMarker.OffsetY,
                                    Height = picMarker.Height,
                                    Width = picMarker.Width,
                                    Opacity = picMarker.Opacity,
                                    Source = picMarker.Source
                                };
                            }
                            return picMarker;
                        }

                    case "esriSLS": //esriSLSDash, esriSLSDashDot, esriSLSDashDotDot, esriSLSDot, esriSLSNull and esriSLSSolid.
                        {
                            double width;
                            ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle lineStyle;
                            System.Windows.Media.Brush color;
                            // Style, color and width come from GetSLSProperties, so a width of 1.5
                            // points becomes 2 pixels and a missing style means Solid.
                            GetSLSProperties(dictionary, out width, out lineStyle, out color);
                            ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleLineSymbol simpleLine = new ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleLineSymbol();
                            simpleLine.Style = lineStyle;
                            simpleLine.Color = color;
                            simpleLine.Width = width;
                            simpleLine.SelectionColor = selectionColor;
                            if (serverType != null && string.Equals(serverType, String.Format("{0}:#{1}", typeof(ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol).Name, typeof(ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol).Namespace)))
                            {
                                // The client line symbol keeps color, width and style but not the
                                // selection color.
                                return new ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol
                                {
                                    Color = simpleLine.Color, Width = simpleLine.Width, Style = simpleLine.Style
                                };
                            }
                            return simpleLine;                            
                        }

                    case "esriSFS": //esriSFSBackwardDiagonal, esriSFSCross, esriSFSDiagonalCross, esriSFSForwardDiagonal, esriSFSHorizontal, esriSFSNull, esriSFSSolid and esriSFSVertical.
                        {
                            ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol simpleFill = new ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol();

                            // Style names map onto fewer fill styles: esriSFSCross shares
                            // Horizontal, and esriSFSDiagonalCross shares BackwardDiagonal.
                            // esriSFSNull clears Fill instead of setting a style, and any other
                            // name leaves the default style.
                            if (dictionary.ContainsKey("style"))
                            {
                                var style = dictionary["style"] as string;
                                switch (style)
                                {
                                    case "esriSFSNull":
                                        simpleFill.Fill = null;
                                        break;
                                    case "esriSFSSolid":
                                        simpleFill.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol.SimpleFillStyle.Solid;
                                        break;
                                    case "esriSFSCross":
                                    case "esriSFSHorizontal":
                                        simpleFill.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol.SimpleFillStyle.Horizontal;
                                        break;
                                    case "esriSFSVertical":
                                        simpleFill.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol.SimpleFillStyle.Vertical;
                                        break;
                                    case "esriSFSDiagonalCross":
                                    case "esriSFSBackwardDiagonal":
                                        simpleFill.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol.SimpleFillStyle.BackwardDiagonal;
                                        break;
                                    case "esriSFSForwardDiagonal":
                                        simpleFill.Style = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol.SimpleFillStyle.ForwardDiagonal;
                                        break;
                                }
                            }
                            if (dictionary.ContainsKey("color"))
                            {
                                // Fill color uses JsonArrayToColor, not the brush helper, so a
                                // missing or short array gives transparent black rather than null.
                                simpleFill.Color = JsonArrayToColor(dictionary["color"]);
                            }
                            if (dictionary.ContainsKey("outline"))
                            {
                                double outlineWidth;
                                ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle outlineStyle;
                                System.Windows.Media.Brush outlineColor;
                                GetSLSProperties(dictionary["outline"] as IDictionary<string, object>,
                                    out outlineWidth, out outlineStyle, out outlineColor);
                                // The outline becomes the fill's border, with its width already in
                                // pixels.
                                simpleFill.BorderBrush = outlineColor;
                                simpleFill.BorderThickness = outlineWidth;
                                simpleFill.BorderStyle = outlineStyle;
                            }

                            simpleFill.SelectionColor = selectionColor;
                            if (serverType != null && string.Equals(serverType, String.Format("{0}:#{1}", typeof(ESRI.ArcGIS.Client.Symbols.SimpleFillSymbol).Name, typeof(ESRI.ArcGIS.Client.Symbols.SimpleFillSymbol).Namespace)))
                            {
                                // The client fill keeps Fill, border brush and border thickness.
                                // Border style and selection color are dropped.
                                return new ESRI.ArcGIS.Client.Symbols.SimpleFillSymbol
                                {
                                    Fill = simpleFill.Fill, BorderBrush = simpleFill.BorderBrush, BorderThickness = simpleFill.BorderThickness
                                };
                            }
                            return simpleFill;
                        }

                    case "esriPFS":
                        {
                            // Picture fills read angle, offsets and scales as plain numbers,
                            // without the sign flip and point-to-pixel scaling used for markers.
                            // Width, height and outline are still scaled.
                            ESRI.ArcGIS.Client.FeatureService.Symbols.PictureFillSymbol pictureFill = new ESRI.ArcGIS.Client.FeatureService.Symbols.PictureFillSymbol();
                            if (dictionary.ContainsKey("contentType"))
                            {
                                pictureFill.ContentType = dictionary["contentType"] as string;
                            }
                            if (dictionary.ContainsKey("url"))
                            {
                                pictureFill.Url = dictionary["url"] as string;
                            }
                            if (dictionary.ContainsKey("angle"))
                            {
                                pictureFill.Angle = ToDouble(dictionary["angle"]);
                            }
                            if (dictionary.ContainsKey("xoffset"))
                            {
                                pictureFill.XOffset = ToDouble(dictionary["xoffset"]);
                            }
                            if (dictionary.ContainsKey("yoffset"))
                            {
                                pictureFill.YOffset = ToDouble(dictionary["yoffset"]);
                            }
                            if (dictionary.ContainsKey("xscale"))
                            {
                                pictureFill.XScale = ToDouble(dictionary["xscale"]);
                            }
                            if (dictionary.ContainsKey("yscale"))
                            {
                                pictureFill.YScale = ToDouble(dictionary["yscale"]);
                            }
                            // The image source follows the picture marker rules, except that a
                            // bare name is resolved against serviceUrl only when one is given.
                            // Without one it must parse as an absolute URI.
                            if (dictionary.ContainsKey("imageData") && pictureFill.ContentType == "image/png" && !string.IsNullOrEmpty(dictionary["imageData"] as string))
                            {
                                pictureFill.ImageData = dictionary["imageData"] as string;
                                byte[] bytes = Convert.FromBase64String(pictureFill.ImageData);
                                try
                                {
                                    BitmapImage img = new BitmapImage();
                                    img.BeginInit();
                                    img.StreamSource = new MemoryStream(bytes);
                                    img.EndInit();
                                    pictureFill.Source = img;
                                }
                                catch
                                {
                                    // doesn't support png, use source for jpg
                                }
                            }
                            else if (!string.IsNullOrEmpty(pictureFill.Url))
                            {
                                var urlVal = dictionary["url"] as string;
                                pictureFill.Url = urlVal;

                                Uri uri = null;
                                if (!urlVal.StartsWith("http") && !urlVal.Contains("/") && !string.IsNullOrEmpty(serviceUrl))
                                {
                                    uri = new Uri(String.Format("{0}/images/{1}", serviceUrl, urlVal), UriKind.RelativeOrAbsolute);
                                }
                                else
                                {
                                    uri = new Uri(urlVal, UriKind.Absolute);
                                }

                                BitmapImage img = new BitmapImage();
                                img.BeginInit();
                                img.UriSource = uri;
                                img.EndInit();
                                pictureFill.Source = img;
                            }
                            if (dictionary.ContainsKey("outline"))
                            {
                                double outlineWidth;
                                ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle outlineStyle;
                                System.Windows.Media.Brush outlineColor;
                                GetSLSProperties(dictionary["outline"] as System.Collections.Generic.IDictionary<string, object>,
                                    out outlineWidth, out outlineStyle, out outlineColor);
                                pictureFill.BorderBrush = outlineColor;
                                pictureFill.BorderThickness = outlineWidth;
                                pictureFill.BorderStyle = outlineStyle;
                            }
                            if (dictionary.ContainsKey("width"))
                            {
                                pictureFill.Width = fromPointsToPixels(dictionary["width"]);
                            }
                            if (dictionary.ContainsKey("height"))
                            {
                                pictureFill.Height = fromPointsToPixels(dictionary["height"]);
                            }
                            if (dictionary.ContainsKey("color"))
                            {
                                // As with picture markers, a usable color lowers opacity to 0.75.
                                pictureFill.Color = JsonArrayToColorBrush(dictionary["color"]);
                                if (pictureFill.Color != null)
                                {
                                    pictureFill.Opacity = 0.75;
                                }
                            }
                            pictureFill.SelectionColor = selectionColor;
                            if (serverType != null && String.Equals(serverType, String.Format("{0}:#{1}", typeof(ESRI.ArcGIS.Client.Symbols.PictureFillSymbol).Name, typeof(ESRI.ArcGIS.Client.Symbols.PictureFillSymbol).Namespace)))
                            {
                                // The client picture fill keeps border brush, border thickness,
                                // fill and image source only.
                                return new ESRI.ArcGIS.Client.Symbols.PictureFillSymbol
                                {
                                    BorderBrush = pictureFill.BorderBrush, BorderThickness = pictureFill.BorderThickness, Fill = pictureFill.Fill, Source = pictureFill.Source
                                };
                            }
                            return pictureFill;
                        }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a renderer from its JSON: simple, uniqueValue or classBreaks; any other or
        /// missing type gives null. Every symbol is read through JsonDictionaryToSymbol with the
        /// same selection color and service URL. When fields is given, it supplies field types, so
        /// unique values are converted from their JSON form to the type of their field.
        /// </summary>
        internal static IRenderer JsonDictionaryToRenderer(IDictionary<string, Object> dictionary, System.Windows.Media.Brush selectionColor = null, IEnumerable<Field> fields = null, string serviceUrl = null)
        {
            if (dictionary == null)
            {
                return null;
            }

            IRenderer renderer = null;
            RendererInfo info = null;

            if (dictionary.ContainsKey("type"))
            {
                string type = dictionary["type"] as string;

                switch (type)
                {
                    case "simple":
                        // A simple renderer takes symbol, label and description from the top-level
                        // object itself. A missing symbol gives a renderer with a null symbol.
                        info = JsonDictionaryToRenderInfo(dictionary, selectionColor, serviceUrl);
                        if (info != null)
                        {
                            renderer = new SimpleRenderer { Symbol = info.Symbol, Label = info.Label, Description = info.Description };
                        }
                        break;
                    
                    case "uniqueValue":
                        // Up to three field names are collected in order, skipping empty ones, so
                        // field1 "A" with field3 "C" gives ["A", "C"].
                        string field1 = null, field2 = null, field3 = null, fieldDelimeter = null, label = null;
                        List<string> fieldList = new List<string>();
                        Symbol symbol = null;
                        if (dictionary.ContainsKey("field1"))
                        {
                            field1 = dictionary["field1"] as string;
                            if (!string.IsNullOrEmpty(field1))
                            {
                                fieldList.Add(field1);
                            }
                        }
                        if (dictionary.ContainsKey("field2"))
                        {
                            field2 = dictionary["field2"] as string;
                            if (!string.IsNullOrEmpty(field2))
                            {
                                fieldList.Add(field2);
                            }
                        }
                        if (dictionary.ContainsKey("field3"))
                        {
                            field3 = dictionary["field3"] as string;
                            if (!string.IsNullOrEmpty(field3))
                            {
                                fieldList.Add(field3);
                            }
                        }
                        if (dictionary.ContainsKey("fieldDelimiter"))
                        {
                            fieldDelimeter = dictionary["fieldDelimiter"] as string;
                        }
                        if (dictionary.ContainsKey("defaultLabel"))
                        {
                            label = dictionary["defaultLabel"] as string;
                        }
                        if (dictionary.ContainsKey("defaultSymbol"))
                        {
                            symbol = JsonDictionaryToSymbol(dictionary["defaultSymbol"] as IDictionary<string, object>, selectionColor, serviceUrl);
                        }

                        // Exactly one field gives a UniqueValueRenderer. Zero, two or three fields
                        // give a UniqueValueMultipleFieldsRenderer, whose values are split by the
                        // delimiter.
                        if (fieldList.Count == 1)
                        {
                            renderer = new UniqueValueRenderer
                            {
                                Field = fieldList[0], DefaultLabel = label, DefaultSymbol = symbol, FieldDelimeter = fieldDelimeter
                            };
                        }
                        else
                        {
                            renderer = new UniqueValueMultipleFieldsRenderer
                            {
                                Fields = fieldList.ToArray(), DefaultLabel = label, DefaultSymbol = symbol, FieldDelimiter = fieldDelimeter
                            };
                        }

                        if (dictionary.ContainsKey("uniqueValueInfos"))
                        {
                            System.Collections.IEnumerable uniqueValueInfos = dictionary["uniqueValueInfos"] as System.Collections.IEnumerable;
                            if (uniqueValueInfos != null)
                            {
                                foreach (IDictionary<string, object> item in uniqueValueInfos)
                                {
                                    info = JsonDictionaryToRenderInfo(item, selectionColor, serviceUrl);
                                    if (info != null)
                                    {
                                        // The renderer type chosen above decides how each value is
                                        // read: as one converted value, or as delimited parts.
                                        if (renderer is UniqueValueRenderer)
                                        {
                                            var r = renderer as UniqueValueRenderer;
                                            // The field type is looked up by name and stays
                                            // Unknown when fields is null or has no match.
                                            var expectedFieldType = Field.FieldType.Unknown;
                                            if (fields != null)
                                            {
                                                foreach (var fieldInfo in fields)
                                                {
                                                    if (fieldInfo.Name == r.Field)
                                                    {
                                                        expectedFieldType = fieldInfo.Type;
                                                        break;
                                                    }
                                                }
                                            }

                                            UpdateRendererInfo(expectedFieldType, info, renderer as UniqueValueRenderer, item);
                                        }
                                        else
                                        {
                                            var r = renderer as UniqueValueMultipleFieldsRenderer;
                                            UpdateRendererInfo(fields, info, fieldDelimeter, r, item);
                                        }
                                    }
                                }
                            }
                        }

                        break;

                    case "classBreaks":
                        string field = null;
                        double minValue = 0;
                        Symbol defaultSymbol = null;
                        string normalizationField = null;
                        NormalizationType normalizationType = NormalizationType.None;
                        // A non-empty normalizationField implies Field normalization. An explicit
                        // normalizationType, read afterward, overrides it.
                        if (dictionary.ContainsKey("normalizationField"))
                        {
                            normalizationField = dictionary["normalizationField"] as string;
                            if (string.IsNullOrEmpty(normalizationField))
                            {
                                normalizationType = NormalizationType.None;
                            }
                            else
                            {
                                normalizationType = NormalizationType.Field;
                            }
                        }
                        if (dictionary.ContainsKey("normalizationType"))
                        {
                            var normalizationTypeValue = dictionary["normalizationType"] as string;
                            // The prefix is stripped and the rest parsed ignoring case, so
                            // esriNormalizeByField becomes Field. An unknown name throws
                            // ArgumentException out of this method.
                            normalizationTypeValue = normalizationTypeValue.Replace("esriNormalizeBy", string.Empty);
                            normalizationType = (NormalizationType)Enum.Parse(typeof(NormalizationType), normalizationTypeValue, true);
                        }
                        double normalizationTotal = double.NaN;
                        // normalizationTotal stays NaN when absent.
                        if (dictionary.ContainsKey("normalizationTotal"))
                        {
                            normalizationTotal = Convert.ToDouble(dictionary["normalizationTotal"], CultureInfo.InvariantCulture);
                        }
                        if (dictionary.ContainsKey("field"))
                        {
                            field = dictionary["field"] as string;
                        }
                        if (dictionary.ContainsKey("minValue"))
                        {
                            minValue = Convert.ToDouble(dictionary["minValue"], CultureInfo.InvariantCulture);
                        }
                        // defaultSymbol wins; backgroundSymbol is read only when defaultSymbol is
                        // absent.
                        if (dictionary.ContainsKey("defaultSymbol"))
                        {
                            defaultSymbol = JsonDictionaryToSymbol(dictionary["defaultSymbol"] as IDictionary<string, object>, selectionColor, serviceUrl);
                        }
                        else if (dictionary.ContainsKey("backgroundSymbol"))
                        {
                            // the symbol may come in the info as backgroundSymbol
                            defaultSymbol = JsonDictionaryToSymbol(dictionary["backgroundSymbol"] as IDictionary<string, object>, selectionColor, serviceUrl);
                        }
                        renderer = new ClassBreaksRenderer { Field = field, DefaultSymbol = defaultSymbol, NormalizationField = normalizationField, NormalizationType = normalizationType, NormalizationTotal = normalizationTotal };
                        var r2 = renderer as ClassBreaksRenderer;

                        if (dictionary.ContainsKey("classBreakInfos"))
                        {
                            System.Collections.IEnumerable classBreakInfos = dictionary["classBreakInfos"] as System.Collections.IEnumerable;
                            if (classBreakInfos != null)
                            {
                                // Each class without its own classMinValue starts where the
                                // previous class ended, beginning at minValue. For example,
                                // minValue 0 with maxima 10 and 25 gives classes [0, 10] and [10,
                                // 25]. A classMinValue overrides only its own class, and the next
                                // class still starts at this class's maximum.
                                double min = minValue;
                                foreach (IDictionary<string, object> item in classBreakInfos)
                                {
                                    info = JsonDictionaryToRenderInfo(item, selectionColor, serviceUrl);
                                    if (info != null)
                                    {
                                        double max = 0;
                                        // A missing classMaxValue counts as 0, which also becomes
                                        // the start of the next class.
                                        if (item.ContainsKey("classMaxValue"))
                                        {
                                            max = Convert.ToDouble(item["classMaxValue"], CultureInfo.InvariantCulture);
                                        }
                                        double min2 = double.NaN;
                                        if (item.ContainsKey("classMinValue"))
                                        {
                                            min2 = Convert.ToDouble(item["classMinValue"], CultureInfo.InvariantCulture);
                                        }
                                        ClassBreakInfo classBreakInfo = new ClassBreakInfo
                                        {
                                            Label = info.Label, Description = info.Description, Symbol = info.Symbol, MinimumValue = double.IsNaN(min2) ? min : min2, MaximumValue = max
                                        };
                                        // Classes are added in JSON order, and the chaining relies
                                        // on that order.
                                        min = max;
                                        r2.Classes.Add(classBreakInfo);
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            return renderer;
        }

        /// <summary>
        /// Splits a multi-field value string by the delimiter and converts each part with the type
        /// of the field at the same position. For example, "CA|3" with delimiter "|" gives parts
        /// "CA" and "3", converted with the types of the renderer's first and second fields. Empty
        /// parts are dropped, so "CA||3" also gives two parts, and "3" is matched against the
        /// second field. An info is added only when at least one part remains.
        /// </summary>
        private static void UpdateRendererInfo(IEnumerable<Field> fields, RendererInfo rendererInfo, string fieldDelimiter, UniqueValueMultipleFieldsRenderer uniqueValueRenderer, IDictionary<string, object> item)
        {
            List<Object> values = new List<Object>();
            string[] keys = null;
            string keyName = null;
            if (item.ContainsKey("value"))
            {
                keyName = item["value"] as string;
                if (keyName != null)
                {
                    keys = keyName.Split(new string[] {fieldDelimiter}, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            if (keys != null && keys.Length > 0)
            {
                int idx = 0;
                foreach (string textValue in keys)
                {
                    Field.FieldType expectedValueType = Field.FieldType.Unknown;
                    // Parts beyond the renderer's field count, and every part when fields is null,
                    // are converted with the Unknown type.
                    if (uniqueValueRenderer.Fields.Length > idx && fields != null)
                    {
                        string expectedFieldName = uniqueValueRenderer.Fields[idx];
                        foreach (Field f in fields)
                        {
                            if (f.Name == expectedFieldName)
                            {
                                expectedValueType = f.Type;
                                break;
                            }
                        }
                    }
                    idx++;

                    // optionally convert the values in the correct type.
                    Object expectedValue = ESRI.ArcGIS.Client.Utils.JavaScriptObjectDeserializer.ConvertToExpectedType(textValue, expectedValueType);

                    values.Add(expectedValue);
                }

                if (values.Count > 0)
                {
                    // ValueString keeps the original undivided text alongside the converted parts.
                    UniqueValueMultipleFieldsInfo valueInfo = new UniqueValueMultipleFieldsInfo
                    {
                        Label = rendererInfo.Label, 
                        Description = rendererInfo.Description, 
                        Symbol = rendererInfo.Symbol, 
                        Values = values.ToArray(), 
                        ValueString = keyName
                    };
                    uniqueValueRenderer.Infos.Add(valueInfo);
                }
            }
        }

        /// <summary>
        /// Adds one info per unique value. A missing value key still adds an info, with a null
        /// Value.
        /// </summary>
        private static void UpdateRendererInfo(Field.FieldType expectedValueType, RendererInfo rendererInfo, UniqueValueRenderer uniqueValueRenderer, IDictionary<string, object> item)
        {
            Object expectedValue = null;
            Object textValue;
            if (item.ContainsKey("value"))
            {
                textValue = item["value"];
                // The raw JSON value, string or number, is converted to the field's type; with
                // Unknown it goes through the converter unchanged in type information.
                expectedValue = ESRI.ArcGIS.Client.Utils.JavaScriptObjectDeserializer.ConvertToExpectedType(textValue, expectedValueType);
            }

            UniqueValueInfo valueInfo = new UniqueValueInfo
            {
                Label = rendererInfo.Label, 
                Description = rendererInfo.Description, 
                Symbol = rendererInfo.Symbol, 
                Value = expectedValue
            };
            uniqueValueRenderer.Infos.Add(valueInfo);
        }

        /// <summary>
        /// Reads label, description and symbol. Each missing member stays unset, so an empty object
        /// gives an info with no symbol rather than null; only a null dictionary gives null.
        /// </summary>
        internal static RendererInfo JsonDictionaryToRenderInfo(IDictionary<string, object> dictionary, System.Windows.Media.Brush selectionColor, string serviceUrl)//used for simple, class breaks and unique value renderers
        {
            if (dictionary == null)
            {
                return null;
            }

            RendererInfo info = new RendererInfo();
            if (dictionary.ContainsKey("label"))
            {
                info.Label = dictionary["label"] as string;
            }
            if (dictionary.ContainsKey("description"))
            {
                info.Description = dictionary["description"] as string;
            }
            if (dictionary.ContainsKey("symbol"))
            {
                info.Symbol = JsonDictionaryToSymbol(dictionary["symbol"] as IDictionary<string, object>, selectionColor, serviceUrl);
            }
            return info;
        }

        /// <summary>
        /// Fills line settings for esriSLS symbols and for outlines. The out values start as width
        /// 0, Solid and no color, which is exactly what a null dictionary returns.
        /// </summary>
        private static void GetSLSProperties(IDictionary<string, object> dictionary, out double width, out ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle lineStyle, out System.Windows.Media.Brush color)
        {
            width = 0;
            lineStyle = ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Solid;
            color = null;

            if (dictionary == null)
            {
                return;
            }

            if (dictionary.ContainsKey("style"))
            {
                string style = dictionary["style"] as string;
                // Style names other than the five listed, null included, mean Solid.
                switch (style)
                {
                    case "esriSLSDash":
                        lineStyle = ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Dash;
                        break;
                    case "esriSLSDashDot":
                        lineStyle = ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.DashDot;
                        break;
                    case "esriSLSDashDotDot":
                        lineStyle = ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.DashDotDot;
                        break;
                    case "esriSLSDot":
                        lineStyle = ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Dot;
                        break;
                    case "esriSLSNull":
                        lineStyle = ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Null;
                        break;
                    default:
                        lineStyle = ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Solid;
                        break;
                }
            }
            if (dictionary.ContainsKey("color"))
            {
                // A missing or short color array leaves color null.
                color = JsonArrayToColorBrush(dictionary["color"]);
            }
            if (dictionary.ContainsKey("width"))
            {
                // Width is scaled from points to pixels, so 0.75 points gives 1 pixel.
                width = fromPointsToPixels(dictionary["width"]);
            }
        }
    }
}
