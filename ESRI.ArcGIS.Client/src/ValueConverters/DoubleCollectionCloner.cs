using System;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace ESRI.ArcGIS.Client.ValueConverters
{
	/// <summary>
	/// This a convert the <see cref="DoubleCollection"/> to identify the types and convert back to <see cref="DoubleCollection"/>.
	/// This serves as a work aound to a bug in Silverlight where the <see cref="PolyLineSegement"/> with Data Points bound to source 
	/// property does not update and draws a dotted line.
	/// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public sealed class DoubleCollectionCloner : IValueConverter
	{
		/// <summary>
		/// Converts a <see cref="DoubleCollection"/> to another <see cref="DoubleCollection"/>.
		/// </summary>
		/// <param name="value"><see cref="DoubleCollection"/> to convert.</param>
		/// <param name="targetType"><see cref="Type"/> to convert to.</param>
		/// <param name="parameter">Optional parameter.</param>
		/// <param name="culture">The current cultural info.</param>
		/// <returns>An object with the type of <see cref="DoubleCollection"/> with the value from the source.</returns>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Null passes through unchanged rather than failing.
			if (value == null)
				return null;

			// Only DoubleCollection targets are supported, and any other target type throws. A new
			// collection instance is returned, so the target never shares the source object.
			if (targetType == typeof(DoubleCollection))
			{
				DoubleCollection collection = (DoubleCollection)value;
				DoubleCollection newCollection = new DoubleCollection();
				foreach (double d in collection)
				{
					double temp = (double)d;
					newCollection.Add(temp);
				}
				return newCollection;
			}
            throw new NotSupportedException(string.Format(ESRI.ArcGIS.Client.Properties.Resources.DoubleCollectionCloner_TypeNotSupported, targetType));
		}

		/// <summary>
		/// Not supported method.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The converter works one way only, so two-way bindings that use it will throw on
			// write-back.
			throw new NotSupportedException();
		}
	}
}
