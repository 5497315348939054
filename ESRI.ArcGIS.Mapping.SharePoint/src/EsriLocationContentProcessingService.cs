/*
 * Turns location text on a crawled search item into numeric coordinate lists for the search index.
 * ProcessItem looks up the EsriMultiLocation and EsriShape string properties. Each is parsed as
 * JSON by ProcessEsriMultiLocation, with a single shape wrapped in brackets first, and the parser
 * appends EsriShapeX and EsriShapeY decimal lists to one ProcessedItem held by the service. That
 * holder is cleared at the start of each ProcessItem call and the same instance is returned, so
 * its contents describe only the latest item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Microsoft.Office.Server.Search.ContentProcessingEnrichment;
using Microsoft.Office.Server.Search.ContentProcessingEnrichment.PropertyTypes;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ESRI.ArcGIS.Mapping.SharePoint
{
    /// <summary>
    /// Implementation of content enrichment service
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class EsriLocationContentProcessingService : IContentProcessingEnrichmentService
    {
        /// <summary>
        /// One serializer serves every call. DeserializeObject returns JSON arrays as object
        /// sequences and JSON objects as string-keyed dictionaries, which the parsing below relies
        /// on.
        /// </summary>
        private JavaScriptSerializer serializer = new JavaScriptSerializer();

        /// <summary>
        /// The single result object returned by ProcessItem; its property list is created once and
        /// emptied, not replaced, on each call.
        /// </summary>
        private readonly ProcessedItem processedItemHolder = new ProcessedItem()
        {
            ItemProperties = new List<AbstractProperty>()
        };

        private const int UnexpectedType = 1;
        private const int UnexpectedError = 2;
        
        /// <summary>
        /// Process the input multi location data
        /// </summary>
        /// <param name="managedPropertyValue"></param>
        /// <param name="processedItemHolder"></param>
        private void ProcessEsriMultiLocation(string managedPropertyValue, ProcessedItem processedItemHolder)
        {
            object temp;
            try
            {
                // The whole text is upper-cased before parsing so keys written as x or y still
                // match X and Y; for example [{"x":1.5,"y":2}] becomes [{"X":1.5,"Y":2}].
                temp = serializer.DeserializeObject(managedPropertyValue.ToUpper());
            }
            catch
            {
                // Text that is not valid JSON leaves temp null, so nothing is added.
                temp = null;
            }
            if (temp != null)
            {
                // Only a JSON array passes this cast; a lone object or scalar adds nothing.
                var objects = temp as IEnumerable<object>;
                if (objects != null)
                {
                    // An empty array adds nothing, but a non-empty one adds both lists even when
                    // none of its entries had both coordinates.
                    if (objects.Count() > 0)
                    {
                        List<decimal> X = new List<decimal>();
                        List<decimal> Y = new List<decimal>();
                        foreach (var t in objects)
                        {
                            var dic = t as Dictionary<string, object>;
                            // Entries lacking X or Y are skipped, so X and Y stay the same length
                            // and in matching order.
                            if (dic.ContainsKey("X") && dic.ContainsKey("Y"))
                            {
                                // InvariantCulture makes numeric strings parse with a dot as
                                // decimal separator on any server locale; the example above yields
                                // X = [1.5] and Y = [2].
                                X.Add(Convert.ToDecimal(dic["X"], CultureInfo.InvariantCulture));
                                Y.Add(Convert.ToDecimal(dic["Y"], CultureInfo.InvariantCulture));
                            }
                        }
                        processedItemHolder.ItemProperties.Add(new Property<List<decimal>>() { Name = "EsriShapeX", Value = X });
                        processedItemHolder.ItemProperties.Add(new Property<List<decimal>>() { Name = "EsriShapeY", Value = Y });
                    }
                }
            }
        }

        /// <summary>
        /// Process the input singel location data.
        /// </summary>
        /// <param name="managedPropertyValue"></param>
        /// <param name="processedItemHolder"></param>
        private void ProcessEsriShape(string managedPropertyValue, ProcessedItem processedItemHolder)
        {
            // A single location is processed as a list holding that one location.
            ProcessEsriMultiLocation("[" + managedPropertyValue + "]", processedItemHolder);
        }

        /// <summary>
        /// Process the input item
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public ProcessedItem ProcessItem(Item item)
        {
            // Reset the shared holder so nothing from the previous item carries over.
            processedItemHolder.ErrorCode = 0;
            processedItemHolder.ItemProperties.Clear();
            if (item.ItemProperties.Count > 0)
            {
                // Exceptions inside are swallowed: the item comes back with ErrorCode 0 and
                // whatever properties were added before the failure.
                try
                {
                    // Each lookup takes the first property of that name; the as cast gives null
                    // when it is not a string property, and that input is then skipped.
                    Property<string> multipartProperyValue = item.ItemProperties.FirstOrDefault(i => i.Name == "EsriMultiLocation") as Property<string>;
                    Property<string> singleShapeValue = item.ItemProperties.FirstOrDefault(i => i.Name == "EsriShape") as Property<string>;
                    if (multipartProperyValue != null)
                        ProcessEsriMultiLocation(((Property<string>)multipartProperyValue).Value, processedItemHolder);
                    // Runs after the multi-location step, so an item carrying both gets two
                    // EsriShapeX and two EsriShapeY entries, multi-location first.
                    if (singleShapeValue != null)
                        ProcessEsriShape(((Property<string>)singleShapeValue).Value, processedItemHolder);
                }
                catch (Exception)
                {
                }
            }
            return processedItemHolder;
        }
    }
}
