/*
 * Serializes a list of geoprocessing parameters as a JSON array, delegating each element to its
 * own ToJson.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// A kind of GPMultiValue for the type of GPParameter. 
    /// It is used in the input for the Geoprocessor service
    /// </summary>
    public class GPMultiValue<T> : GPParameter where T : GPParameter
    {
        public IEnumerable<T> Value { get; set; }

        public GPMultiValue(string name, IEnumerable<T> value) : base(name)
		{
			Value = value;
		}

        internal override string ToJson()
        {
            StringBuilder json = new StringBuilder("[");
            if (Value != null)
            {
                foreach (var item in Value)
                {
                    // Length above 1 means an item follows the opening bracket, so a comma is
                    // needed; a null or empty Value yields [].
                    if (json.Length > 1)
                    {
                        json.Append(',');
                    }
                    if (item == null)
                    {
                        json.Append("null");
                    }
                    else if (item is GPString)
                    {
                        // GPString output is encoded and quoted; other items go in as returned, so
                        // two items a and b give [a,b].
                        json.AppendFormat("\"{0}\"", JsonWriter.EncodeString(item.ToJson()));
                    }
                    else
                    {
                        json.AppendFormat("{0}", item.ToJson());
                    }
                }
            }
            json.Append(']');
            return json.ToString();
        }
    }
}
