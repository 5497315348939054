/*
 * Serializes a raster function choice to a JSON object: rasterFunction is always written,
 * rasterFunctionArguments only when the dictionary has entries, and variableName only when it is
 * non-empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client
{
    public sealed class RenderingRule
    {
        public string RasterFunctionName { get; set; }
		public IDictionary<string, object> RasterFunctionArguments { get; set; }
        public string VariableName { get; set; }
        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);

            JsonWriter jw = new JsonWriter(sw);
            jw.StartObject();
            jw.WriteProperty("rasterFunction", RasterFunctionName);
            if (RasterFunctionArguments != null && RasterFunctionArguments.Count > 0)
            {
                jw.StartAppendProperty("rasterFunctionArguments");
                jw.StartObject();
                // The first argument goes through WriteProperty and every later one through
                // AppendProperty, the same split the outer object uses between rasterFunction and
                // the properties after it.
                bool append = false;
                foreach (KeyValuePair<string, object> pair in RasterFunctionArguments)
                {
                    if (append)
                        jw.AppendProperty(pair.Key, pair.Value, true);
                    else
                    {
                        append = true;
                        jw.WriteProperty(pair.Key, pair.Value);
                    }
                }

                jw.EndObject();
            }
            if (!string.IsNullOrEmpty(VariableName))
                jw.AppendProperty("variableName", VariableName, true);
            jw.EndObject();

            // The JsonWriter is never disposed here; the text is taken from the StringWriter after
            // flushing.
            sw.Flush();

            return sw.ToString();
        }
    }  
}
