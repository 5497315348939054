/*
 * Converts between text of space-separated "X,Y" pairs and a PointCollection of MapPoints, as a
 * TypeConverter for markup and designers. ConvertFrom trims the text, splits it on spaces into
 * points and then on commas into numbers parsed with the invariant culture. ConvertTo does the
 * reverse for string targets and passes other targets to the base converter. For example, "1.5,2
 * 3,4" becomes the points (1.5, 2) and (3, 4) and is written back as the same text.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Text;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Geometry
{
    /// <summary>
    /// Converts values to and from the <c>PointCollection</c> type.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class PointCollectionConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(PointCollection) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || destinationType == typeof(PointCollection) || base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Only string input is parsed; any other value, a PointCollection included, reaches
        /// convertFromString as null and so yields null.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return convertFromString(value as string);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == null)
                throw new ArgumentNullException("destinationType", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (destinationType == typeof(string) && value is PointCollection)
                return convertToString(value as PointCollection);
            return base.ConvertTo(context, culture, value, destinationType);
        }

        private object convertFromString(string text)
        {
            // Null, empty or whitespace-only text yields null rather than an empty collection.
            if (text == null)
                return null;
            string point = text.Trim();
            if (point.Length == 0)
                return null;

            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            char separator = ',';
            char seperator = ' ';

            // Points must be split by single spaces: a doubled space leaves an empty entry, which
            // double.Parse rejects with a FormatException.
            String[] pointArrays = point.Split(seperator);
            PointCollection pc = new PointCollection();
            for (int i = 0; i < pointArrays.Length; i++)
            {
                string pointStr =  pointArrays[i];
                string[] numArray = pointStr.Split(separator);
                double[] numArray2 = new double[numArray.Length];
                for (int j = 0; j < numArray.Length; j++)
                {
                    numArray2[j] = double.Parse(numArray[j], invariantCulture);
                }
                // Each entry must hold exactly two numbers; "1,2,3" parses three and throws, so Z
                // or M values cannot be given in this text form.
                if (numArray2.Length != 2)
                    throw new ArgumentException(Properties.Resources.GeometryConverter_TextParseFailed, "X,Y");

                pc.Add(new MapPoint(numArray2[0], numArray2[1]));
            }
            return pc;
        }

        private string convertToString(object value)
        {
            if (value is PointCollection)
            {
                PointCollection pc = (PointCollection)value;
                CultureInfo invariantCulture = CultureInfo.InvariantCulture;
                StringBuilder pcStr = new StringBuilder();
                foreach (MapPoint pos in pc)
                {
                    if (pcStr.Length > 0) pcStr.Append(' ');
                    // The invariant culture keeps a period as the decimal mark, so the output
                    // parses back through convertFromString on any locale.
                    pcStr.AppendFormat(invariantCulture, "{0},{1}", pos.X,pos.Y);
                }
                return pcStr.ToString();                
            }
            throw new NotSupportedException();
        }
    }
}
