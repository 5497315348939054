using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.FeatureService;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Represents field information for layers that are part of a service exposed through the ArcGIS REST API.
    /// </summary>
    /// <seealso cref="ESRI.ArcGIS.Client.Tasks.LayerTask"/>
    public sealed class Field
    {
        /// <summary>
        /// Prefix that service field types carry, as in "esriFieldTypeInteger"; it is stripped on
        /// reading and added again by ToJson.
        /// </summary>
        private const string esriFieldType = "esriFieldType";
  
		/// <summary>
        /// Initializes a new instance of the <see cref="Field"/> class.
        /// </summary>
        public Field() { this.Type = FieldType.Unknown; }
		
		/// <summary>
        /// Initializes a new instance of the <see cref="Field"/> class.
		/// </summary>
        /// <param name="name">Contains the name of the attribute.</param>
        /// <param name="type">Contains the field type. For the list of possible values, see
        /// <see cref="ESRI.ArcGIS.Client.Field.FieldType"/>.
        /// </param>
        /// <param name="alias">Contains the alias name of the field. This property is useful when the name
        /// of the field is unclear.</param>
        /// <param name="domain">Contains the domain values of the field. This property contains a reference to
        /// one of the following types:
        /// <list type="bullet">
        ///    <item><description><see cref="ESRI.ArcGIS.Client.FeatureService.RangeDomain"/> - numeric fields</description></item>
        ///    <item><description><see cref="ESRI.ArcGIS.Client.FeatureService.CodedValueDomain"/> - text fields</description></item>
        ///    <item><description><see cref="ESRI.ArcGIS.Client.FeatureService.InheritedDomain"/> - fields in feature layers
        /// participating in geodatabase topology</description></item>
        /// </list>
        /// </param>
        /// <param name="editable">Indicates whether a value in this field can be edited.</param>
        /// <param name="nullable">Indicates whether this field allows null values.</param>
        /// <param name="length">Contains the length of the field.</param>
        public Field(
            string name,
            FieldType type,
            string alias,
            Domain domain,
            bool editable,
            bool nullable,
            int length)
        {
            this.Name = name;
            this.Type = type;
            this.Alias = alias;
            this.Domain = domain;
            this.Editable = editable;
            this.Nullable = nullable;
            this.Length = length;
        }

    	/// <summary>
        /// Gets the name of the attribute.
    	/// </summary>
    	public string Name { get; private set; }

        /// <summary>
        /// Contains the name of the attribute.
        /// </summary>
        /// <exclude/>
        public string FieldName
        {
            get { return Name; }
            set { Name = value; }
        }
        
        /// <summary>
        /// Gets the field type. For the list of possible values, see
        /// <see cref="ESRI.ArcGIS.Client.Field.FieldType"/>.
        /// </summary>
        public FieldType Type { get; set; }

        /// <summary>
        /// Gets the alias name of the field. This property is useful when the name
        /// of the field is unclear.
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// Gets the domain values of the field. This property contains a reference to
        /// one of the following types:
        /// <list type="bullet">
        ///    <item><description><see cref="ESRI.ArcGIS.Client.FeatureService.RangeDomain"/> - numeric fields</description></item>
        ///    <item><description><see cref="ESRI.ArcGIS.Client.FeatureService.CodedValueDomain"/> - text fields</description></item>
        ///    <item><description><see cref="ESRI.ArcGIS.Client.FeatureService.InheritedDomain"/> - fields in feature layers
        /// participating in geodatabase topology</description></item>
        /// </list>
        /// </summary>
        public Domain Domain { get; set; }

        /// <summary>
        /// Gets a value that indicates whether a value in this field can be edited.
        /// </summary>
		public bool Editable { get; set; }
		
        /// <summary>
        /// Gets a value that indicates whether this field allows null values.
        /// </summary>
        public bool Nullable { get; set; }

        /// <summary>
        /// Gets the length of the field.
        /// </summary>
        public int Length { get; set; }

        /// <exclude/>
        internal static Field FromDictionary(IDictionary<string, object> dictionary)
        {
            Field f = null;
            if (dictionary != null)
            {
                // Every key is optional; keys that are absent leave the Field defaults, and the
                // type starts as Unknown.
                f = new Field();
                if(dictionary.ContainsKey("name"))
                {
                    f.Name = dictionary["name"] as string;
                }
                if (dictionary.ContainsKey("type"))
                {
                    string t = dictionary["type"] as string;
                    if (!string.IsNullOrEmpty(t))
                    {
                        try
                        {
                            // Names with the prefix are parsed case-insensitively against
                            // FieldType; any other text is treated as a .NET or SQL Server type
                            // name.
                            if (t.StartsWith(esriFieldType))
                            {
                                t = t.Substring(esriFieldType.Length);
                                f.Type = (FieldType)Enum.Parse(typeof(FieldType), t, true);
                            }
                            else
                            {
                                f.Type = TypeToFieldType(t);
                            }
                        }
                        catch { }
                    }
                }
                
                if (dictionary.ContainsKey("alias"))
                    f.Alias = dictionary["alias"] as string;
                // Runs after the type is read because the domain is parsed according to the field
                // type.
                if (dictionary.ContainsKey("domain"))
                    f.Domain = Domain.FromDictionary(dictionary["domain"] as IDictionary<string, object>, f.Type);
                // Only a boxed int or bool is taken; a value of any other numeric type leaves the
                // default.
                if (dictionary.ContainsKey("length") && dictionary["length"] is int)
                    f.Length = (int)dictionary["length"];
                if (dictionary.ContainsKey("editable") && dictionary["editable"] is bool)
                    f.Editable = (bool)dictionary["editable"];
                // When the key is missing or not a bool, the field counts as nullable.
                if (dictionary.ContainsKey("nullable") && dictionary["nullable"] is bool)
                    f.Nullable = (bool)dictionary["nullable"];
                else
                    f.Nullable = true;
            }
            return f;
        }

        /// <exclude/>
        internal static FieldType TypeToFieldType(string type)
        {
            // Names that are not matched, including nullable forms, map to Unknown rather than
            // throwing.
            switch(type)
            {
                case "System.Byte[]":
                    return FieldType.Blob;

                case "System.DateTime":
                    return FieldType.Date;

                case "System.Double":
                    return FieldType.Double;

                case "System.Int32":
                    return FieldType.Integer;

                case "System.Single":
                    return FieldType.Single;

                case "System.Int16":
                    return FieldType.SmallInteger;

                case "System.String":
                    return FieldType.String;

                case "Microsoft.SqlServer.Types.SqlGeometry":
                case "Microsoft.SqlServer.Types.SqlGeography":
                    return FieldType.Geometry;

                default:
                    return FieldType.Unknown;
            }
        }

        /// <exclude/>
        internal static Field FromList(List<Field> list, string name)
        {
            // Matching is case-sensitive and the first field with the name wins; a null list
            // throws.
            foreach (Field field in list)
            {
                if (field.Name == name)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// A coded domain gives its first key; a range domain gives its minimum when the generic
        /// type fits the field type. With no domain a numeric or date field gets its CLR default
        /// and a string gets an empty string. Every other case returns null.
        /// </summary>
        internal static object GetDefaultValue(Domain domain, FieldType fieldType)
        {
            if (domain != null)
            {
                if (domain is CodedValueDomain)
                {
                    CodedValueDomain cdomain = domain as CodedValueDomain;
                    // An empty coded-value list gives no default, and the method returns null.
                    if (cdomain != null && cdomain.CodedValues != null && cdomain.CodedValues.Count > 0)
                    {
                        // Returns the first key the collection enumerates, so the default follows
                        // the collection's order.
                        foreach (object value in cdomain.CodedValues.Keys)
                            return value;
                    }
                }
                else
                {
                    switch (fieldType)
                    {
                        case FieldType.Date:
                            // A range domain whose generic type does not fit the field type, such
                            // as a RangeDomain<int> on a Double field, yields null.
                            RangeDomain<DateTime> dtdomain = domain as RangeDomain<DateTime>;
                            if (dtdomain != null)
                                return dtdomain.MinimumValue;
                            break;

                        case FieldType.Double:
                            RangeDomain<double> ddomain = domain as RangeDomain<double>;
                            if (ddomain != null)
                                return ddomain.MinimumValue;
                            break;

                        case FieldType.Integer:
                            RangeDomain<int> idomain = domain as RangeDomain<int>;
                            if (idomain != null)
                                return idomain.MinimumValue;
                            break;

                        case FieldType.Single:
                            RangeDomain<float> fdomain = domain as RangeDomain<float>;
                            if (fdomain != null)
                                return fdomain.MinimumValue;
                            break;

                        case FieldType.SmallInteger:
                            RangeDomain<short> sdomain = domain as RangeDomain<short>;
                            if (sdomain != null)
                                return sdomain.MinimumValue;
                            break;
                    }
                }
            }
            else
            {
                switch (fieldType)
                {
                    case FieldType.Double:
                        return default(double);

                    case FieldType.Single:
                        return default(float);

                    case FieldType.Integer:
                        return default(int);

                    case FieldType.SmallInteger:
                        return default(short);

                    case FieldType.Date:
                        return default(DateTime);

                    case FieldType.String:
                        return string.Empty;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the JSON representation of this field object.
        /// </summary>
        public string ToJson()
        {
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            using (var jw = new JsonWriter(sw))
            {
                jw.StartObject();
                jw.WriteProperty("name", Name);
                // The type is written back with the prefix, for example "esriFieldTypeDouble",
                // which FromDictionary can parse again.
                jw.AppendProperty("type", string.Format("{0}{1}", esriFieldType, Type), true);
                jw.AppendProperty("alias", Alias, true);
                string djson = Domain != null ? Domain.ToJson() : null;
                // The domain is left out when it is null or serializes to an empty string.
                if (!string.IsNullOrEmpty(djson))
                {
                    jw.StartAppendProperty("domain");
                    // The domain JSON is written as is, without being quoted as a string.
                    jw.WriteJsonValue(djson);
                }
                jw.AppendProperty("editable", Editable, true);
                jw.AppendProperty("nullable", Nullable, true);
                jw.AppendProperty("length", Length, true);

                jw.EndObject();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Specifies the data type of a field. 
        /// </summary>
        public enum FieldType
        {
            /// <summary> 
            ///  Integer values. These can be between -2,147,483,648 and 2,147,483,647.
            /// </summary>
            Integer,

            /// <summary>
            /// Short integer values. These can be between -32,768 and 32,767.
            ///  </summary>
            SmallInteger,

            /// <summary>
            /// Double-precision floating point values. These can be between  -4.9E-324 and
            /// 1.79E308. Precision is 15 digits.
            /// </summary>
            Double,

            /// <summary>
            /// Single-precision floating point values. These can be between -1.5E45 and 3.4E38.
            /// Precision is 7 digits. 
            /// </summary>
            Single,

            /// <summary>
            /// Text (string) values. String length is determined by the length property.
            /// </summary>
            String,

            /// <summary>
            /// Date/time values, stored as double-precision values in which the whole number portion
            /// is equal to the number of days since midnight on 12/30/1899 and the fractional portion
            /// is equal to fraction of the 24 hour day that has elapsed.
            /// </summary>
            Date,

            /// <summary>
            /// Geometry value. 
            /// </summary>
            Geometry,

            /// <summary>
            /// Object identifier (OID) value. Used in tables only.
            /// </summary>
            OID,

            /// <summary>
            /// Binary large object (BLOB) value.
            /// </summary>
            Blob,

            /// <summary>
            /// Unique identifier value (used in geodatabases only).
            /// </summary>
            GlobalID,

            /// <summary>
            /// Raster (image) value.
            /// </summary>
            Raster,

            /// <summary>
            /// GUID value.
            /// </summary>
            GUID,

            /// <summary>
            /// XML (XML data type) value.
            /// </summary>
            XML,

            /// <summary>
            /// Returned when the provider type is not recognized.
            /// </summary>
            Unknown,
        }
    }
}
