/*
 * Both directions use the invariant culture's list separator and number format, whatever culture
 * the caller passes, so text written by ConvertTo reads back through ConvertFrom. The Can methods
 * add string to the types the base converter accepts.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client.Geometry
{
	/// <summary>
	/// Converts an <see cref="Envelope"/> to and from text of four numbers: "xmin,ymin,xmax,ymax".
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class EnvelopeConverter : TypeConverter
	{
		/// <exclude/>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		/// <exclude/>
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
		}

		/// <summary>
		/// Reads the four coordinates with the invariant culture; null or blank text gives null.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			// Values that are not strings go to the base converter.
			if (text == null)
				return base.ConvertFrom(context, culture, value);
			if (text.Trim().Length == 0)
				return null;
			CultureInfo invariant = CultureInfo.InvariantCulture;
			string[] parts = text.Split(invariant.TextInfo.ListSeparator[0]);
			// Text such as "1,2,3" or "1,2,3,4,5" splits into three or five parts and is rejected;
			// a part that is not a number makes double.Parse throw instead.
			if (parts.Length != 4)
				throw new ArgumentException(Resources.GeometryConverter_TextParseFailed, "XMin,YMin,XMax,YMax");
			return new Envelope(double.Parse(parts[0], invariant), double.Parse(parts[1], invariant),
				double.Parse(parts[2], invariant), double.Parse(parts[3], invariant));
		}

		/// <exclude/>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == null)
				throw new ArgumentNullException("destinationType", Resources.Generic_RequiredParameterIsNullOrEmpty);
			Envelope envelope = value as Envelope;
			// Values that are not envelopes, null included, and other target types go to the base
			// converter.
			if (destinationType == typeof(string) && envelope != null)
			{
				CultureInfo invariant = CultureInfo.InvariantCulture;
				// Index 4 is the separator, so an envelope of 1, 2, 3, 4 gives "1,2,3,4".
				return string.Format(invariant, "{0}{4}{1}{4}{2}{4}{3}", envelope.XMin, envelope.YMin, envelope.XMax, envelope.YMax, invariant.TextInfo.ListSeparator);
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
