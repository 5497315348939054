using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client.FeatureService {
    /// <summary>
    /// Represents an error thrown in the FeatureService client
    /// </summary>
    public class ValidationException : Exception {
        internal ValidationException(string description) : base(description) { }    
    }

    /// <summary>
    /// Class for validating attribute values on features
    /// </summary>
    internal class Validator{
        /// <summary>
        /// Validates a given change in the attribute collection for a feature based on
        /// a give FeatureService Layer metadata object
        /// </summary>
        /// <param name="layerInfo">FeatureServiceLayer metadata object used to validate</param>
        /// <param name="attributes">Attribute collection</param>
        /// <param name="key">Attribute key</param>
        /// <param name="newValue">The new value for the attribute</param>
        /// <param name="oldValue">The old value for the attribute</param>
        /// <returns>Returns an Exception object if the validation fails, otherwise null</returns>
        public static Exception Validate(FeatureLayerInfo layerInfo, IDictionary<string, object> attributes, string key, object newValue, object oldValue) {
            // Without layer metadata, an attribute collection or a key there is nothing to check
            // against, so the change is accepted.
            if(layerInfo == null || attributes == null || string.IsNullOrEmpty(key))
                return null;

            // A key that matches no field in the layer is accepted unchecked.
            var field = Field.FromList(layerInfo.Fields, key);
            if(field == null)
                return null;

            if(newValue != null) {
                // The runtime type must match exactly (a geometry may be any subclass), with no conversion, so a short for an
                // Integer field or an int for a Double field is rejected. A null value skips this
                // check.
                switch(field.Type) {
                    case Field.FieldType.Integer:
                        if(newValue.GetType() != typeof(int))
                            return new ValidationException(Resources.Validation_InvalidInt32Type);
                        break;
                    case Field.FieldType.SmallInteger:
                        if(newValue.GetType() != typeof(Int16))
                            return new ValidationException(Resources.Validation_InvalidInt16Type);
                        break;
                    case Field.FieldType.Double:
                        if(newValue.GetType() != typeof(double))
                            return new ValidationException(Resources.Validation_InvalidDoubleType);
                        break;
                    case Field.FieldType.Single:
                        if(newValue.GetType() != typeof(float))
                            return new ValidationException(Resources.Validation_InvalidSingleType);
                        break;
                    case Field.FieldType.String:
                        if(newValue.GetType() != typeof(string))
                            return new ValidationException(Resources.Validation_InvalidStringType);
                        break;
                    case Field.FieldType.Date:
                        if(newValue.GetType() != typeof(DateTime))
                            return new ValidationException(Resources.Validation_InvalidDateTimeType);
                        break;
                    case Field.FieldType.Geometry:
                        if(!(newValue is ESRI.ArcGIS.Client.Geometry.Geometry))
                            return new ValidationException(Resources.Validation_InvalidGeometryType);
                        break;
                }
            }

            // The domain is checked even when the new value is null, so the domain decides whether
            // null is allowed. Checks run in order and the first failure is returned.
            if(field.Domain != null) {
                var ex = validateDomain(field.Domain, newValue, field.Type);
                if(ex != null)
                    return ex;
            }

            // Applies only to string fields with a positive length. For example, with Length 5 the
            // value "abcdef" (6 characters) fails.
            if(newValue != null && field.Length > 0 && field.Type == Field.FieldType.String && 
                (newValue is string) && (newValue as string).Length > field.Length)
                return new ValidationException(string.Format(Resources.Validation_StringExceededMaxLength, field.Name, field.Length));

            return null;
        }

        /// <summary>
        /// Only these two domain types are checked. A domain of any other type returns null and
        /// passes.
        /// </summary>
        private static Exception validateDomain(Domain domain, object newValue, Field.FieldType type) {
            if(domain is RangeDomain<IComparable>) {
                var rangeDomain = domain as RangeDomain<IComparable>;
                return rangeDomain.Validate(newValue, type);
            }else if(domain is CodedValueDomain) {
                var codedValueDomain = domain as CodedValueDomain;
                return codedValueDomain.Validate(newValue);
            }
            return null;
        }
    }
}
