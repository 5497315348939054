using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Tasks;
using System.Runtime.Serialization.Json;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// The identify result returned from an Identify Task.
    /// </summary>
    public class IdentifyResult
    {
        /// <summary>
        /// Returns the LayerId of the Layer in which the IdentifyResult belongs to.
        /// </summary>
        public int LayerId { get; set; }

        /// <summary>
        /// Returns the name of the Layer in which the IdentifyResult belongs to.
        /// </summary>
        public string LayerName { get; set; }

        /// <summary>
        /// Returns the feature's value (if a value exists). 
        /// </summary>
        public object Value { get; set; }
       
        /// <summary>
        /// Returns the displayField of the IdentifyResult.
        /// </summary>
        public string DisplayFieldName { get; set; }

        /// <summary>
        /// Returns the feature being identified.
        /// </summary>
        public Graphic Feature { get; set; }

        internal static List<IdentifyResult> fromIdentifyResults(string json)
        {
            try
            {
                List<IdentifyResult> toReturn = new List<IdentifyResult>();
                IdentifyResult idResult = null;
                // geoType carries over between results, so a result without geometryType uses the
                // type from the one before, or Point for the first.
                GeometryType geoType = GeometryType.Point;
                var serializer = new JavaScriptSerializer();
                var jsonObject = serializer.DeserializeObject(json) as System.Collections.Generic.IDictionary<string, object>;
                var jList = jsonObject["results"] as System.Collections.IEnumerable;
                foreach (System.Collections.Generic.IDictionary<string, Object> jResult in jList)
                {
                    idResult = new IdentifyResult();
                    // The cast requires layerId to be deserialized as an int; a missing key or
                    // other type throws and ends in the catch.
                    idResult.LayerId = (int)jResult["layerId"];
                    idResult.LayerName = jResult["layerName"] as string;                   
                    idResult.Value = jResult["value"];
                    idResult.DisplayFieldName = jResult["displayFieldName"] as string;
                    if (jResult.ContainsKey("geometryType"))
                    {
                        geoType = ArcGISJsonReader.ToGeometryType(jResult["geometryType"] as string);
                    }
                    // The feature is read from the whole result object with the geometry type
                    // found so far.
                    idResult.Feature = ArcGISJsonReader.JsonToGraphic(jResult,geoType);
                    toReturn.Add(idResult);
                }

                return toReturn;
            }
            catch{return null;}
        }
    }
}
