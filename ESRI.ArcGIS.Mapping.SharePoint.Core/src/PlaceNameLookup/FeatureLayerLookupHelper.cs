using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Mapping.PlaceNameLookup
{
    /// <summary>
    /// Finds places in a feature layer by the values of some of its fields: each item becomes one
    /// query, "field1 = 'value1' AND field2 = 2", with the geometry in WGS 84.
    /// </summary>
    public class FeatureLayerLookupHelper
    {
        private static readonly string[] numericFieldTypes = { "esriFieldTypeOID", "esriFieldTypeSmallInteger", "esriFieldTypeInteger", "esriFieldTypeSingle", "esriFieldTypeDouble" };
        private readonly string url;
        private readonly IDictionary<string, string> fieldTypes;
        private readonly string[] fields;
        private readonly string[] outFields;

        /// <summary>
        /// fieldTypes gives the type name of a lookup field ("esriFieldTypeString", ...); fields
        /// without one are compared as text. Without outFields all fields are returned.
        /// </summary>
        public FeatureLayerLookupHelper(string url, IDictionary<string, string> fieldTypes, string[] fields, string[] outFields)
        {
            this.url = url;
            this.fieldTypes = fieldTypes ?? new Dictionary<string, string>();
            this.fields = fields;
            this.outFields = outFields;
        }

        /// <summary>
        /// Calls back once per item with its first match, or null when nothing matched. A service
        /// error (an invalid token too) is thrown.
        /// </summary>
        public void DoLookup(IEnumerable<LookupItem> items, string token, Action<Graphic> callback)
        {
            foreach (LookupItem item in items)
            {
                callback(Find(item, token).Features.FirstOrDefault());
            }
        }

        protected FeatureSet Find(LookupItem item, string token)
        {
            Query query = new Query
            {
                Where = string.Join(" AND ", fields.Select(field => field + " = " + ToLiteral(field, item.LookupValues[field]))),
                ReturnGeometry = true,
                OutSpatialReference = new SpatialReference(4326)
            };
            query.OutFields.AddRange(outFields ?? new[] { "*" });
            return new QueryTask(url) { Token = token }.Execute(query);
        }

        /// <summary>
        /// Text is quoted with its quotes doubled; a number field takes the value as a number, or
        /// NULL when it is none.
        /// </summary>
        private string ToLiteral(string field, object value)
        {
            string text = Convert.ToString(value, CultureInfo.CurrentCulture);
            string type;
            if (!fieldTypes.TryGetValue(field, out type) || !numericFieldTypes.Contains(type))
                return "'" + text.Replace("'", "''") + "'";
            double number;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number) ? number.ToString("R", CultureInfo.InvariantCulture) : "NULL";
        }
    }
}
