using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Provides information about legend items of a layer or of a sublayer  of the layer.
    /// </summary>
    public sealed class LayerLegendInfo
    {
        /// <summary>
        /// Gets or sets the name of the layer .
        /// </summary>
        public string LayerName { get; set; }

        /// <summary>
        /// Gets or sets the description of the layer.
        /// </summary>
        public string LayerDescription { get; set; }

        /// <summary>
        /// Gets or sets the type of the layer. 
        /// </summary>
        public string LayerType { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the sub layer.
        /// </summary>
        public int SubLayerID { get; set; }

        /// <summary>
        /// Gets or sets the minimum scale (the maximum zoom) at which the layer is displayed.
        /// </summary>
        public double MinimumScale { get; set; }

        /// <summary>
        /// Gets or sets the maximum scale (the minimum zoom) at which the layer is displayed.
        /// </summary>
        public double MaximumScale { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the sub layer has been hidden by the legend response.
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// Gets or sets the sub layer legend response information of the layer. 
        /// </summary>
        public IEnumerable<LayerLegendInfo> LayerLegendInfos { get; set; }

        /// <summary>
        /// Gets or sets the information about legend items.
        /// </summary> 
        public IEnumerable<LegendItemInfo> LegendItemInfos { get; set; }

        /// <summary>
        /// Builds the info from one layer entry of a legend response, and returns null for a null
        /// dictionary. Missing keys leave defaults: 0 for the id and scales, and null for the
        /// strings and LegendItemInfos.
        /// </summary>
        internal static LayerLegendInfo FromDictionary(IDictionary<string, object> dictionary, string serviceUrl)
        {
            if (dictionary == null)
                return null;

            var output = new LayerLegendInfo();

            // layerId must be read before legend, because the legend item url is built from
            // SubLayerID.
            if (dictionary.ContainsKey("layerId"))
                output.SubLayerID = Convert.ToInt32(dictionary["layerId"]);

            // A layerName or layerType that is not a string becomes null.
            if (dictionary.ContainsKey("layerName"))
                output.LayerName = dictionary["layerName"] as string;

            if (dictionary.ContainsKey("layerType"))
                output.LayerType = dictionary["layerType"] as string;

            if (dictionary.ContainsKey("minScale"))
                output.MinimumScale = Convert.ToDouble(dictionary["minScale"], CultureInfo.InvariantCulture);

            if (dictionary.ContainsKey("maxScale"))
                output.MaximumScale = Convert.ToDouble(dictionary["maxScale"], CultureInfo.InvariantCulture);

            if (dictionary.ContainsKey("legend"))
            {
                // A legend value that is not enumerable is ignored and leaves LegendItemInfos
                // null. An empty list gives an empty collection.
                var list = dictionary["legend"] as IEnumerable;
                if (list != null)
                {
                    // For layerId 2 this gives {serviceUrl}/2. Without a layerId the suffix is /0.
                    var layerUrl = string.Format("{0}/{1}", serviceUrl, output.SubLayerID);
                    var items = new List<LegendItemInfo>();
                    // Each element must be a dictionary, or the foreach cast throws. Items for
                    // which LegendItemInfo.FromDictionary returns null are dropped.
                    foreach (IDictionary<string, object> item in list)
                    {
                        var legendItemInfo = LegendItemInfo.FromDictionary(item, layerUrl);
                        if (legendItemInfo != null)
                            items.Add(legendItemInfo);
                    }

                    output.LegendItemInfos = items;
                }
            }

            return output;
        }
    }
}
