/*
 * Converts between MapPoint and "X,Y" text, using the invariant culture's list separator on both
 * sides. Parsing trims the text, splits it, and parses each piece as a double; formatting writes
 * X, the separator and Y.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client.Geometry
{
    /// <summary>
    /// A MapPointConverter object.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
	public class MapPointConverter : TypeConverter
	{
		/// <exclude/>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || sourceType == typeof(MapPoint) || base.CanConvertFrom(context, sourceType);
		}

		/// <exclude/>
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(string) || destinationType == typeof(MapPoint) || base.CanConvertTo(context, destinationType);
		}

		/// <exclude/>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Any value that is not a string arrives as null here, so null comes back.
			return convertFromString(value as string);
		}

		/// <exclude/>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == null)
			{
                throw new ArgumentNullException("destinationType", Resources.Generic_RequiredParameterIsNullOrEmpty);
			}
			if (destinationType == typeof(string) && value is MapPoint)
			{
				return convertToString(value as MapPoint);
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}

		private object convertFromString(string text)
		{
			if (text == null)
			{
				return null;
			}
			string trim = text.Trim();
			// Empty or whitespace-only text gives null rather than an exception.
			if (trim.Length == 0)
			{
				return null;
			}
			CultureInfo invariant = CultureInfo.InvariantCulture;
			char listSeparator = invariant.TextInfo.ListSeparator[0];
			// For example, " 12.5,-3 " is trimmed to "12.5,-3" and split into "12.5" and "-3",
			// which gives X=12.5 and Y=-3.
			string[] strs = trim.Split(listSeparator);
			double[] values = new double[strs.Length];
			for (int i = 0; i < strs.Length; i++)
			{
				// A non-numeric piece throws from Double.Parse before the count check below is
				// reached.
				values[i] = Double.Parse(strs[i], invariant);
			}
			// "1,2,3" parses cleanly but still fails here, because exactly two values are
			// required.
			if (values.Length != 2)
			{
				throw new ArgumentException(Resources.GeometryConverter_TextParseFailed, "X,Y");
			}
			return new MapPoint(){X = values[0], Y = values[1]};
		}

		private string convertToString(object value)
		{
			if (value is MapPoint)
			{
				MapPoint point = (MapPoint)value;
				CultureInfo invariant = CultureInfo.InvariantCulture;
				string listSeparator = invariant.TextInfo.ListSeparator;
				// Index 2 places the separator between X and Y, so X=12.5 and Y=-3 gives
				// "12.5,-3", which parses back to the same point.
				return string.Format(invariant, "{0}{2}{1}", new object[] { point.X, point.Y, listSeparator });
			}
			throw new NotSupportedException();
		}
	}
}
