/*
 * OutFields is a list of field names that can be joined into a comma-separated string and rebuilt
 * from one. The nested TypeConverter handles both directions: ConvertFrom splits a string on
 * commas, trims each part and turns the escape back into a comma, and ConvertTo joins an OutFields
 * with commas. A request to turn a string into OutFields in ConvertTo is handed to ConvertFrom.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;

using ESRI.ArcGIS.Client.Geometry;


namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Represents the list of fields that are returned in a query or query related operation
	/// </summary>
	[TypeConverter(typeof(OutFields.StringToOutFieldsConverter))]
	public class OutFields : List<string>
	{
		///<inheritdoc/>
		public override string ToString()
		{
			// An empty list gives an empty string. Otherwise commas go only between entries, so
			// ["A","B"] gives "A,B".
			if (Count == 0)
				return "";
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < this.Count; i++)
			{
				if (i > 0)
				{
					builder.Append(",");
				}
				builder.Append(this[i]);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Converts between a comma separated string and <see cref="OutFields"/>.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		internal sealed class StringToOutFieldsConverter : TypeConverter
		{
			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				return destinationType == typeof(OutFields) || destinationType == typeof(string);
			}

			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return sourceType == typeof(string) || sourceType == typeof(OutFields);
			}

			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				if (value == null)
					return null;
				if (value is string)
				{
					OutFields fields = new OutFields();
					string text = value as string;
					// RemoveEmptyEntries drops empty pieces between commas, so " a,,b " gives "a"
					// and "b" after trimming. A whitespace-only piece such as " " is not removed;
					// it trims to "" and is added.
					string[] parts = text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string part in parts)
					{
						// The escape "&#44;" is turned back into a comma after splitting, so a
						// field name can contain a literal comma.
						fields.Add(part.Trim().Replace("&#44;", ","));
					}
					// A string of only commas, such as ",,", produces no fields, so the result is
					// null rather than an empty list.
					if (fields.Count == 0)
						return null;
					return fields;
				}
				if (value is string[])
				{
					return ConvertTo(context, culture, value, typeof(string));
				}
				throw new NotSupportedException(string.Format(ESRI.ArcGIS.Client.Properties.Resources.StringToArrayConverter_TypeNotSupported, typeof(string[])));
			}

			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				if (value == null)
					return null;
				if (value is OutFields && destinationType == typeof(string))
				{
					StringBuilder builder = new StringBuilder();
					foreach (string field in value as OutFields)
					{
						// A comma is added only once the builder already holds text.
						if (builder.Length > 0)
							builder.Append(',');
						builder.Append(field);
					}
					return builder.ToString();
				}
				if (value is string && destinationType == typeof(OutFields))
				{
					// This reuses ConvertFrom's string branch, so the splitting and trimming rules
					// are the same in both directions.
					return ConvertFrom(context, culture, value);
				}
				throw new NotSupportedException(ESRI.ArcGIS.Client.Properties.Resources.Converter_TypeToStringNotSupported);
			}
		}
	}
}
