using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Generates a string[] from a string, and vice versa.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class StringToStringArrayConverter : TypeConverter
    {
        /// <summary>
        /// Gets a value indicating whether this converter can convert an object in the 
        /// given source type to a string using the specified context.
        /// </summary>
        /// <param name="context">
        /// An ITypeDescriptorContext that provides a format context.
        /// </param>
        /// <param name="destinationType">
        /// A Type that represents the type you want to convert to.
        /// </param>
        /// <returns>
		/// true if this converter can convert from the provided type; otherwise, false.
		/// </returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string[]) || destinationType == typeof(string);
        }

		/// <summary>
		/// Gets a value indicating whether this converter can convert an object in 
		/// the given source type to a string using the specified context.
		/// </summary>
		/// <param name="context">
		/// An ITypeDescriptorContext that provides a format context.
		/// </param>
		/// <param name="sourceType">
		/// A Type that represents the type you want to convert from.
		/// </param>
		/// <returns>
		/// true if this converter can convert from the provided type; otherwise, false.
		/// </returns>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || sourceType == typeof(string[]);
        }

		/// <summary>
		/// Converts the given object to the converter's native string presentation using 
		/// the specified context and culture information.
		/// </summary>
		/// <param name="context">
		/// An ITypeDescriptorContext that provides a format context.
		/// </param>
		/// <param name="culture">
		/// The CultureInfo to use as the current culture.
		/// </param>
		/// <param name="value">
		/// The Object to convert to a string.
		/// </param>
		/// <returns>
        /// An object that represents the converted value.
		/// </returns>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "3", Justification = "It can be null.  Nullable types do that.")]
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value == null)
            {
                return null;
            }

			if (value is string)
			{
                var values = new List<string>();
                var str = value as string;
                // Split based on ',' and ignore empty elements
                string[] split = str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);                

                foreach (var s in split)
                {
                    values.Add(s.Trim().Replace("&#44;", ","));
                }

                if (values.Count == 0)
                {
                    return null;
                }
                return values.ToArray();
			}
            else if (value is string[])
            {
                return ConvertTo(context, culture, value, typeof(string));
            }
            else
            {
                throw new NotSupportedException(string.Format(Resources.StringToArrayConverter_TypeNotSupported, typeof(string[])));
            }
        }

		/// <summary>
        /// Converts the given value object to the specified type, using the specified context and culture information.
		/// </summary>
		/// <param name="context">
		/// An ITypeDescriptorContext that provides a format context.
		/// </param>
		/// <param name="culture">
		/// The CultureInfo to use as the current culture.
		/// </param>
		/// <param name="value">
		/// The Object to convert to a string.
		/// </param>
		/// <param name="destinationType">
		/// A Type that represents the type you want to convert to.
		/// </param>
		/// <returns>
        /// An object that represents the converted value.
		/// </returns>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "3", Justification = "It can be null.  Nullable types do that.")]
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "5", Justification = "It can be null.  Nullable types do that.")]
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
            if (value == null)
            {
                return null;
            }

            if (value is string[] && destinationType == typeof(string))
            {
                StringBuilder sb = new StringBuilder();
                foreach (string s in value as string[])
                {
                    if (sb.Length > 0)
                    { 
                        sb.Append(',');
                    }
                    sb.Append(s);
                }
                return sb.ToString();
            }
            else if (value is string && destinationType == typeof(string[]))
            {
                return ConvertFrom(context, culture, value);
            }
            else
            {
                throw new NotSupportedException(Resources.Converter_TypeToStringNotSupported);
            }
        }
    }
}
