/*
 * Checks the JSON pieces that the client uses to build requests and read replies: JsonWriter's
 * separators, nesting and escaping, JavaScriptSerializer's result types and size limit,
 * ArcGISJsonWriter and ArcGISJsonReader round trips for each geometry kind shown, and the layer
 * time options inside a dynamic-layer image URL. Writer output is compared as exact strings, so
 * any change in spacing, number format or property order fails these tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    public class JsonTests
    {
        [Fact]
        public void WriterSeparatesAndNestsAsTheGeometryWriterCallsIt()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes 1.5 as 1,5, so the expected 1.5 proves numbers are written
            // independently of culture; the finally block puts the thread's culture back for later
            // tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The call order of WriteExtentProperty, WriteSpatialReferenceProperty and WritePaths.
                var text = new StringWriter();
                using (var jw = new JsonWriter(text))
                {
                    jw.StartObject();
                    jw.WriteProperty("xmin", 1.5);
                    // A null value with false still writes the property as zmin:null rather than
                    // dropping it.
                    jw.AppendProperty("zmin", null, false);
                    jw.WriteProperty("hasZ", true);
                    jw.StartProperty("spatialReference");
                    jw.StartObject();
                    jw.WriteProperty("wkid", 4326);
                    jw.EndObject();
                    jw.StartProperty("paths");
                    jw.StartArray();
                    jw.StartArray();
                    // Whole doubles drop their fraction, so 1.0 comes out as 1, while -2.25 keeps
                    // its digits.
                    jw.StartArray(); jw.WriteValue(1.0); jw.WriteValue(-2.25); jw.EndArray();
                    jw.StartArray(); jw.WriteValue(3.0); jw.WriteValue(null); jw.EndArray();
                    jw.EndArray();
                    jw.EndArray();
                    // WriteJsonValue inserts its text as it stands, so the symbol object appears
                    // unquoted after the property name.
                    jw.StartAppendProperty("symbol");
                    jw.WriteJsonValue("{\"type\":\"esriSLS\"}");
                    jw.EndObject();
                    Assert.Equal("{\"xmin\":1.5,\"zmin\":null,\"hasZ\":true,\"spatialReference\":{\"wkid\":4326},"
                        + "\"paths\":[[[1,-2.25],[3,null]]],\"symbol\":{\"type\":\"esriSLS\"}}", text.ToString());
                }

                // Points for the geometry service: bare values with no enclosing array.
                var points = new StringWriter();
                var pw = new JsonWriter(points);
                // With no array or object open, values are separated by commas alone, and the
                // writer's own ToString gives what it wrote to the StringWriter.
                pw.WriteValue(0.5); pw.WriteValue(2.0); pw.WriteValue(3.0); pw.WriteValue(4.0);
                Assert.Equal("0.5,2,3,4", pw.ToString());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void WrittenStringsReadBackUnchanged()
        {
            // The value covers each kind of character that must be escaped to survive a parse:
            // quote, backslash, CR, LF, tab and the control character U+0001.
            const string value = "He said \"hi\" in C:\\data\r\n\tend\u0001";
            var text = new StringWriter();
            using (var jw = new JsonWriter(text))
            {
                jw.StartObject();
                jw.WriteProperty("label", value);
                // The attribute writer passes false for values of every type.
                jw.WriteProperty("attribute", value, false);
                jw.EndObject();
            }

            var read = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text.ToString());
            Assert.Equal(value, read["label"]);
            Assert.Equal(value, read["attribute"]);
            // Unescaped from C#, the expected text is a\"b\\c: each quote and each backslash gets
            // one backslash before it.
            Assert.Equal("a\\\"b\\\\c", JsonWriter.EncodeString("a\"b\\c"));
        }

        [Fact]
        public void SerializerReadsDictionariesArraysAndInts()
        {
            var json = new JavaScriptSerializer().DeserializeObject("{\"count\":3,\"features\":[{\"attributes\":{\"x\":1.5}}]}");

            // Objects come back as Dictionary<string, object>, arrays as object[] and whole
            // numbers as int; the double is compared through Convert because only its value, not
            // its boxed type, is checked.
            var result = Assert.IsType<Dictionary<string, object>>(json);
            Assert.IsType<int>(result["count"]);
            var features = Assert.IsType<object[]>(result["features"]);
            var attributes = Assert.IsType<Dictionary<string, object>>(((Dictionary<string, object>)features[0])["attributes"]);
            Assert.Equal(1.5, Convert.ToDouble(attributes["x"], CultureInfo.InvariantCulture));

            // Query results are often longer than System.Web's default limit of 2 MB.
            var large = new JavaScriptSerializer().DeserializeObject("[" + new string(' ', 3 * 1024 * 1024) + "1]");
            // Three megabytes of spaces before the 1 still parse to a one-element array, so this
            // serializer reads input past that 2 MB limit.
            Assert.Equal(new object[] { 1 }, large);
        }

        [Fact]
        public void GeometryJsonReadsBackAsWritten()
        {
            var wgs84 = new SpatialReference(4326);
            var polyline = new Polyline { SpatialReference = wgs84 };
            polyline.Paths.Add(new PointCollection { new MapPoint(0, 0), new MapPoint(1.5, -2) });
            var polygon = new Polygon { SpatialReference = new SpatialReference("PROJCS[\"x\"]") };
            polygon.Rings.Add(new PointCollection { new MapPoint(0, 0), new MapPoint(0, 1), new MapPoint(1, 1), new MapPoint(0, 0) });
            // There is one of each geometry type: the point has a z and a NaN m, and the polygon's
            // spatial reference is WKT rather than a wkid, so both kinds of reference are carried
            // through.
            var shapes = new Geometry[]
            {
                new MapPoint(1.5, -2, 7, double.NaN, wgs84),
                new MultiPoint(new PointCollection { new MapPoint(1, 2), new MapPoint(3, 4) }, wgs84),
                polyline,
                polygon,
                new Envelope(1, 2, 3, 4) { SpatialReference = wgs84 },
            };
            foreach (Geometry shape in shapes)
            {
                string json = ArcGISJsonWriter.GeometryToJson(shape, true);
                Geometry read = ArcGISJsonReader.JsonToGeometry((IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json), null);
                Assert.IsType(shape.GetType(), read);
                Assert.Equal(shape.SpatialReference, read.SpatialReference);
                // Writing the read geometry again must give the same text, so anything the reader
                // drops or changes, such as the z or the WKT, shows up here.
                Assert.Equal(json, ArcGISJsonWriter.GeometryToJson(read, true));
            }
            // Without the second argument the point's z of 7 is still written, and the NaN m
            // appears nowhere.
            Assert.Equal("{\"x\":1.5,\"y\":-2,\"z\":7,\"spatialReference\":{\"wkid\":4326}}", ArcGISJsonWriter.GeometryToJson(shapes[0]));
        }

        [Fact]
        public void DynamicLayersCarryTheLayerTimeOptions()
        {
            var service = new MapService("http://localhost/arcgis/rest/services/Sample/MapServer");
            var infos = new DynamicLayerInfoCollection { new DynamicLayerInfo { ID = 3, DefaultVisibility = true } };
            var times = new LayerTimeOptionCollection { new TimeOption { LayerId = "3", UseTime = false } };
            string url = service.GetImageUrl(new Envelope(0, 0, 1, 1), 10, 10, null, "png", false, null, null, 10, times, null, infos, true);
            // The URL is percent-encoded, so it is unescaped before looking for layer 3's useTime
            // of false in the JSON it carries.
            Assert.Contains("\"layerTimeOptions\":{\"useTime\":false", Uri.UnescapeDataString(url));
        }
    }
}
