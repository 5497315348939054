/*
 * Serializes ArcGIS client geometries, spatial references, graphics and feature attributes into
 * ArcGIS REST-style JSON text, using the base JsonWriter's token methods. Instance methods write
 * pieces into an open writer and call each other: geometry writers call
 * WriteSpatialReferenceProperty and WritePaths or WriteRings, which end in WritePointCollection
 * for the coordinate arrays. Each static helper creates a StringBuilder, wraps it in a
 * StringWriter and a new writer, calls those instance methods, and returns the built string.
 * Several graphic-based helpers read the first graphic to choose a geometry type, then enumerate
 * the sequence again to write it. Z and M values that are NaN are either left out or written as
 * JSON null, depending on the include flags.
 */
using ESRI.ArcGIS.Client.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace ESRI.ArcGIS.Client.Tasks.Utils.JSON
{
    // This JSON writer allows more control over serialization of ArcGIS geometries than would be available with a standard JSON serializer,
    // which has restrictions on serialization of NaN, dictionary support, error recovery, etc.
    internal sealed class ArcGISJsonWriter : JsonWriter
    {
        /// <summary>
        /// All output goes to the given TextWriter through the base class; the static helpers pass
        /// a StringWriter over a StringBuilder and read the builder when writing is done.
        /// </summary>
        public ArcGISJsonWriter(TextWriter writer)
            : base(writer)
        {
        }

        /// <summary>
        /// A null geometry becomes a null Type, which matches no branch of the Type overload, so it
        /// throws ArgumentException.
        /// </summary>
        public static GeometryType ToGeometryType(Geometry.Geometry geometry)
        {
            return ToGeometryType(geometry != null ? geometry.GetType() : null);
        }

        public static GeometryType ToGeometryType(Type type)
        {
            // Matching is on the exact runtime type, so a subclass of one of these geometry
            // classes is rejected here, while ToEsriGeometryType(Geometry) uses 'is' tests and
            // would accept it.
            if (type == typeof(MapPoint))
            {
                return GeometryType.Point;
            }
            if (type == typeof(MultiPoint))
            {
                return GeometryType.MultiPoint;
            }
            if (type == typeof(Polyline))
            {
                return GeometryType.Polyline;
            }
            if (type == typeof(Polygon))
            {
                return GeometryType.Polygon;
            }
            if (type == typeof(Envelope))
            {
                return GeometryType.Envelope;
            }
            throw new ArgumentException(Properties.Resources.Generic_GeometryTypeNotSupported);
        }

        public static string ToEsriGeometryType(Geometry.Geometry geometry)
        {
            // Each branch delegates to the enum overload so the REST type strings live in one
            // switch; a null geometry passes no 'is' test and throws.
            if (geometry is MapPoint)
            {
                return ToEsriGeometryType(GeometryType.Point);
            }
            if (geometry is MultiPoint)
            {
                return ToEsriGeometryType(GeometryType.MultiPoint);
            }
            if (geometry is Polyline)
            {
                return ToEsriGeometryType(GeometryType.Polyline);
            }
            if (geometry is Polygon)
            {
                return ToEsriGeometryType(GeometryType.Polygon);
            }
            if (geometry is Envelope)
            {
                return ToEsriGeometryType(GeometryType.Envelope);
            }
            throw new ArgumentException(Properties.Resources.Generic_GeometryTypeNotSupported);
        }

        public static string ToEsriGeometryType(GeometryType geomType)
        {
            // Maps the enum to the REST geometryType tokens written in geometryType properties;
            // any value outside these five cases throws ArgumentException.
            switch (geomType)
            {
                case GeometryType.Point:
                    return "esriGeometryPoint";
                case GeometryType.MultiPoint:
                    return "esriGeometryMultipoint";
                case GeometryType.Polyline:
                    return "esriGeometryPolyline";
                case GeometryType.Polygon:
                    return "esriGeometryPolygon";
                case GeometryType.Envelope:
                    return "esriGeometryEnvelope";
                default:
                    throw new ArgumentException(Properties.Resources.Generic_GeometryTypeNotSupported);
            }
        }

        /// <summary>
        /// A null spatial reference writes neither the property name nor an object, so the caller's
        /// JSON simply lacks the key.
        /// </summary>
        public void WriteSpatialReferenceProperty(string name, SpatialReference spatialReference)
        {
            if (spatialReference == null)
                return;

            StartProperty(name);
            StartObject();

            // A spatial reference is typically specified via a WKID.
            // However, users may be working in environments that do not guarantee the mutual consistency 
            // of WKIDs across deployments, and in this case, they may choose to specify a WKT definition 
            // string in lieu of a WKID. 
            if (spatialReference.WKID < 1 && !String.IsNullOrEmpty(spatialReference.WKT))
            {
                // Example: WKID 0 with a non-empty WKT gives {"wkt": ...}; WKID 0 with an empty
                // WKT falls to the else branch and writes "wkid": 0.
                WriteProperty("wkt", spatialReference.WKT);
            }
            else
            {
                WriteProperty("wkid", spatialReference.WKID);
                // vcsWkid is emitted only for a positive vertical WKID and never together with
                // wkt.
                if (spatialReference.VcsWKID > 0)
                {
                    WriteProperty("vcsWkid", spatialReference.VcsWKID);
                }
            }
            EndObject();
        }

        /// <summary>
        /// Produces the same output as WriteSpatialReferenceProperty; WriteExtentProperty calls it
        /// after the coordinate fields of the extent object.
        /// </summary>
        public void AppendSpatialReferenceProperty(string name, SpatialReference spatialReference)
        {
            if (spatialReference == null)
                return;

            if (spatialReference != null)
            {
                WriteSpatialReferenceProperty(name, spatialReference);
            }
        }

        /// <summary>
        /// A null name writes a bare object, as EnvelopeToJson needs. The four XY bounds are always
        /// written; each Z or M bound appears when its include flag is set or the bound is not NaN,
        /// and a NaN bound forced in by the flag is written as null.
        /// </summary>
        public void WriteExtentProperty(string name, Envelope extent, bool includeZ, bool includeM, bool includeSpatialReference = true)
        {
            if (name != null)
            {
                StartProperty(name);
            }
            StartObject();
            WriteProperty("xmin", extent.XMin);
            AppendProperty("ymin", extent.YMin);
            AppendProperty("xmax", extent.XMax);
            AppendProperty("ymax", extent.YMax);
            if (includeZ || !double.IsNaN(extent.ZMin))
            {
                // Example: includeZ true with ZMin NaN and ZMax 10 writes "zmin": null and "zmax":
                // 10; with includeZ false only "zmax": 10 appears.
                AppendProperty("zmin", double.IsNaN(extent.ZMin) ? (double?)null : extent.ZMin, false);
            }
            if (includeZ || !double.IsNaN(extent.ZMax))
            {
                AppendProperty("zmax", double.IsNaN(extent.ZMax) ? (double?)null : extent.ZMax, false);
            }
            if (includeM || !double.IsNaN(extent.MMin))
            {
                AppendProperty("mmin", double.IsNaN(extent.MMin) ? (double?)null : extent.MMin, false);
            }
            if (includeM || !double.IsNaN(extent.MMax))
            {
                AppendProperty("mmax", double.IsNaN(extent.MMax) ? (double?)null : extent.MMax, false);
            }
            // The spatialReference key is also absent when the extent's SpatialReference is null,
            // because the append call returns early on null.
            if (includeSpatialReference)
            {
                AppendSpatialReferenceProperty("spatialReference", extent.SpatialReference);
            }
            EndObject();
        }

        /// <summary>
        /// Passes false for both include flags, so Z and M bounds appear only when they hold real
        /// numbers; the spatial reference is included.
        /// </summary>
        public void AppendExtentProperty(string name, Envelope extent)
        {
            WriteExtentProperty(name, extent, false, false);
        }

        /// <summary>
        /// Dispatches on runtime type to the matching property writer; a null or unrecognised
        /// geometry writes nothing, not even the property name. Only points, multipoints and
        /// envelopes receive the Z/M flags; polylines and polygons take Z and M presence from their
        /// own HasZ and HasM.
        /// </summary>
        public void WriteGeometry(string name, object geometry, bool prefixSeparator, bool includeZ, bool includeM)
        {
            if (geometry != null)
            {
                if (geometry is MapPoint)
                {
                    WritePointProperty(name, (MapPoint)geometry, includeZ, includeM);
                }
                else if (geometry is Polyline)
                {
                    WritePolylineProperty(name, (Polyline)geometry);
                }
                else if (geometry is Polygon)
                {
                    WritePolygonProperty(name, (Polygon)geometry);
                }
                else if (geometry is MultiPoint)
                {
                    WriteMultiPointProperty(name, (MultiPoint)geometry, includeZ, includeM);
                }
                else if (geometry is Envelope)
                {
                    WriteExtentProperty(name, (Envelope)geometry, includeZ, includeM);
                }
            }
        }

        /// <summary>
        /// x and y are always written; z and m follow the same include-or-not-NaN rule as
        /// WriteExtentProperty, with null written for a NaN value that a flag forces in.
        /// </summary>
        public void WritePointProperty(string name, MapPoint point, bool includeZ, bool includeM, bool includeSpatialReference = true)
        {
            if (name != null)
            {
                StartProperty(name);
            }
            StartObject();
            WriteProperty("x", point.X);
            AppendProperty("y", point.Y);
            // Example: point (1, 2, NaN, NaN) with includeZ true and includeM false writes
            // {"x":1,"y":2,"z":null}, followed by spatialReference when the point has one.
            if (includeZ || !double.IsNaN(point.Z))
            {
                AppendProperty("z", double.IsNaN(point.Z) ? (double?)null : point.Z, false);
            }
            if (includeM || !double.IsNaN(point.M))
            {
                AppendProperty("m", double.IsNaN(point.M) ? (double?)null : point.M, false);
            }
            if (includeSpatialReference && point.SpatialReference != null)
            {
                WriteSpatialReferenceProperty("spatialReference", point.SpatialReference);
            }
            EndObject();
        }

        /// <summary>
        /// When written, the spatial reference precedes the hasZ/hasM flags and the paths that
        /// WritePaths adds inside the same object.
        /// </summary>
        public void WritePolylineProperty(string name, Polyline polyline, bool includeSpatialReference = true)
        {
            if (name != null)
            {
                StartProperty(name);
            }
            StartObject();
            if (includeSpatialReference && polyline.SpatialReference != null)
            {
                WriteSpatialReferenceProperty("spatialReference", polyline.SpatialReference);
            }
            WritePaths(polyline);
            EndObject();
        }

        private void WritePaths(Polyline polyline)
        {
            // Z and M presence come from the polyline itself, not from caller flags, and decide
            // whether every vertex gets a z and an m slot; example: HasZ true and HasM false gives
            // vertices shaped [x, y, z].
            var hasZ = polyline.HasZ;
            var hasM = polyline.HasM;
            if (hasZ)
            {
                WriteProperty("hasZ", true);
            }
            if (hasM)
            {
                WriteProperty("hasM", true);
            }
            StartProperty("paths");
            StartArray();
            // Each path becomes its own nested array of vertex arrays, giving [[[x,y],...],...];
            // paths are written open, unlike rings.
            foreach (var path in polyline.Paths)
            {
                StartArray();
                WritePointCollection(path, hasZ, hasM);
                EndArray();
            }
            EndArray();
        }

        public void WritePolygonProperty(string name, Polygon polygon, bool includeSpatialReference = true)
        {
            if (name != null)
            {
                StartProperty(name);
            }
            StartObject();
            if (includeSpatialReference && polygon.SpatialReference != null)
            {
                WriteSpatialReferenceProperty("spatialReference", polygon.SpatialReference);
            }
            WriteRings(polygon);
            EndObject();
        }

        private void WriteRings(Polygon polygon)
        {
            // Same layout as WritePaths but under "rings", and each ring is passed with close set,
            // so every output ring ends on its first vertex.
            var hasZ = polygon.HasZ;
            var hasM = polygon.HasM;
            if (hasZ)
            {
                WriteProperty("hasZ", true);
            }
            if (hasM)
            {
                WriteProperty("hasM", true);
            }
            StartProperty("rings");
            StartArray();
            foreach (var ring in polygon.Rings)
            {
                StartArray();
                WritePointCollection(ring, true, hasZ, hasM);
                EndArray();
            }
            EndArray();
        }

        /// <summary>
        /// One non-NaN Z anywhere in the collection turns on the Z slot for every point, so all
        /// vertex arrays have the same length; points whose Z is NaN then get null in that slot,
        /// and M works the same way.
        /// </summary>
        public void WriteMultiPointProperty(string name, MultiPoint multipoint, bool includeZ, bool includeM)
        {
            if (name != null)
            {
                StartProperty(name);
            }
            StartObject();
            // Example: points (1,2,NaN) and (3,4,5) with includeZ false give hasZ true and points
            // [[1,2,null],[3,4,5]].
            var hasZ = includeZ || multipoint.Points.Where(a => !double.IsNaN(a.Z)).FirstOrDefault() != null;
            var hasM = includeM || multipoint.Points.Where(a => !double.IsNaN(a.M)).FirstOrDefault() != null;
            if (hasZ)
            {
                WriteProperty("hasZ", true);
            }
            if (hasM)
            {
                WriteProperty("hasM", true);
            }
            // There is no spatial-reference flag here: a non-null spatial reference is always
            // written.
            if (multipoint.SpatialReference != null)
            {
                WriteSpatialReferenceProperty("spatialReference", multipoint.SpatialReference);
            }
            StartProperty("points");
            StartArray();
            WritePointCollection(multipoint.Points, hasZ, hasM);
            EndArray();
            EndObject();
        }

        /// <summary>
        /// Open form used for paths and multipoint points; no closing vertex is added.
        /// </summary>
        private void WritePointCollection(Geometry.PointCollection points, bool includeZ, bool includeM)
        {
            WritePointCollection(points, false, includeZ, includeM);
        }

        /// <summary>
        /// Writes one [x, y, z?, m?] array per point; the optional slots depend only on the flags,
        /// so a NaN becomes null instead of shortening that vertex. A null collection writes
        /// nothing between the caller's brackets.
        /// </summary>
        private void WritePointCollection(Geometry.PointCollection points, bool close, bool includeZ, bool includeM)
        {
            if (points != null)
            {
                for (var i = 0; i < points.Count; i++)
                {
                    MapPoint point = points[i];
                    StartArray();
                    WriteValue(point.X);
                    WriteValue(point.Y);
                    if (includeZ)
                    {
                        if (double.IsNaN(point.Z))
                        {
                            WriteValue(null);
                        }
                        else
                        {
                            WriteValue(point.Z);
                        }
                    }
                    if (includeM)
                    {
                        if (double.IsNaN(point.M))
                        {
                            WriteValue(null);
                        }
                        else
                        {
                            WriteValue(point.M);
                        }
                    }
                    EndArray();
                }
                if (close)
                {
                    var getFirst = points[0];
                    var lastPoint = points[points.Count - 1];
                    // The closing vertex is added only when the first and last points differ in X
                    // or Y; Z and M are not compared. Example: ring (0,0),(4,0),(4,3) gets a
                    // fourth vertex (0,0), while ring (0,0),(4,0),(0,0) is written unchanged.
                    if (getFirst.X != lastPoint.X || getFirst.Y != lastPoint.Y)
                    {
                        // The appended vertex repeats the first point's Z and M under the same
                        // null rule, so it has as many slots as the other vertices.
                        StartArray();
                        WriteValue(getFirst.X);
                        WriteValue(getFirst.Y);
                        if (includeZ)
                        {
                            if (double.IsNaN(getFirst.Z))
                            {
                                WriteValue(null);
                            }
                            else
                            {
                                WriteValue(getFirst.Z);
                            }
                        }
                        if (includeM)
                        {
                            if (double.IsNaN(getFirst.M))
                            {
                                WriteValue(null);
                            }
                            else
                            {
                                WriteValue(getFirst.M);
                            }
                        }
                        EndArray();
                    }
                }
            }
        }

        /// <summary>
        /// Shorthand that always includes each geometry's spatial reference.
        /// </summary>
        public void AppendGeometryArrayProperty(string name, IEnumerable<Geometry.Geometry> geometry, GeometryType geomType, bool normalize)
        {
            AppendGeometryArrayProperty(name, geometry, geomType, true, normalize);
        }

        public void AppendGeometryArrayProperty(string name, IEnumerable<Geometry.Geometry> geometry, GeometryType geomType, bool includeSpatialReference, bool normalize)
        {
            WriteGeometryArrayProperty(name, geometry, geomType, includeSpatialReference, normalize);
        }

        /// <summary>
        /// Writes the named array of unnamed geometry objects. Only Point, Polyline and Polygon are
        /// handled, so any other type produces an empty array, and every element must be of the
        /// class that geomType names because the writers below cast it.
        /// </summary>
        public void WriteGeometryArrayProperty(string name, IEnumerable<Geometry.Geometry> geometry, GeometryType geomType, bool includeSpatialReference, bool normalize)
        {
            StartProperty(name);
            StartArray();
            switch (geomType)
            {
                case GeometryType.Point:
                    WritePointArray(geometry, includeSpatialReference, normalize);
                    break;
                case GeometryType.Polyline:
                    WritePolylineArray(geometry, includeSpatialReference, normalize);
                    break;
                case GeometryType.Polygon:
                    WritePolygonArray(geometry, includeSpatialReference, normalize);
                    break;
            }
            EndArray();
        }

        private void WritePointArray(IEnumerable<Geometry.Geometry> geometries, bool includeSpatialReference, bool normalize)
        {
            foreach (Geometry.Geometry geometry in geometries)
            {
                // Normalization runs before the cast; a geometry of another type throws
                // InvalidCastException here, whereas the graphic-based overloads skip it. Both Z/M
                // flags are false, so z and m appear only when not NaN.
                WritePointProperty(null, (MapPoint)(normalize ? Geometry.Geometry.NormalizeCentralMeridian(geometry) : geometry), false, false, includeSpatialReference);
            }
        }

        public void WritePolylineArray(IEnumerable<Geometry.Geometry> geometries, bool includeSpatialReference, bool normalize)
        {
            foreach (Geometry.Geometry geometry in geometries)
            {
                // Same pattern as the point array: optional normalization, then a cast that throws
                // for a non-polyline element.
                WritePolylineProperty(null, (Polyline)(normalize ? Geometry.Geometry.NormalizeCentralMeridian(geometry) : geometry), includeSpatialReference);
            }
        }

        private void WritePolygonArray(IEnumerable<Geometry.Geometry> geometries, bool includeSpatialReference, bool normalize)
        {
            foreach (Geometry.Geometry geometry in geometries)
            {
                WritePolygonProperty(null, (Polygon)(normalize ? Geometry.Geometry.NormalizeCentralMeridian(geometry) : geometry), includeSpatialReference);
            }
        }

        /// <summary>
        /// Appends a geometry property to a feature JSON string.
        /// </summary>
        public void AppendGeometryProperty(bool includeGeometry, Geometry.Geometry geometry, string geomTypeName, string geomName)
        {
            // The type name is written under geomTypeName before the geometry; with
            // includeGeometry false only that name is written, and a null or unrecognised geometry
            // writes nothing. The names are the exact literals below, which differ in form between
            // types.
            if (geometry is MapPoint)
            {
                AppendProperty(geomTypeName, "Point");
                if (includeGeometry)
                {
                    WritePointProperty(geomName, (MapPoint)geometry, false, false);
                }
            }
            else if (geometry is Polyline)
            {
                AppendProperty(geomTypeName, "Polyline");
                if (includeGeometry)
                {
                    WritePolylineProperty(geomName, (Polyline)geometry);
                }
            }
            else if (geometry is Polygon)
            {
                AppendProperty(geomTypeName, "Polygon");
                if (includeGeometry)
                {
                    WritePolygonProperty(geomName, (Polygon)geometry);
                }
            }
            else if (geometry is Envelope)
            {
                AppendProperty(geomTypeName, "envelope");
                if (includeGeometry)
                {
                    WriteExtentProperty(geomName, (Envelope)geometry, false, false);
                }
            }
            else if (geometry is MultiPoint)
            {
                AppendProperty(geomTypeName, "esriGeometryMultipoint");
                if (includeGeometry)
                {
                    WriteMultiPointProperty(geomName, (MultiPoint)geometry, false, false);
                }
            }
        }

        // This method converts graphics to a multi part geometry array.
        public static string GraphicsToJson(IEnumerable<Graphic> graphics, bool normalize, out GeometryType geomType)
        {
            // Only the first graphic is read to choose geomType, which is also returned to the
            // caller; an empty sequence defaults to Point, and a null geometry on the first
            // graphic throws ArgumentException. The sequence is enumerated again for writing, and
            // graphics of another type are skipped by the array writers.
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            var grEnum = graphics.GetEnumerator();
            if (!grEnum.MoveNext())
            {
                geomType = GeometryType.Point;
            }
            else
            {
                geomType = ToGeometryType(grEnum.Current.Geometry);
            }
            grEnum.Dispose();

            using (var jw = new ArcGISJsonWriter(sw))
            {
                // The point case writes only the bare x and y values of each point, with no
                // enclosing object, array or geometryType property.
                if (geomType == GeometryType.Point)
                {
                    jw.WritePointArray(graphics, normalize);
                }
                else
                {
                    // Other types produce {"geometryType": ..., "geometries": [ ... ]}, each entry
                    // holding only paths, rings, points or extent fields, without a spatial
                    // reference.
                    jw.StartObject();
                    jw.WriteProperty("geometryType", ToEsriGeometryType(geomType));
                    jw.StartProperty("geometries");
                    switch (geomType)
                    {
                        case GeometryType.Point:
                            jw.WritePointArray(graphics, normalize);
                            break;
                        case GeometryType.Polyline:
                            jw.WritePolylineArray(graphics, normalize);
                            break;
                        case GeometryType.Polygon:
                            jw.WritePolygonArray(graphics, normalize);
                            break;
                        case GeometryType.MultiPoint:
                            jw.WriteMultiPointArray(graphics, normalize);
                            break;
                        case GeometryType.Envelope:
                            jw.WriteEnvelopeArray(graphics);
                            break;
                    }
                    jw.EndObject();
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Every field uses WriteProperty and no spatial reference is written; Z and M bounds
        /// appear only when not NaN, never as null. Graphics whose geometry is not an Envelope are
        /// skipped.
        /// </summary>
        private void WriteEnvelopeArray(IEnumerable<Graphic> graphics)
        {
            StartArray();
            foreach (Graphic graphic in graphics)
            {
                Envelope extent = graphic.Geometry as Envelope;
                if (extent != null)
                {
                    StartObject();
                    WriteProperty("xmin", extent.XMin);
                    WriteProperty("ymin", extent.YMin);
                    WriteProperty("xmax", extent.XMax);
                    WriteProperty("ymax", extent.YMax);
                    if (!double.IsNaN(extent.ZMin))
                    {
                        WriteProperty("zmin", extent.ZMin);
                    }
                    if (!double.IsNaN(extent.ZMax))
                    {
                        WriteProperty("zmax", extent.ZMax);
                    }
                    if (!double.IsNaN(extent.MMin))
                    {
                        WriteProperty("mmin", extent.MMin);
                    }
                    if (!double.IsNaN(extent.MMax))
                    {
                        WriteProperty("mmax", extent.MMax);
                    }
                    EndObject();
                }
            }
            EndArray();
        }

        private void WritePolygonArray(IEnumerable<Graphic> graphics, bool normalize)
        {
            StartArray();

            foreach (Graphic graphic in graphics)
            {
                // NormalizeCentralMeridian runs before the 'as' cast, so a graphic whose resulting
                // geometry is not a Polygon is skipped without error.
                var polygon = (normalize ? Geometry.Geometry.NormalizeCentralMeridian(graphic.Geometry) : graphic.Geometry) as Polygon;
                if (polygon != null)
                {
                    StartObject();
                    WriteRings(polygon);
                    EndObject();
                }
            }
            EndArray();
        }

        private void WritePolylineArray(IEnumerable<Graphic> graphics, bool normalize)
        {
            StartArray();

            foreach (Graphic graphic in graphics)
            {
                // As with polygons, a graphic whose resulting geometry is not a Polyline is
                // skipped, and each entry has only hasZ/hasM and paths.
                var polyline = (normalize ? Geometry.Geometry.NormalizeCentralMeridian(graphic.Geometry) : graphic.Geometry) as Polyline;
                if (polyline != null)
                {
                    StartObject();
                    WritePaths(polyline);
                    EndObject();
                }
            }
            EndArray();
        }

        private void WritePointArray(IEnumerable<Graphic> graphics, bool normalize)
        {
            foreach (Graphic graphic in graphics)
            {
                // Each point is written as two consecutive values with no array or object around
                // them; Z, M and the spatial reference are dropped.
                var point = (normalize ? Geometry.Geometry.NormalizeCentralMeridian(graphic.Geometry) : graphic.Geometry) as MapPoint;
                if (point != null)
                {
                    WriteValue(point.X);
                    WriteValue(point.Y);
                }
            }
        }


        private void WriteMultiPointArray(IEnumerable<Graphic> graphics, bool normalize)
        {
            StartArray();
            foreach (Graphic graphic in graphics)
            {
                var multipoint = (normalize ? Geometry.Geometry.NormalizeCentralMeridian(graphic.Geometry) : graphic.Geometry) as MultiPoint;
                if (multipoint != null)
                {
                    StartObject();
                    // Z and M slots are decided per multipoint from its own values only, with no
                    // caller flags, and no spatial reference is written.
                    var hasZ = multipoint.Points.Where(a => !double.IsNaN(a.Z)).FirstOrDefault() != null;
                    var hasM = multipoint.Points.Where(a => !double.IsNaN(a.M)).FirstOrDefault() != null;
                    if (hasZ)
                    {
                        WriteProperty("hasZ", true);
                    }
                    if (hasM)
                    {
                        WriteProperty("hasM", true);
                    }
                    StartProperty("points");
                    StartArray();
                    WritePointCollection(multipoint.Points, hasZ, hasM);
                    EndArray();
                    EndObject();
                }
            }
            EndArray();
        }

        /// <summary>
        /// Returns a JSON array of {paths} objects without spatial references; each element is cast
        /// to Polyline, so another type throws InvalidCastException.
        /// </summary>
        public static string PolylinesToPathArrayJson(IEnumerable<Geometry.Geometry> polylines, bool normalize)
        {
            var sb = new StringBuilder();
            TextWriter sw = new StringWriter(sb);
            using (ArcGISJsonWriter jw = new ArcGISJsonWriter(sw))
            {
                jw.StartArray();
                foreach (Geometry.Geometry polyline in polylines)
                {
                    jw.StartObject();
                    jw.WritePaths((Polyline)(normalize ? Geometry.Geometry.NormalizeCentralMeridian(polyline) : polyline));
                    jw.EndObject();
                }
                jw.EndArray();
                return sb.ToString();
            }
        }

        public static string PolylinesToPathArrayJson(IEnumerable<Graphic> graphics, bool normalize, out GeometryType geomType)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            // The first graphic decides the type; if it is not a polyline the method returns an
            // empty string and the caller learns the actual type through geomType. The graphics
            // are enumerated again for writing, and later non-polyline graphics are skipped.
            var grEnum = graphics.GetEnumerator();
            grEnum.MoveNext();
            geomType = ToGeometryType(grEnum.Current.Geometry);
            grEnum.Dispose();
            if (geomType == GeometryType.Polyline)
            {
                using (var jw = new ArcGISJsonWriter(sw))
                {
                    // The output is a bare array with no geometryType wrapper.
                    jw.WritePolylineArray(graphics, normalize);
                    return sb.ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Ring counterpart of the path array helper: WriteRings closes every ring, and an element
        /// that is not a Polygon throws on the cast.
        /// </summary>
        public static string PolygonsToRingArrayJson(IEnumerable<Geometry.Geometry> polygons, bool normalize)
        {
            var sb = new StringBuilder();
            TextWriter sw = new StringWriter(sb);
            using (ArcGISJsonWriter jw = new ArcGISJsonWriter(sw))
            {
                jw.StartArray();
                foreach (Geometry.Geometry polygon in polygons)
                {
                    jw.StartObject();
                    jw.WriteRings((Polygon)(normalize ? Geometry.Geometry.NormalizeCentralMeridian(polygon) : polygon));
                    jw.EndObject();
                }
                jw.EndArray();
                return sb.ToString();
            }
        }

        public static string PolygonsToRingArrayJson(IEnumerable<Graphic> graphics, bool normalize, out GeometryType geomType)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            // Same first-graphic check as the polyline version, returning an empty string unless
            // the first geometry is a Polygon.
            var grEnum = graphics.GetEnumerator();
            grEnum.MoveNext();
            geomType = ToGeometryType(grEnum.Current.Geometry);
            grEnum.Dispose();
            if (geomType == GeometryType.Polygon)
            {
                using (var jw = new ArcGISJsonWriter(sw))
                {
                    jw.WritePolygonArray(graphics, normalize);
                    return sb.ToString();
                }
            }
            return string.Empty;
        }

        public static string PointsToJson(MapPoint[] points, bool includeSpatialReference, bool normalize)
        {
            // The typed array reaches the IEnumerable<Geometry> parameter through IEnumerable
            // covariance.
            return GeometryArrayToJson(points, GeometryType.Point, includeSpatialReference, normalize);
        }

        public static string PolylinesToJson(Polyline[] polylines, bool includeSpatialReference, bool normalize)
        {
            return GeometryArrayToJson(polylines, GeometryType.Polyline, includeSpatialReference, normalize);
        }

        public static string PolygonsToJson(Polygon[] polygons, bool includeSpatialReference, bool normalize)
        {
            return GeometryArrayToJson(polygons, GeometryType.Polygon, includeSpatialReference, normalize);
        }

        /// <summary>
        /// Produces {"geometryType": "&lt;type&gt;", "geometries": [ ... ]}; for MultiPoint or
        /// Envelope the geometries array is empty because WriteGeometryArrayProperty handles only
        /// three types.
        /// </summary>
        public static string GeometryArrayToJson(IEnumerable<Geometry.Geometry> geometries, GeometryType geomType, bool includeSpatialReference, bool normalize)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            using (var jw = new ArcGISJsonWriter(sw))
            {
                jw.StartObject();
                jw.WriteProperty("geometryType", ToEsriGeometryType(geomType));
                jw.AppendGeometryArrayProperty("geometries", geometries, geomType, includeSpatialReference, normalize);
                jw.EndObject();
                return sb.ToString();
            }
        }

        public static string GeometryToJson(Geometry.Geometry geometry)
        {
            return GeometryToJson(geometry, false);
        }

        public static string GeometryToJson(Geometry.Geometry geometry, bool includeGeometryType)
        {
            return GeometryToJson(geometry, includeGeometryType, true);
        }

        /// <summary>
        /// Each type is serialized on its own first; with includeGeometryType the finished JSON is
        /// embedded raw through WriteJsonValue under "geometry", giving {"geometryType": "...",
        /// "geometry": {...}}. A null or unsupported geometry throws before anything is written.
        /// </summary>
        public static string GeometryToJson(Geometry.Geometry geometry, bool includeGeometryType, bool includeSpatialReference)
        {
            string json = null;
            if (geometry is MapPoint)
            {
                json = PointToJson((MapPoint)geometry, includeSpatialReference);
            }
            else if (geometry is MultiPoint)
            {
                // The multipoint path takes no spatial-reference flag, so a non-null spatial
                // reference is written even when includeSpatialReference is false.
                json = MultipointToJson((MultiPoint)geometry);
            }
            else if (geometry is Polyline)
            {
                json = PolylineToJson((Polyline)geometry, includeSpatialReference);
            }
            else if (geometry is Polygon)
            {
                json = PolygonToJson((Polygon)geometry, includeSpatialReference);
            }
            else if (geometry is Envelope)
            {
                json = EnvelopeToJson((Envelope)geometry, includeSpatialReference);
            }
            else
            {
                throw new ArgumentException(Properties.Resources.Generic_GeometryTypeNotSupported);
            }

            if (includeGeometryType)
            {
                var sb = new StringBuilder();
                var sw = new StringWriter(sb);
                using (var writer = new ArcGISJsonWriter(sw))
                {
                    writer.StartObject();
                    writer.WriteProperty("geometryType", ToEsriGeometryType(geometry));
                    writer.StartProperty("geometry");
                    writer.WriteJsonValue(json);
                    writer.EndObject();
                    return sb.ToString();
                }
            }
            return json;
        }

        public static string PointToJson(MapPoint point)
        {
            return PointToJson(point, true);
        }

        /// <summary>
        /// z and m are omitted when NaN and never written as null, unlike the flag-driven
        /// WritePointProperty; the spatial reference comes last.
        /// </summary>
        public static string PointToJson(MapPoint point, bool includeSpatialReference)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            using (var jw = new ArcGISJsonWriter(sw))
            {
                jw.StartObject();
                jw.WriteProperty("x", point.X);
                jw.WriteProperty("y", point.Y);
                if (!double.IsNaN(point.Z))
                {
                    jw.WriteProperty("z", point.Z);
                }
                if (!double.IsNaN(point.M))
                {
                    jw.WriteProperty("m", point.M);
                }
                if (includeSpatialReference && point.SpatialReference != null)
                {
                    jw.WriteSpatialReferenceProperty("spatialReference", point.SpatialReference);
                }
                jw.EndObject();
                return sb.ToString();
            }
        }

        public static string MultipointToJson(MultiPoint multipoint)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            using (var jw = new ArcGISJsonWriter(sw))
            {
                // Passes false for both flags, so Z and M slots appear only when some point
                // carries a real value.
                jw.WriteMultiPointProperty(null, multipoint, false, false);
                return sb.ToString();
            }
        }

        public static string PolylineToJson(Polyline polyline)
        {
            return PolylineToJson(polyline, true);
        }

        public static string PolylineToJson(Polyline polyline, bool includeSpatialReference)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            using (var jw = new ArcGISJsonWriter(sw))
            {
                jw.WritePolylineProperty(null, polyline, includeSpatialReference);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Rings are closed on output by WriteRings even when a stored ring is open.
        /// </summary>
        internal static string PolygonToJson(Polygon polygon, bool includeSpatialReference)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            using (var jw = new ArcGISJsonWriter(sw))
            {
                jw.WritePolygonProperty(null, polygon, includeSpatialReference);
            }
            return sb.ToString();
        }

        public static string EnvelopeToJson(Envelope extent)
        {
            return EnvelopeToJson(extent, true);
        }

        /// <summary>
        /// XY bounds are always written; Z and M bounds only when not NaN, because both include
        /// flags are false.
        /// </summary>
        public static string EnvelopeToJson(Envelope extent, bool includeSpatialReference)
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            using (var jw = new ArcGISJsonWriter(sw))
            {
                jw.WriteExtentProperty(null, extent, false, false, includeSpatialReference);
                return sb.ToString();
            }
        }

        public static string GraphicsToFeatureServiceJson(IEnumerable<Graphic> graphics, bool normalize)
        {
            // Writes every attribute with the dirty filter off, no symbol, and no forced Z or M
            // slots.
            return GraphicsToFeatureServiceJson(graphics, normalize, false);
        }

        /// <summary>
        /// Converts a list of graphics to feature server specific JSON for sending to ApplyEdits
        /// </summary>
        /// <param name="graphics">Graphics to convert to JSON</param>
        /// <param name="normalize">True to normalize centered meridians </param>
        /// <param name="onlyDirty">True to only return dirty attributes, false otherwise</param>
        /// <param name="includeSymbol">Includes a graphics symbol if it exists</param>
        /// <param name="includeZ">True to include Z attribute</param>
        /// <param name="includeM">True to include M attribute</param>
        /// <param name="fields">Names of the attributes to write; taken from the graphic's feature layer when null</param>
        /// <returns>JSON for feature server specific methods such as applyEdits </returns>
        internal static string GraphicsToFeatureServiceJson(IEnumerable<Graphic> graphics, bool normalize, bool onlyDirty, bool includeSymbol = false, bool includeZ = false, bool includeM = false, List<string> fields = null)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            // In onlyDirty mode this is reassigned for each graphic and holds the names of changed
            // attributes, with a special key standing for the geometry.
            Dictionary<string, object> dirtyList = null;
            using (ArcGISJsonWriter jw = new ArcGISJsonWriter(sw))
            {
                jw.StartArray();
                // objectIdField and fields live outside the loop, so once the first graphic's
                // feature layer supplies them they are reused for every later graphic.
                string objectIdField = null;
                foreach (Graphic graphic in graphics)
                {
                    if (graphic == null)
                        continue;
                    if (onlyDirty)
                    {
                        dirtyList = graphic.GetValue(FeatureLayer.IsDirtyProperty) as Dictionary<string, object>;
                    }
                    jw.StartObject();
                    Geometry.Geometry normalizedGeometry = null;
                    // The geometry is written when not filtering, or when the dirty dictionary
                    // contains the geometry key; otherwise the feature object has no "geometry"
                    // property.
                    if (!onlyDirty || dirtyList.ContainsKey(" _ESRIGEOMETRY "))
                    {
                        normalizedGeometry = graphic.Geometry;
                        if (normalize)
                        {
                            normalizedGeometry = Geometry.Geometry.NormalizeCentralMeridian(graphic.Geometry);
                        }
                        jw.WriteGeometry("geometry", normalizedGeometry, false, includeZ, includeM);
                    }
                    // An empty Attributes dictionary leaves the "attributes" key out entirely.
                    if (graphic.Attributes.Count > 0)
                    {
                        // The layer is read only when no field list is known yet and the current
                        // thread owns the graphic's Dispatcher; otherwise fields stays null and
                        // WriteAttributes writes every attribute as a string.
                        if (fields == null && graphic.Dispatcher.CheckAccess())
                        {
                            var featureLayer = graphic.Layer as FeatureLayer;
                            if (featureLayer != null && featureLayer.LayerInfo != null && featureLayer.LayerInfo.Fields != null)
                            {
                                fields = featureLayer.LayerInfo.Fields.Select(a => a.Name).ToList();
                                objectIdField = featureLayer.LayerInfo.ObjectIdField;
                            }
                        }
                        // An explicitly empty field list, or an empty field collection from the
                        // layer, suppresses the attributes property.
                        if (fields == null || fields.Count > 0)
                        {
                            jw.StartProperty("attributes");
                            WriteAttributes(jw, graphic.Attributes, onlyDirty, dirtyList, fields, objectIdField);
                        }
                    }

                    //Include symbol if required and it exists
                    if (includeSymbol)
                    {
                        // Only symbols implementing IJsonSerializable are serialized; their JSON
                        // is embedded raw, and a null or empty result leaves "symbol" out.
                        var symboljson = graphic.Symbol is IJsonSerializable ? ((IJsonSerializable)graphic.Symbol).ToJson() : null;
                        if (!string.IsNullOrEmpty(symboljson))
                        {
                            jw.StartProperty("symbol");
                            jw.WriteJsonValue(symboljson);
                        }
                    }

                    jw.EndObject();
                }
                jw.EndArray();
                return sb.ToString();
            }
        }

        /// <summary>
        /// Writes one filtered attribute object. A key is dropped when a field list exists and
        /// lacks it, or when onlyDirty is set and the key is neither the object-id field nor in
        /// dirtyList, so the object id survives the dirty filter.
        /// </summary>
        public static void WriteAttributes(ArcGISJsonWriter jw, IDictionary<string, object> attributes, bool onlyDirty, Dictionary<string, object> dirtyList, List<string> fields, string objectIdField)
        {
            jw.StartObject();
            foreach (var pair in attributes)
            {
                if (fields != null && !fields.Contains(pair.Key))
                    continue;
                if (onlyDirty && pair.Key != objectIdField && !dirtyList.ContainsKey(pair.Key))
                    continue;
                if (fields == null)
                {
                    // Without a field list every value is formatted as an invariant-culture
                    // string, so 3.5 becomes "3.5" regardless of locale, and null stays null.
                    jw.WriteProperty(pair.Key, pair.Value != null ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", pair.Value) : null);
                }
                else if (pair.Value is DateTime)
                {
                    // With a field list, a DateTime is converted to UTC and written as whole
                    // milliseconds since MapService.Epoch; example: 1.5 seconds after the epoch
                    // gives 1500, and 0.6 ms rounds to 1.
                    jw.WriteProperty(pair.Key, (long)Math.Round((((DateTime)pair.Value).ToUniversalTime() - ESRI.ArcGIS.Client.Services.MapService.Epoch).TotalMilliseconds), false);
                }
                else
                {
                    // Other values keep their own type instead of being formatted as strings.
                    jw.WriteProperty(pair.Key, pair.Value, false);
                }
            }
            jw.EndObject();
        }

        public static object[] BrushToJsonColor(System.Windows.Media.Brush brush)
        {
            // Only a SolidColorBrush has a single colour to report; any other brush gives null.
            return (brush is SolidColorBrush) ? ColorToJsonColor(((SolidColorBrush)brush).Color) : null;
        }

        public static object[] ColorToJsonColor(System.Windows.Media.Color color)
        {
            // Order is red, green, blue, alpha, each a byte from 0 to 255; example: opaque red
            // gives [255, 0, 0, 255].
            return new object[] { color.R, color.G, color.B, color.A };
        }

        public static double FromPixelsToPoints(double pixels)
        {
            // Converts at 96 pixels and 72 points per inch; example: 12 pixels gives 12 / 96 * 72
            // = 9 points.
            return pixels / 96.0 * 72.0;
        }

        public static string StyleToJsonEsriStyle(Symbols.SimpleLineSymbol.LineStyle style)
        {
            // A style with no case here maps to null.
            switch (style)
            {
                case Symbols.SimpleLineSymbol.LineStyle.Dash:
                    return "esriSLSDash";
                case Symbols.SimpleLineSymbol.LineStyle.DashDot:
                    return "esriSLSDashDot";
                case Symbols.SimpleLineSymbol.LineStyle.DashDotDot:
                    return "esriSLSDashDotDot";
                case Symbols.SimpleLineSymbol.LineStyle.Dot:
                    return "esriSLSDot";
                case Symbols.SimpleLineSymbol.LineStyle.Null:
                    return "esriSLSNull";
                case Symbols.SimpleLineSymbol.LineStyle.Solid:
                    return "esriSLSSolid";
            }
            return null;
        }

        public static string GetSpatialReference(IEnumerable<Graphic> graphics)
        {
            // Every graphic with a geometry must carry a spatial reference equal to the first one
            // found, else an exception is thrown; graphics with a null geometry are ignored, and
            // if none has a geometry an ArgumentException is thrown.
            ESRI.ArcGIS.Client.Geometry.SpatialReference spatialReference = null;

            foreach (ESRI.ArcGIS.Client.Graphic g in graphics)
            {
                if (g.Geometry != null)
                {
                    if (g.Geometry.SpatialReference == null)
                    {
                        throw new ArgumentNullException("Geometry.SpatialReference", ESRI.ArcGIS.Client.Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
                    }
                    if (spatialReference == null)
                    {
                        spatialReference = g.Geometry.SpatialReference;
                    }
                    else if (!spatialReference.Equals(g.Geometry.SpatialReference))
                    {
                        throw new ArgumentException(ESRI.ArcGIS.Client.Properties.Resources.Generic_MixSpatialReferenceNotSupported, "Graphics");
                    }
                }
            }
            if (spatialReference == null)
            {
                throw new ArgumentException(ESRI.ArcGIS.Client.Properties.Resources.Generic_RequiredParameterIsNullOrEmpty, "Graphics");
            }

            // A positive WKID with no vertical WKID is returned as its bare number, e.g. WKID 1234
            // gives "1234"; otherwise, such as for a WKT-only or vertical reference, the string
            // from ToJson is returned.
            return (spatialReference.WKID > 0 && spatialReference.VcsWKID < 1) ? spatialReference.WKID.ToString() : spatialReference.ToJson();
        }
    }
}
