/*
 * Turns the JSON returned by a relationship query endpoint into a RelationshipResult: a field list
 * plus, for each source object id, the related features as graphics. deserializeJSON reads the
 * top-level geometryType and spatial reference once and applies them to the geometry of every
 * related feature. It also passes the parsed fields to the attribute type correction for each
 * feature. GetGeometryType maps the service's geometry type names to GeometryType and throws on a
 * missing or unknown name.
 */
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Graphics;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;
using System;

namespace ESRI.ArcGIS.Client.Tasks
{
    public class RelationshipResult
    {
        /// <summary>
        /// Null when the response has no "fields" key; otherwise holds the fields in response
        /// order.
        /// </summary>
        public IEnumerable<Field> Fields { get; private set; }
        /// <summary>
        /// Keyed by the object id of each related record group; null when the response has no
        /// "relatedRecordGroups" key.
        /// </summary>
        public IDictionary<int, IEnumerable<Graphic>> RelatedRecordsGroup { get; private set; }

        /// <summary>
        /// Takes raw JSON string result from a relationship REST end point and converts to RelationshipResult object
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        internal static RelationshipResult deserializeJSON(string json)
        {
            RelationshipResult result = new RelationshipResult();
            JavaScriptSerializer ser = new JavaScriptSerializer();
            var dict = ser.DeserializeObject(json) as Dictionary<string, object>;

            //Get the geometryType
            string geometryType = null;
            // The type is kept as a string and converted by GetGeometryType only when a feature
            // carries geometry, so attribute-only records without a geometryType still parse.
            if (dict.ContainsKey("geometryType"))
                geometryType = dict["geometryType"].ToString();

            //Get the spatialReference
            SpatialReference sr = null;
            if (dict.ContainsKey("spatialReference"))
            {
                var dictionary = dict["spatialReference"] as Dictionary<string, object>;
                // A wkid takes precedence over wkt; if wkid is present but not an integer, sr
                // stays null and wkt is not tried.
                if (dictionary.ContainsKey("wkid"))
                {
                    int wkid;
                    if (int.TryParse(dictionary["wkid"].ToString(), out wkid))
                        sr = new SpatialReference(wkid);
                }
                else if (dictionary.ContainsKey("wkt"))
                    sr = new SpatialReference(dictionary["wkt"].ToString());
            }

            //Get the fields
            if (dict.ContainsKey("fields"))
            {
                // Fields are parsed before the record groups so that result.Fields is available
                // when each feature's attributes are type-corrected below.
                var fields = dict["fields"] as System.Collections.IEnumerable;
                var fieldList = new List<Field>();
                foreach (Dictionary<string, object> d in fields)
                {
                    var field = Field.FromDictionary(d);
                    fieldList.Add(field);
                }
                result.Fields = fieldList;
            }

            //Get the relatedRecordGroup (this contains the feature results).
            if (dict.ContainsKey("relatedRecordGroups"))
            {
                System.Collections.IEnumerable groups = dict["relatedRecordGroups"] as System.Collections.IEnumerable;
                var relatedRecordsGroup = new Dictionary<int, IEnumerable<Graphic>>();

                foreach (Dictionary<string, object> group in groups)
                {
                    // Groups lacking either key are skipped rather than added as empty lists.
                    if (!group.ContainsKey("objectId") || !group.ContainsKey("relatedRecords")) continue;

                    //Parse objectId of this group
                    int objectId;
                    // The TryParse result is ignored, so an unparsable objectId yields 0; two
                    // groups ending up with the same id make Dictionary.Add throw.
                    int.TryParse(group["objectId"].ToString(), out objectId);

                    //Iterate through this group list of features (graphics)
                    var features = group["relatedRecords"] as System.Collections.IEnumerable;
                    var graphicList = new List<Graphic>();
                    foreach (Dictionary<string, object> feature in features)
                    {
                        var graphic = new Graphic();
                        if (feature.ContainsKey("geometry"))
                            graphic.Geometry = ArcGISJsonReader.GetGeometry(
                               feature["geometry"] as IDictionary<string, object>,
                               GetGeometryType(geometryType), sr);
                        if (feature.ContainsKey("attributes"))
                        {
                            graphic.Attributes = new ObservableDictionary(
                                feature["attributes"] as Dictionary<string, object>);
                            // Adjusts attribute values to match the declared field types; receives
                            // null when the response had no fields.
                            JavaScriptObjectDeserializer.CorrectDataTypes(graphic.Attributes, result.Fields);
                        }

                        graphicList.Add(graphic);
                    }
                    relatedRecordsGroup.Add(objectId, graphicList);
                }
                result.RelatedRecordsGroup = relatedRecordsGroup;
            }

            //Return the RelationshipResult object
            return result;
        }

        private static GeometryType GetGeometryType(string geometryType)
        {
            if (!string.IsNullOrEmpty(geometryType))
            {
                switch (geometryType)
                {
                    case "esriGeometryPoint":
                        return GeometryType.Point;
                    case "esriGeometryMultiPoint":
                        return GeometryType.MultiPoint;
                    case "esriGeometryPolyline":
                        return GeometryType.Polyline;
                    case "esriGeometryPolygon":
                        return GeometryType.Polygon;
                    case "esriGeometryEnvelope":
                        return GeometryType.Envelope;
                }
                // Reached for any non-empty name not matched above, such as an unrecognised
                // geometry type string.
                throw new ArgumentException(Properties.Resources.JSON_UnknownGeometryType);
            }
            else
                throw new ArgumentNullException("GeometryType",
                  Properties.Resources.JsonDeserialization_MissingProperty);
        }
    }
}
