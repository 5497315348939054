using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ESRI.ArcGIS.Client.Utils
{
    /// <summary>
    /// Extension methods for sequences.
    /// </summary>
    internal static class EnumerableExtension
    {
        /// <summary>
        /// Joins the items into one string, each written with the invariant culture, separated by
        /// the separator; for example the distances 1.5 and 2 give "1.5,2".
        /// </summary>
        public static string Join<T>(this IEnumerable<T> items, char separator = ',')
        {
            StringBuilder builder = new StringBuilder();
            bool first = true;
            foreach (T item in items)
            {
                if (!first)
                    builder.Append(separator);
                first = false;
                builder.Append(string.Format(CultureInfo.InvariantCulture, "{0}", item));
            }
            return builder.ToString();
        }
    }
}
