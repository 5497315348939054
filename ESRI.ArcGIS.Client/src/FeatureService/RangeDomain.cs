/*
 * Builds typed minimum/maximum domains for numeric and date fields from a parsed JSON dictionary,
 * checks values against those bounds, and writes the domain back to JSON.
 * RangeDomainFromDictionary reads the "name" and "range" entries and picks a RangeDomain<T>
 * instance by field type. Validate and ToJson then read the MinimumValue and MaximumValue that the
 * factory set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.FeatureService
{
    /// <summary>
    /// Represents a range domain, which provides a minimum and maximum 
    /// range of possible values which a field may hold.
    /// </summary>
    /// <typeparam name="T">An <see cref="IComparable"/> value.</typeparam>
    public sealed class RangeDomain<T> : Domain
        where T : IComparable
    {
        /// <summary>
        /// The constructor is private, so instances come only from RangeDomainFromDictionary, which
        /// is the only code that sets the bounds.
        /// </summary>
        private RangeDomain() { }

        /// <summary>
        /// Gets the minimum value for this range domain.
        /// </summary>
        public T MinimumValue { get; private set; }

        /// <summary>
        /// Gets the maximum value for this range domain.
        /// </summary>
        public T MaximumValue { get; private set; }

        /// <summary>
        /// Returns typed range domain from an attributes dictionary.
        /// </summary>
        /// <param name="dictionary">A dictionary containing values describing the domain.</param>
        /// <param name="type">The field type holding this domain.</param>
        /// <returns>A typed domain if the dictionary is valid.  Otherwise this function will return null.</returns>
        internal static Domain RangeDomainFromDictionary(IDictionary<string, object> dictionary, Field.FieldType type)
        {
            if (dictionary == null)
                return null;

            // A bound left null stands for an open side. The switch below replaces it with the
            // type's extreme, for example int.MinValue for a missing Integer minimum.
            object min = null, max = null;
            string name = null;

            if (dictionary.ContainsKey("name"))
                name = dictionary["name"] as string;

            object[] range;

            if (dictionary.ContainsKey("range"))
            {
                // A parsed "range" may arrive as either a List<object> or an object[], so both
                // shapes are turned into an array.
                if (dictionary["range"] is List<object>)
                    range = (dictionary["range"] as List<object>).ToArray();
                else
                    range = dictionary["range"] as object[];

                // The minimum and maximum are read only when at least two elements exist. A
                // one-element or empty range leaves both null, so the domain spans the whole type.
                if (range != null && range.Length > 1)
                {
                    min = range[0];
                    max = range[1];
                }
            }


            switch (type)
            {
                case Field.FieldType.Integer:
                    {
                        RangeDomain<int> domain = new RangeDomain<int>();
                        // If a conversion throws, the domain is still returned. Properties set
                        // before the failure keep their values, the rest keep default(T), and Name
                        // stays null. For example, a good min with a bad max gives MaximumValue 0.
                        try
                        {
                            domain.MinimumValue = min == null ? int.MinValue : Convert.ToInt32(min);
                            domain.MaximumValue = max == null ? int.MaxValue : Convert.ToInt32(max);
                            domain.Name = name;
                        }
                        catch { /* invalid input */ }
                        // The factory returns the base Domain type, so callers must cast to the
                        // matching RangeDomain<T>.
                        return domain;
                    }
                case Field.FieldType.SmallInteger:
                    {
                        RangeDomain<short> domain = new RangeDomain<short>();
                        try
                        {
                            domain.MinimumValue = min == null ? short.MinValue : Convert.ToInt16(min);
                            domain.MaximumValue = max == null ? short.MaxValue : Convert.ToInt16(max);
                            domain.Name = name;
                        }
                        catch { /* Invalid input */ }
                        return domain;
                    }
                case Field.FieldType.Double:
                    {
                        RangeDomain<double> domain = new RangeDomain<double>();
                        try
                        {
                            // The invariant culture makes "2.5" parse the same on every machine
                            // locale.
                            domain.MinimumValue = min == null ? double.MinValue : Convert.ToDouble(min, CultureInfo.InvariantCulture);
                            domain.MaximumValue = max == null ? double.MaxValue : Convert.ToDouble(max, CultureInfo.InvariantCulture);
                            domain.Name = name;
                        }
                        catch { /* Invalid input */ }
                        return domain;
                    }
                case Field.FieldType.Single:
                    {
                        RangeDomain<float> domain = new RangeDomain<float>();
                        try
                        {
                            domain.MinimumValue = min == null ? float.MinValue : Convert.ToSingle(min, CultureInfo.InvariantCulture);
                            domain.MaximumValue = max == null ? float.MaxValue : Convert.ToSingle(max, CultureInfo.InvariantCulture);
                            domain.Name = name;
                        }
                        catch { /* Invalid input */ }
                        return domain;
                    }
                case Field.FieldType.Date:
                    {
                        RangeDomain<DateTime> domain = new RangeDomain<DateTime>();
                        try
                        {
                            // A date bound given as a string is parsed as text. Any other value is
                            // read as a millisecond count added to MapService.Epoch, so 86400000
                            // gives one day after that epoch.
                            if (min is string)
                                domain.MinimumValue = min == null ? DateTime.MinValue : Convert.ToDateTime(min, CultureInfo.InvariantCulture);
                            else
                                domain.MinimumValue = min == null ? DateTime.MinValue : MapService.Epoch.AddMilliseconds(Convert.ToInt64(min, CultureInfo.InvariantCulture));

                            if (max is string)
                                domain.MaximumValue = max == null ? DateTime.MaxValue : Convert.ToDateTime(max, CultureInfo.InvariantCulture);
                            else
                                domain.MaximumValue = max == null ? DateTime.MaxValue : MapService.Epoch.AddMilliseconds(Convert.ToInt64(max, CultureInfo.InvariantCulture));

                            domain.Name = name;
                        }
                        catch { /* Invalid input */ }
                        return domain;
                    }
            }
            // Field types other than the five handled above have no range domain, so they yield
            // null.
            return null;
        }

        internal ValidationException Validate(object value, Field.FieldType type)
        {
            // A null value is treated as valid and produces no error.
            if (value == null)
                return null;

            switch (type)
            {
                case Field.FieldType.Integer:
                case Field.FieldType.SmallInteger:
                case Field.FieldType.Double:
                case Field.FieldType.Single:
                case Field.FieldType.Date:
                    {
                        // The bounds are inclusive. With a range of 1 to 10, the value 10 passes
                        // and 11 fails. Built-in CompareTo(object) throws when the value's runtime
                        // type differs from T, so the caller must pass a value of the matching
                        // type, for example an int for RangeDomain<int>.
                        IComparable com = (IComparable)value;
                        if (com.CompareTo(MinimumValue) < 0
                            || com.CompareTo(MaximumValue) > 0)
                            return new ValidationException(string.Format(Properties.Resources.Validation_InvalidRangeDomain, MinimumValue, MaximumValue));
                    }
                    break;
                // Any other field type cannot hold a range, so it gets a type error, not a range
                // error.
                default:
                    {
                        return new ValidationException(Properties.Resources.Validation_InvalidTypeForRangeDomain);
                    }
            }
            return null;
        }

        internal override string ToJson()
        {
            StringBuilder result = new StringBuilder();
            // Disposing the writer when the block ends lets everything it wrote reach the
            // StringBuilder before result is read below.
            using (JsonWriter w = new JsonWriter(new StringWriter(result)))
            {
                w.StartObject();
                w.WriteProperty("type", "range");
                // The name is written even when it is null, so "name" is always present in the
                // object.
                w.AppendProperty("name", Name, writeNulls: true);
                if (MinimumValue != null && MaximumValue != null)
                {
                    w.StartAppendProperty("range");
                    // The bounds go out as a two-element array, minimum first, matching the order
                    // RangeDomainFromDictionary reads them back.
                    object[] value = new object[] { MinimumValue, MaximumValue };
                    w.WriteArrayValue(value);
                }
                w.EndObject();
            }
            return result.ToString();
        }
    }
}
