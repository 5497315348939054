using System;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Defines an inclusive start and end time.
    /// </summary>
    [TypeConverter(typeof(TimeExtentTypeConverter))]
    public sealed class TimeExtent
    {
        /// <summary>
        /// Creates an instance of TimeExtent.
        /// </summary>
        public TimeExtent()
        {
        }

        /// <summary>
        /// Creates an instance of TimeExtent initialized to the specified start and end time.
        /// </summary>
        /// <param name="time">The start and end time for the time extent.</param>
        public TimeExtent(DateTime time) : this(time, time) { }

        /// <summary>
        /// Creates an instance of TimeExtent initialized to the specified start and end time.
        /// </summary>
        /// <param name="startTime">The start time for the time extent.</param>
        /// <param name="endTime">The end time for the time extent.</param>
        public TimeExtent(DateTime startTime, DateTime endTime)
        {
            // Start is never checked against End, so a reversed pair is stored exactly as given.
            Start = startTime;
            End = endTime;
        }

        /// <summary>
        /// Gets or sets the time extent start time.
        /// </summary>
        [TypeConverter(typeof(DateTimeTypeConverter))]
        public DateTime Start { get; set; }

        /// <summary>
        /// Gets or sets the time extent end time.
        /// </summary>
        [TypeConverter(typeof(DateTimeTypeConverter))]
        public DateTime End { get; set; }

        /// <summary>
        /// Add a TimeSpan to both time bounds that define the time extent.
        /// </summary>
        /// <param name="offset">The time span value to be added.</param>
        /// <returns>The new TimeExtent.</returns>
        public TimeExtent Offset(TimeSpan offset)
        {
            // A new extent is returned and this one is left unchanged; both bounds move by the
            // same span, so the length stays the same.
            return new TimeExtent(Start.Add(offset), End.Add(offset));
        }

        /// <summary>
        /// Checks if this extent has any overlap with the given input extent.
        /// </summary>
        /// <param name="extent">The TimeExtent to test for an intersection.</param>
        /// <returns>true if the TimeExtent parameter intersect the current TimeExtent, otherwise false.</returns>
        public bool Intersects(TimeExtent extent)
        {
            // Both bounds count as inside, so two extents that only touch at one instant still
            // intersect.
            return !(extent.Start > End || extent.End < Start);
        }

        /// <summary>
        /// Intersects the value against this TimeExtent.  This is the same as calling new TimeExtent(Value, Value).Intersects(this)
        /// </summary>
        /// <param name="date">The date to test for an intersection.</param>
        /// <returns>true if this TimeExtent intersected the date value, otherwise false.</returns>
        public bool Intersects(DateTime date)
        {
            // Both bounds count as inside, so an instant extent with Start equal to End matches
            // exactly one DateTime.
            return Start <= date && End >= date;
        }

        /// <summary>
        /// Converts the TimeExtent to the string representation.
        /// </summary>
        /// <returns>The String representation of the TimeExtent.</returns>
        public override string ToString()
        {
            // A range is written as "start,end" and an instant as one value, which is the form
            // ValidateTimeExtent splits on the comma.
            if (Start != End)
            {
                // The "u" format puts a trailing Z on each value, and DateTime.TryParse with
                // AssumeUniversal still reads it back as UTC.
                return string.Format(CultureInfo.InvariantCulture, "{0:u},{1:u}", Start, End);
            }
            // An instant uses the sortable pattern with no zone marker, so on parse the
            // AssumeUniversal style makes it UTC.
            return Start.ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Converts between a UTC DateTime value and its equivalent string representation.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    // This is public for testing purposes only.
    public sealed class DateTimeTypeConverter : TypeConverter
    {
        /// <summary>
        /// Determines if the type of object being converted is a valid convertible type.
        /// </summary>
        /// <param name="context">The context object.</param>
        /// <param name="sourceType">The type being converted.</param>
        /// <returns>A boolean value.</returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            //Converting from a string value is supported.
            if (sourceType == typeof(string))
                return true;

            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// Determines if the type of object being converted is a valid convertible type.
        /// </summary>
        /// <param name="context">The context object.</param>
        /// <param name="destinationType">The type being converted.</param>
        /// <returns>A boolean value.</returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            //Converting to a DateTime value is supported.
            if (destinationType == typeof(DateTime))
                return true;

            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Converts the given object to the culture-sensitive valid UTC DateTime value.
        /// </summary>
        /// <param name="context">The context object.</param>
        /// <param name="culture">The culture to use during conversion.</param>
        /// <param name="value">the object being converted.</param>
        /// <returns>A validated DateTime object.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (culture == null)
            {
                // The culture is required here, while RegExp.ValidateTimeExtent falls back to the
                // invariant culture when it is null.
                throw new ArgumentNullException("culture", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            if (value == null)
            {
                throw new ArgumentNullException("value", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            // Any object is turned into text with ToString before parsing, so a non-string value
            // only works if its text parses as a date.
            return RegExp.ValidateUTCDate(culture, value.ToString());
        }

        /// <summary>
        /// Converts the given object to a string representation in a culture-sensitive string
        /// format.
        /// </summary>
        /// <param name="context">The context object.</param>
        /// <param name="culture">The culture to use during conversion.</param>
        /// <param name="value">the object being converted.</param>
        /// <param name="destinationType">the the culture-dependent destination type.</param>
        /// <returns>A culture-sensitive string format of type destinationType</returns>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == null)
            {
                throw new ArgumentNullException("destinationType", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            if (culture == null)
            {
                throw new ArgumentNullException("culture", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }

            // A boxed DateTime unboxes to DateTime? through "as"; any other value type or null
            // gives no value and leads to NotSupportedException.
            DateTime? dt = value as DateTime?;
            if (!dt.HasValue || destinationType != typeof(string))
            {
                throw new NotSupportedException();
            }
            
            // The sortable pattern has no zone marker, so the UTC kind is lost in the text and
            // must be assumed again on parse.
            DateTimeFormatInfo info = (DateTimeFormatInfo)culture.GetFormat(typeof(DateTimeFormatInfo));

            return dt.Value.ToString(info.SortableDateTimePattern, culture);
        }
    }

    /// <summary>
    /// Converts between a string representation and its TimeExtent value.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class TimeExtentTypeConverter : TypeConverter
    {
        /// <summary>
        /// Determines if the type of object being converted is a valid convertable type.
        /// </summary>
        /// <param name="context">the context object.</param>
        /// <param name="sourceType">The type being converted.</param>
        /// <returns>A boolean value.</returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            //Converting from a string or TimeExtent value is supported.
            return sourceType == typeof(string) || sourceType == typeof(TimeExtent);
        }

        /// <summary>
        /// Determines if the type of object being converted is a valid convertable type.
        /// </summary>
        /// <param name="context">the context object.</param>
        /// <param name="destinationType">the type being converted.</param>
        /// <returns>A boolean value.</returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            //Converting to a TimeExtent value or string is supported.
            return destinationType == typeof(TimeExtent) || destinationType == typeof(string);
        }
        /// <summary>
        /// Converts a string representation int the internal representation of TimeExtent value.
        /// </summary>
        /// <param name="context">the context object.</param>
        /// <param name="culture">the culture object.</param>
        /// <param name="value">the object being converted.</param>
        /// <returns>A correct TimeExtent.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            //String values are processed for validation and converted to a TimeExtent value.
            if (value is string)
            {
                // ConvertFrom also accepts a TimeExtent and returns its string form, so its result
                // is not always a TimeExtent.
                return RegExp.ValidateTimeExtent(culture, value.ToString());
            }
            //TimeExtent values are converted to their string representation.
            if (value is TimeExtent)
            {
                	return (value as TimeExtent).ToString();
            }
            //Everything else is passed to the base for further processing.
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// Converts a TimeExtent object or a string representation to a correct TimeExtent value.
        /// </summary>
        /// <param name="context">the context object.</param>
        /// <param name="culture">the culture object.</param>
        /// <param name="value">the object being converted.</param>
        /// <param name="destinationType">the the culture-dependent destination type.</param>
        /// <returns>A valid string representation of the given destinationType format</returns>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            var s = value.GetType().AssemblyQualifiedName;
            var t = typeof(TimeExtent).AssemblyQualifiedName;

            // Only string to TimeExtent and TimeExtent to string are handled; every other pair
            // goes to the base converter.
            if (destinationType == typeof(TimeExtent) && value is string)
            {
                return RegExp.ValidateTimeExtent(culture, value.ToString());
            }
            if (destinationType == typeof(string) && value is TimeExtent)
            {
                return (value as TimeExtent).ToString();
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    internal static class RegExp
    {
        /// <summary>
        /// The year part rejects 0000, and the day part allows 31 in any month; DateTime.TryParse
        /// later rejects dates that do not exist.
        /// </summary>
        internal static string YearMonthDay = "(\\d\\d\\d[1-9]|\\d\\d[1-9]0|\\d[1-9]\\d0|[1-9]\\d\\d0)/(0[1-9]|1[012])/(0[1-9]|[12][0-9]|3[01])";
        internal static string HoursMinutesSeconds = "([01]\\d|2[0-3]):([0-5]\\d):([0-5]\\d)";
        internal static string UTC = "(UTC|utc)";
        /// <summary>
        /// This gives "yyyy/MM/dd HH:mm:ss UTC", for example "2010/05/31 23:59:59 UTC"; the whole
        /// string must match because it is anchored with ^ and $.
        /// </summary>
        internal static string UTCDateTime = string.Format("{0} {1} {2}", YearMonthDay, HoursMinutesSeconds, UTC);

        /// <summary>
        /// Parses, validates and converts culture dependent string representation 
        /// of TimeExtent to the correct TimeExtent value.
        /// </summary>
        /// <param name="culture">A culture-specific format of the given value.</param>
        /// <param name="value">A single- or two-valued string consisting of date_time [,date_time].</param>
        /// <returns>A valid TimeExtent.</returns>
        internal static TimeExtent ValidateTimeExtent(CultureInfo culture, string value)
        {
            if (culture == null)
                culture = CultureInfo.InvariantCulture;

            // Splitting on every comma means three or more parts, or a culture whose date text has
            // a comma, fall through to the ArgumentException.
            var values = value.ToString().Split(new[] { ',' });

            if (values.Length == 1)
            {
                // With one part the whole value is parsed and becomes both Start and End.
                var instant = ValidateUTCDate(culture, value.ToString());
                return new TimeExtent(instant);
            }
            if (values.Length == 2)
            {
                var start = ValidateUTCDate(culture, values[0]);
                var end = ValidateUTCDate(culture, values[1]);
                return new TimeExtent(start, end);
            }
            throw new ArgumentException(Properties.Resources.TimeExtent_StringToTimeExtentFailed);
        }

        /// <summary>
        /// Parses, validates and converts culture dependent string representation 
        /// of DateTime to the correct DateTime value.
        /// </summary>
        /// <param name="culture">A culture-specific format of the given value.</param>
        /// <param name="value">A string consisting of a single date_time.</param>
        /// <returns>A valid UTC DateTime.</returns>
        internal static DateTime ValidateUTCDate(CultureInfo culture, string value)
        {
            // Trimming removes the space after the comma in "start, end" before either parse is
            // tried.
            value = value.Trim();

            DateTime result;
            // The culture parse comes first; text with no zone marker is taken as UTC and the
            // result is given as UTC.
            if (DateTime.TryParse(value, culture, DateTimeStyles.AssumeUniversal, out result))
            {
                // ToUniversalTime makes sure the returned value has DateTimeKind.Utc.
                return result.ToUniversalTime();
            }
            
            // This is the fallback for text ending in a "UTC" suffix, which the culture parse does
            // not accept.
            var regex = new Regex("^" + UTCDateTime + "$", RegexOptions.IgnoreCase);
            var match = regex.Match(value);

            // The text is upper-cased first so that Replace also strips a lower-case "utc"; the
            // trailing space left behind does not stop the parse.
            if (match.Success && DateTime.TryParse(match.Value.ToUpper().Replace("UTC", ""), culture, DateTimeStyles.AssumeUniversal, out result))
            {
                return result.ToUniversalTime();
            }
            
            throw new ArgumentException(Properties.Resources.TimeExtent_StringToDateFailed);
        }
    }
}
