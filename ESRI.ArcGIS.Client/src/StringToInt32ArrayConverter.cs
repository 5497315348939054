/*
 * Converts between a comma-separated list of integers and an int[], formatting and parsing in the
 * invariant culture. Each method accepts either type and passes the opposite direction to the
 * other method, so ConvertFrom given an int[] returns a string, and ConvertTo asked for an int[]
 * parses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Generates an int[] from a comma-separated string, and vice versa.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class StringToInt32ArrayConverter : TypeConverter
    {
        /// <exclude/>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(int[]) || destinationType == typeof(string);
        }

        /// <exclude/>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(int[]);
        }

        /// <summary>
        /// Reads "1, 2,3" as { 1, 2, 3 }; empty elements are ignored and text with none gives null.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is string)
            {
                // A non-numeric or out-of-range element makes int.Parse throw, so a single bad
                // entry fails the whole conversion.
                var values = new List<int>();
                // RemoveEmptyEntries drops entries such as the one inside ",," but keeps
                // whitespace-only entries, which the trim check then skips; "1, ,2" gives { 1, 2
                // }.
                foreach (var s in (value as string).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (s.Trim().Length > 0)
                        values.Add(int.Parse(s.Trim(), CultureInfo.InvariantCulture));
                }
                // Text holding no numbers, such as "" or ",", gives null instead of an empty
                // array.
                if (values.Count == 0)
                {
                    return null;
                }
                return values.ToArray();
            }
            else if (value is int[])
            {
                // An int[] is turned into its string form through ConvertTo, not returned
                // unchanged.
                return ConvertTo(context, culture, value, typeof(string));
            }
            else
            {
                throw new NotSupportedException(string.Format(Resources.StringToArrayConverter_TypeNotSupported, typeof(int[])));
            }
        }

        /// <exclude/>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value == null)
            {
                return null;
            }

            // Joins without spaces, so { 1, 2, 3 } gives "1,2,3"; an empty array gives "", which
            // ConvertFrom reads back as null.
            if (value is int[] && destinationType == typeof(string))
            {
                StringBuilder sb = new StringBuilder();
                foreach (int i in value as int[])
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(i.ToString(CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
            else if (value is string && destinationType == typeof(int[]))
            {
                // This lands in the string branch of ConvertFrom, so the two methods never call
                // each other in a loop.
                return ConvertFrom(context, culture, value);
            }
            else
            {
                throw new NotSupportedException(Resources.Converter_TypeToStringNotSupported);
            }
        }
    }
}
