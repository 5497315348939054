/*
 * Converts geometries of the client library to and from the ArcGIS JSON form. Serialize builds a
 * dictionary with ToJsonObject, which chooses its keys by the geometry's runtime type and adds the
 * spatial reference, and JavaScriptSerializer writes that dictionary as text. Deserialize goes the
 * other way: it parses the text into a dictionary and picks the geometry kind by the first key it
 * finds, in the order x, points, paths, rings, xmin. Coordinates are read with the invariant
 * culture, so the server's number format does not matter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// Writes and reads a geometry as ArcGIS JSON, as kept in a list's Shape column: a point is
    /// {"x":..,"y":..}, a multipoint {"points":[[x,y],..]}, a polyline {"paths":[[[x,y],..],..]}, a
    /// polygon {"rings":..} and an envelope {"xmin":..,"ymin":..,"xmax":..,"ymax":..}, each with
    /// "spatialReference":{"wkid":..} (or "wkt") when it has one.
    /// </summary>
    public static class JavaScriptGeometrySerializer
    {
        public static string Serialize(Geometry geometry)
        {
            return new JavaScriptSerializer().Serialize(ToJsonObject(geometry));
        }

        /// <summary>
        /// The geometry as the dictionary that JavaScriptSerializer writes as its JSON.
        /// </summary>
        internal static Dictionary<string, object> ToJsonObject(Geometry geometry)
        {
            Dictionary<string, object> json = new Dictionary<string, object>();
            // A geometry of any other type gets no coordinate keys, only the spatial reference
            // when it has one.
            if (geometry is MapPoint)
            {
                json["x"] = ((MapPoint)geometry).X;
                json["y"] = ((MapPoint)geometry).Y;
            }
            else if (geometry is MultiPoint)
                json["points"] = ToCoordinates(((MultiPoint)geometry).Points);
            else if (geometry is Polyline)
                json["paths"] = ((Polyline)geometry).Paths.Select(ToCoordinates).ToArray();
            else if (geometry is Polygon)
                json["rings"] = ((Polygon)geometry).Rings.Select(ToCoordinates).ToArray();
            else if (geometry is Envelope)
            {
                Envelope envelope = (Envelope)geometry;
                json["xmin"] = envelope.XMin;
                json["ymin"] = envelope.YMin;
                json["xmax"] = envelope.XMax;
                json["ymax"] = envelope.YMax;
            }
            // This applies to every kind alike, so a geometry without a spatial reference is
            // written with no "spatialReference" key.
            if (geometry.SpatialReference != null)
                json["spatialReference"] = ToJsonObject(geometry.SpatialReference);
            return json;
        }

        internal static Dictionary<string, object> ToJsonObject(SpatialReference sref)
        {
            // A positive WKID wins, e.g. 4326 gives {"wkid":4326}; a WKID of 0 or less falls back
            // to the WKT text.
            return sref.WKID > 0 ? new Dictionary<string, object> { { "wkid", sref.WKID } } : new Dictionary<string, object> { { "wkt", sref.WKT } };
        }

        /// <summary>
        /// The kind of geometry is told by its keys; JSON without any of them gives null.
        /// </summary>
        public static Geometry Deserialize(string json)
        {
            // Only a JSON object yields a dictionary here; an array or a bare value fails the cast
            // and gives null.
            IDictionary<string, object> values = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
            if (values == null)
                return null;
            Geometry geometry = null;
            // The first matching key decides the kind. For example,
            // {"x":1,"y":2,"spatialReference":{"wkid":4326}} becomes MapPoint(1,2) with WKID 4326.
            // A point needs "y" as well as "x".
            if (values.ContainsKey("x"))
                geometry = new MapPoint(ToDouble(values["x"]), ToDouble(values["y"]));
            else if (values.ContainsKey("points"))
                geometry = new MultiPoint(ToPoints(values["points"]));
            else if (values.ContainsKey("paths"))
            {
                Polyline polyline = new Polyline();
                foreach (object path in (IEnumerable)values["paths"])
                    polyline.Paths.Add(ToPoints(path));
                geometry = polyline;
            }
            else if (values.ContainsKey("rings"))
            {
                Polygon polygon = new Polygon();
                foreach (object ring in (IEnumerable)values["rings"])
                    polygon.Rings.Add(ToPoints(ring));
                geometry = polygon;
            }
            else if (values.ContainsKey("xmin"))
                geometry = new Envelope(ToDouble(values["xmin"]), ToDouble(values["ymin"]), ToDouble(values["xmax"]), ToDouble(values["ymax"]));

            // A "spatialReference" value that is not an object is ignored, the same as if the key
            // were absent.
            IDictionary<string, object> sref = values.ContainsKey("spatialReference") ? values["spatialReference"] as IDictionary<string, object> : null;
            // When both keys are present, wkid is used rather than wkt.
            if (geometry != null && sref != null)
                geometry.SpatialReference = sref.ContainsKey("wkid") ? new SpatialReference(Convert.ToInt32(sref["wkid"], CultureInfo.InvariantCulture)) : new SpatialReference(sref["wkt"] as string);
            return geometry;
        }

        private static double[][] ToCoordinates(PointCollection points)
        {
            // Each point becomes a two-number array, e.g. points (1,2) and (3,4) give
            // [[1,2],[3,4]].
            return points.Select(p => new[] { p.X, p.Y }).ToArray();
        }

        private static PointCollection ToPoints(object json)
        {
            // Only the first two entries of each coordinate array are read, so [x,y,z] keeps x and
            // y and drops z.
            return new PointCollection(((IEnumerable)json).Cast<IList>().Select(xy => new MapPoint(ToDouble(xy[0]), ToDouble(xy[1]))));
        }

        private static double ToDouble(object value)
        {
            // Parsed JSON numbers can arrive as integer or decimal types, and Convert brings any
            // of them to double.
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }
}
