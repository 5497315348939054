/*
 * Builds a read-only feature type from a parsed JSON-like dictionary, taking its id, name,
 * per-field domains and editing templates. FromDictionary is the only way to create one. It looks
 * up fields by name, both to coerce the id into the type of the type-ID field and to resolve each
 * domain against its field. Id coercion goes through ValidateFieldValue, which calls CanConvertTo
 * as a gate before ConvertTo, so a value that cannot be converted is kept as it came. Keys missing
 * from the input leave the matching property null rather than empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client.FeatureService
{
    /// <summary>
    /// <see cref="FeatureType"/> is a collection of business rules and properties that pertain to a feature type.
    /// </summary>
    public sealed class FeatureType
    {
        /// <summary>
        /// Private so that instances come only from FromDictionary, which fills the private
        /// setters.
        /// </summary>
        private FeatureType()
        { }

        /// <summary>
        /// Gets the ID.
        /// </summary>
        /// <value>The ID.</value>
        public object Id { get; private set; }

        /// <summary>
        /// Gets the name of the <see cref="FeatureType"/>.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the templates.
        /// </summary>
        /// <value>The templates.</value>
        public IDictionary<string, FeatureTemplate> Templates { get; private set; }

        /// <summary>
        /// Keyed by field name. It holds entries only for domain keys that match a field in the
        /// supplied list, carry a "type" entry and yield a non-null domain. It stays null when the
        /// input has no "domains" key.
        /// </summary>
        public IDictionary<string, Domain> Domains { get; private set; }

        /// <summary>
        /// Returns null for a null dictionary. Otherwise it always returns an instance, even when
        /// none of the expected keys are present.
        /// </summary>
        internal static FeatureType FromDictionary(IDictionary<string, object> dictionary, GeometryType geometryType, Brush selectionColor, List<Field> fields, string typeIDFieldName)
        {
            if (dictionary == null)
                return null;

            FeatureType featureType = new FeatureType();

            if (dictionary.ContainsKey("id"))
            {
                // The raw id is coerced to the type of the field named typeIDFieldName. For
                // example, a Double 2.0 with an Integer type-ID field becomes the Int32 2, while
                // an id whose field is not found is stored unchanged.
                featureType.Id = ValidateFieldValue(dictionary["id"], typeIDFieldName, fields);
            }

            if (dictionary.ContainsKey("name"))
                featureType.Name = dictionary["name"] as string;

            if (dictionary.ContainsKey("domains"))
            {
                featureType.Domains = new Dictionary<string, Domain>();
                IDictionary<string, object> domainds = dictionary["domains"] as IDictionary<string, object>;
                foreach (string key in domainds.Keys)
                {
                    // Domain keys without a matching field are skipped, since building the domain
                    // needs that field's type.
                    Field f = Field.FromList(fields,key);

                    if (f != null)
                    {
                        IDictionary<string, object> domainDic = domainds[key] as Dictionary<string, object>;
                        if (domainDic != null && domainDic.ContainsKey("type"))
                        {
                            string domainType = domainDic["type"] as string;

                            Domain domain = null;

                            if (domainType == "inherited")
                            {                                
                                // An inherited domain reuses the field's own Domain. If the field
                                // has none, the null check below leaves the key out.
                                domain = f.Domain;
                            }
                            else
                            {
                                // Other domain types are parsed with the field's type, so their
                                // values are read in the type the field declares.
                                domain = Domain.FromDictionary(domainDic,f.Type);
                            }

                            if (domain != null)
                            {
                                featureType.Domains.Add(key, domain);
                            }
                        }

                    }
                }
            }

            if (dictionary.ContainsKey("templates"))
            {
                IEnumerable templates = dictionary["templates"] as IEnumerable;
                if (templates != null)
                {
                    FeatureTemplate featureTemplate = null;
                    featureType.Templates = new Dictionary<string, FeatureTemplate>();
                    // Each element is cast to a dictionary as the loop runs, so an element of
                    // another shape throws instead of being skipped.
                    foreach (IDictionary<string, object> template in templates)
                    {
                        featureTemplate = FeatureTemplate.FromDictionary(template, geometryType, fields);
                        if (featureTemplate != null)
                        {
                            // Templates are keyed by their name, so two templates with the same
                            // name make Add throw an ArgumentException, and a template with a null
                            // name throws ArgumentNullException.
                            featureType.Templates.Add(featureTemplate.Name, featureTemplate);                            
                        }
                    }
                }
            }

            return featureType;
        }

        /// <summary>
        /// Runs a linear search that returns the first field whose name matches exactly,
        /// case-sensitively, and returns null when none matches.
        /// </summary>
        static Field GetFieldByName(string FieldName, List<Field> fields)
        {
            foreach (Field f in fields)
            {
                if (f.Name == FieldName)
                {
                    return f;
                }
            }
            return null;
        }

        // Validate the data type of the specified 'Value' against the data type of the field with name 'FieldName' in the specified fields list. Covert the 'Value' if not correct.

        static object ValidateFieldValue(object Value, string FieldName, List<Field> fields)
        {
            Field field = GetFieldByName(FieldName, fields);

            // With no matching field there is no target type, so the value passes through.
            if (field == null) return Value;

            // Each case returns the value as is when it already has the field's CLR type, converts
            // it when CanConvertTo allows, and otherwise returns it unchanged. No case throws for
            // a mismatched type, but a conversion itself can: an Int32 40000 for a SmallInteger
            // field overflows Convert.ToInt16.
            switch (field.Type)
            {
                case Field.FieldType.Integer:
                case Field.FieldType.OID:
                case Field.FieldType.GlobalID:
                    {
                        if (Value is Int32)
                        {
                            return Value;
                        }
                        else
                        {
                            // Convert.ToInt32 rounds a fractional Double to the nearest integer
                            // with ties to even, so 2.5 becomes 2 and 3.5 becomes 4. A Boolean
                            // true becomes 1.
                            if (CanConvertTo<Int32>(Value))
                                return ConvertTo<Int32>(Value);
                            else
                                return Value;
                        }
                    }
                case Field.FieldType.Double:
                    {
                        if (Value is Double)
                        {
                            return Value;
                        }
                        else
                        {
                            if (CanConvertTo<Double>(Value))
                                return ConvertTo<Double>(Value);
                            else
                                return Value;
                        }
                    }
                case Field.FieldType.SmallInteger:
                    {
                        if (Value is Int16)
                        {
                            return Value;
                        }
                        else
                        {
                            if (CanConvertTo<Int16>(Value))
                                return ConvertTo<Int16>(Value);
                            else
                                return Value;
                        }
                    }
                case Field.FieldType.String:
                case Field.FieldType.XML:
                    {
                        if (Value is String)
                        {
                            return Value;
                        }
                        else
                        {
                            // A number becomes its invariant-culture text, so Double 1.5 yields
                            // "1.5" whatever the current culture.
                            if (CanConvertTo<String>(Value))
                                return ConvertTo<String>(Value);
                            else
                                return Value;
                        }
                    }
                case Field.FieldType.Single:
                    {
                        if (Value is Single)
                        {
                            return Value;
                        }
                        else
                        {
                            if (CanConvertTo<Single>(Value))
                                return ConvertTo<Single>(Value);
                            else
                                return Value;
                        }
                    }
                // CanConvertTo admits no DateTime target, so a Date field keeps any value that is
                // not already a DateTime, such as a number.
                case Field.FieldType.Date:
                    {
                        if (Value is DateTime)
                        {
                            return Value;
                        }
                        else
                        {
                            if (CanConvertTo<DateTime>(Value))
                                return ConvertTo<DateTime>(Value);
                            else
                                return Value;
                        }
                    }
                // Geometry targets are likewise never convertible here, so values that are not
                // geometries come back unchanged.
                case Field.FieldType.Geometry:
                    {
                        if (Value is ESRI.ArcGIS.Client.Geometry.Geometry)
                        {
                            return Value;
                        }
                        else
                        {
                            if (CanConvertTo<ESRI.ArcGIS.Client.Geometry.Geometry>(Value))
                                return ConvertTo<ESRI.ArcGIS.Client.Geometry.Geometry>(Value);
                            else
                                return Value;
                        }
                    }
                case Field.FieldType.GUID:
                    {
                        if (Value is Guid)
                        {
                            return Value;
                        }
                        else
                        {
                            if (CanConvertTo<ESRI.ArcGIS.Client.Geometry.Geometry>(Value))
                                return ConvertTo<ESRI.ArcGIS.Client.Geometry.Geometry>(Value);
                            else
                                return Value;
                        }
                    }
                case Field.FieldType.Blob:
                case Field.FieldType.Raster:
                    {
                        if (Value is byte[])
                        {
                            return Value;
                        }
                        else
                        {
                            // Byte-array targets are also rejected by CanConvertTo, so Blob and
                            // Raster values other than byte[] pass through.
                            if (CanConvertTo<byte[]>(Value))
                                return ConvertTo<byte[]>(Value);
                            else
                                return Value;
                        }
                    }
                case Field.FieldType.Unknown:
                    {
                        return Value;
                    }
                default:
                    return Value;
            }
            
        }
        /// <summary>
        /// The argument is the value itself, not a type. Returns true only when T is Int32, Int16,
        /// Double, decimal, Single or String and the value is a boxed Int32, Int16, Double,
        /// decimal, Single or Boolean. Strings, null and every other value yield false.
        /// </summary>
        static bool CanConvertTo<T>(Object type)
        {
            Type t = typeof(T);
            if (t == typeof(Int32) || t == typeof(Int16) || t == typeof(Double) || t == typeof(decimal) ||
               t == typeof(Single) || t == typeof(String))
            {
                if (type is Int32 || type is Int16 || type is Double || type is decimal ||
                    type is Single || type is Boolean)
                    return true;
                else
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Every call here comes after CanConvertTo has returned true, so in practice it sees only
        /// those six targets. Any other T returns the value untouched. Invariant culture keeps
        /// results independent of the machine's locale.
        /// </summary>
        static object ConvertTo<T>(Object value)
        {
            Type t = typeof(T);

            if (t == typeof(Int32))
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);

            else if (t == typeof(Int16))
                return Convert.ToInt16(value, CultureInfo.InvariantCulture);

            else if (t == typeof(Double))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);

            else if (t == typeof(decimal))
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);

            else if (t == typeof(Single))
                return Convert.ToSingle(value, CultureInfo.InvariantCulture);

            else if (t == typeof(String))
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            else
                return value;
        }
    }

}
