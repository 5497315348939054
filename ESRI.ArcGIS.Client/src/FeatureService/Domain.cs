/*
 * Turns deserialized JSON dictionaries into domain objects, checks values against a coded-value
 * domain and writes a coded-value domain back to JSON. Domain.FromDictionary reads the "type"
 * entry and hands the dictionary to the range or coded-value factory, passing the field type
 * along. The coded-value factory uses that field type to convert every code, so the keys of
 * CodedValues have the same type as the values that Validate later compares with Equals. ToJson
 * writes the same "codedValue" type tag that FromDictionary dispatches on, followed by the
 * code-to-name pairs as an array of name/code objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.FeatureService
{
    /// <summary>
    /// The base class for all domain implementations.
    /// </summary>
    public abstract class Domain
    {
        /// <summary>
        /// Prevents a default instance of the ESRI.ArcGIS.Client.FeatureService.Domain class 
        /// from being created.  See ESRI.ArcGIS.Client.FeatureService.CodedValueDomain and 
        /// ESRI.ArcGIS.Client.FeatureService.RangeDomain for supported implementations.
        /// </summary>
        internal Domain()
        {
        }
        /// <summary>
        /// Gets the name of the domain.
        /// </summary>
        public string Name
        {
            get;
            // For coded-value domains, this stays null when the source dictionary has no "name"
            // entry or its value is not a string.
            internal set;
        }
        internal abstract string ToJson();

        internal static Domain FromDictionary(IDictionary<string, object> dictionary, Field.FieldType fieldType)
        {
            if (dictionary == null)
            {
                return null;
            }
            // Returns null when "type" is missing, is not a string, or is anything other than
            // "range" or "codedValue", so callers must be ready for a null domain.
            if (dictionary.ContainsKey("type"))
            {
                string type = dictionary["type"] as string;
                if (type == "range")
                {
                    return RangeDomain<IComparable>.RangeDomainFromDictionary(dictionary, fieldType);
                }
                else if (type == "codedValue")
                {
                    return CodedValueDomain.CodedValueDomainFromDictionary(dictionary, fieldType);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Represents a domain that allows for an explicit list of data values and associated aliases.
    /// </summary>
    public sealed class CodedValueDomain : Domain
    {
        /// <summary>
        /// Because the constructor is private, instances come only from
        /// CodedValueDomainFromDictionary.
        /// </summary>
        private CodedValueDomain()
            : base()
        { }

        /// <summary>
        /// Specifies the coded values contained by this <see cref="ESRI.ArcGIS.Client.FeatureService.CodedValueDomain"/>.
        /// </summary>
        public IDictionary<object, string> CodedValues
        {
            get;
            private set;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "JavaScriptObjectDeserializer won't return null.")]
        internal static CodedValueDomain CodedValueDomainFromDictionary(IDictionary<string, object> dictionary, Field.FieldType fieldType)
        {
            if (dictionary == null)
            {
                return null;
            }

            var codedValueDomain = new CodedValueDomain();

            if (dictionary.ContainsKey("name"))
            {
                codedValueDomain.Name = dictionary["name"] as string;
            }

            // If "codedValues" is missing or is not enumerable, CodedValues stays null, and ToJson
            // then leaves out the array.
            if (dictionary.ContainsKey("codedValues"))
            {
                IEnumerable list = dictionary["codedValues"] as IEnumerable;

                if (list != null)
                {
                    codedValueDomain.CodedValues = new Dictionary<object, string>();
                    foreach (var item in list)
                    {
                        // The direct cast throws InvalidCastException for an element that is not a
                        // string-keyed dictionary; elements without both "name" and "code" are
                        // skipped.
                        var value = ((IDictionary<string, object>)item);
                        if (value != null && value.ContainsKey("name") && value.ContainsKey("code"))
                        {
                            // The raw code is converted by the field type, so the stored keys
                            // match the type of the attribute values checked in Validate.
                            var code = ESRI.ArcGIS.Client.Utils.JavaScriptObjectDeserializer.ConvertToExpectedType(value["code"], fieldType);
                            // When a code appears more than once, the first name is kept and later
                            // ones are ignored, so Add never throws on a duplicate key.
                            if (!codedValueDomain.CodedValues.ContainsKey(code))
                            {
                                codedValueDomain.CodedValues.Add(code, value["name"] as string);
                            }
                        }
                    }
                }
            }
            return codedValueDomain;
        }

        /// <summary>
        /// Attempts to validate the value against the domain and return any validation 
        /// exception that occurs.
        /// </summary>
        /// <param name="value">
        /// The value to validate.
        /// </param>
        /// <returns>
        /// The ExceptionCode.Domain exception that occurs as a result of validation, or null if 
        /// validation succeeds.
        /// </returns>
        internal ValidationException Validate(object value)
        {
            // A null value always passes, so this check never rejects an empty attribute.
            if(value == null)
            {
                return null;
            }

            bool found = false;
            // This is a linear scan using the value's own Equals, so a boxed int 1 does not match
            // a stored long 1 and is reported invalid.
            foreach(var codedValue in this.CodedValues.Keys)
            {
                if(value.Equals(codedValue))
                {
                    found = true;
                    break;
                }
            } 
            if(found)
            {
                return null;
            }
            return new ValidationException(Properties.Resources.Validation_InvalidCodedValueDomain);
        }

        internal override string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            // The JsonWriter writes into sb through sw, and sb is read only after the using block
            // has ended.
            using (JsonWriter writer = new JsonWriter(sw))
            {
                writer.StartObject();
                writer.WriteProperty("type", "codedValue");
                writer.AppendProperty("name", Name);
                if (this.CodedValues != null)
                {
                    writer.StartAppendProperty("codedValues");
                    writer.StartArray();
                    // The count separates the first array element, opened with StartObject, from
                    // the later ones, opened with StartAppendObject.
                    int count = 0;
                    foreach (var codeValue in this.CodedValues)
                    {
                        if (count == 0)
                        {
                            writer.StartObject();
                        }
                        else
                        {
                            writer.StartAppendObject();
                        }
                        writer.WriteProperty("name", codeValue.Value);
                        writer.AppendProperty("code", codeValue.Key);
                        writer.EndObject();
                        count++;
                    }
                    writer.EndArray();
                }
                writer.EndObject();
            }
            return sb.ToString();
        }
    }
}
