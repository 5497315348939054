using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Mapping.PlaceNameLookup
{
    /// <summary>
    /// Looks places up in a public hosted layer, for a batch of items at once, and hands on all
    /// matches as one feature set JSON in which each match's FID is the Id of its item.
    /// </summary>
    public class HostedPlaceNameLookupHelper : FeatureLayerLookupHelper
    {
        public HostedPlaceNameLookupHelper(string url, IEnumerable<string> fields, IDictionary<string, string> fieldTypes, IEnumerable<string> outFields)
            : base(url, fieldTypes, fields.ToArray(), outFields == null ? null : outFields.ToArray())
        {
        }

        /// <summary>
        /// onResult gets the matches; JSON without "spatialReference" means none matched. A query
        /// that fails calls onError instead.
        /// </summary>
        public void DoLookup(IEnumerable<LookupItem> items, Action<string> onResult, Action onError)
        {
            List<Graphic> matches = new List<Graphic>();
            try
            {
                foreach (LookupItem item in items)
                {
                    foreach (Graphic graphic in Find(item, null))
                    {
                        graphic.Attributes["FID"] = item.Id;
                        matches.Add(graphic);
                    }
                }
            }
            catch (Exception)
            {
                onError();
                return;
            }
            onResult(new FeatureSet(matches).ToJson());
        }
    }
}
