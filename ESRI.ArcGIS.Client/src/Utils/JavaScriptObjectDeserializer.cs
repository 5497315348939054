using System;
using System.Collections.Generic;
using System.Globalization;
using ESRI.ArcGIS.Client.Services;

namespace ESRI.ArcGIS.Client.Utils
{
    /// <summary>
    /// Turns the plain values that JavaScriptSerializer reads (int, long, decimal, string) into
    /// the .NET types of the fields they belong to.
    /// </summary>
    internal static class JavaScriptObjectDeserializer
    {
        /// <summary>
        /// Converts, in place, every attribute that has a field of the same name to that field's
        /// type. Attributes without a field, and null values, are left as they are.
        /// </summary>
        public static void CorrectDataTypes(IDictionary<string, object> attributes, IEnumerable<Field> fields)
        {
            if (attributes == null || fields == null)
                return;
            foreach (Field field in fields)
            {
                object value;
                if (field.Name == null || !attributes.TryGetValue(field.Name, out value) || value == null)
                    continue;
                object converted = ConvertToExpectedType(value, field.Type);
                // Only a value whose type or content changes is written back, so an unchanged
                // attribute raises no change event.
                if (!Equals(converted, value))
                    attributes[field.Name] = converted;
            }
        }

        /// <summary>
        /// Converts a value to the type of a field: Integer and OID to int, SmallInteger to short,
        /// Double to double, Single to float, String to string, and Date from milliseconds since
        /// the epoch (or a date text) to a UTC DateTime. Other field types, and values that cannot
        /// be converted, come back unchanged.
        /// </summary>
        public static object ConvertToExpectedType(object value, Field.FieldType type)
        {
            if (value == null)
                return null;
            try
            {
                switch (type)
                {
                    case Field.FieldType.Integer:
                    case Field.FieldType.OID:
                        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    case Field.FieldType.SmallInteger:
                        return Convert.ToInt16(value, CultureInfo.InvariantCulture);
                    case Field.FieldType.Double:
                        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    case Field.FieldType.Single:
                        return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    case Field.FieldType.String:
                        return Convert.ToString(value, CultureInfo.InvariantCulture);
                    case Field.FieldType.Date:
                        return ToDate(value);
                    default:
                        return value;
                }
            }
            catch (FormatException)
            {
                return value;
            }
            catch (InvalidCastException)
            {
                return value;
            }
            catch (OverflowException)
            {
                return value;
            }
            catch (ArgumentOutOfRangeException)
            {
                // A date before year 1 or after 9999.
                return value;
            }
        }

        private static object ToDate(object value)
        {
            if (value is DateTime)
                return value;
            double milliseconds;
            string text = value as string;
            if (text == null)
                milliseconds = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            else if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out milliseconds))
            {
                DateTime date;
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                    return date;
                return value;
            }
            return MapService.Epoch.AddMilliseconds(milliseconds);
        }
    }
}
