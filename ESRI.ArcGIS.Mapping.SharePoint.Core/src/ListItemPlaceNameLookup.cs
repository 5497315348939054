/*
 * Geocodes a SharePoint list item. An address string is built from the mapped columns and saved as
 * the item's last geocoded address in its location column. If the list has a shape column, the
 * place is then looked up and the geometry JSON is written there. The lookup uses a custom "http"
 * feature-layer source, retrying with server tokens, or otherwise a hosted place-name service. A
 * match also geo-enriches the item, and failures surface as exceptions carrying localized
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.SharePoint;

using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Mapping.PlaceNameLookup;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    public class ListItemPlaceNameLookup
    {
        /// <summary>
        /// The item that is read for address values and written with the geocoding results; it is
        /// fixed at construction.
        /// </summary>
        private readonly SPListItem listItem;
        private readonly ILocationOnMapCustomField locationField;
        private string currentLocationData;
        public LocationFieldConfiguration configuration;
        public SPSite site;

        /// <summary>
        /// Any argument may be null; configuration is taken from the location field, and a null
        /// field leaves it null and disables every lookup.
        /// </summary>
        public ListItemPlaceNameLookup(SPListItem listItem, ILocationOnMapCustomField locationField, SPSite site)
        {
            this.locationField = locationField;
            this.listItem = listItem;
            this.configuration = (locationField != null) ? locationField.LocationFieldConfiguration : null;
            this.site = site;
        }

        public string CurrentLocationData
        {
            get
            {
                // Computed at most once: after a non-null result it is cached. Each mapping value
                // names a list column, and those column values are joined with commas, so columns
                // holding "a" and "b" give "a,b". An empty mapping makes Aggregate throw
                // InvalidOperationException.
                if (currentLocationData == null && listItem != null && configuration != null && configuration.AddressFieldsMapping != null)
                {
                    // Build the address string to be sent to the Locate URL endpoint
                    currentLocationData = configuration.AddressFieldsMapping.Select(p => SharepointUtils.GetFieldValueForListItem(listItem, p.Value)).Aggregate((s1, s2) => s1 + "," + s2);
                }
                // Null when the item, configuration or mapping is missing; a null result is
                // recomputed on the next read.
                return currentLocationData;
            }
        }

        /// <summary>
        /// The location column is serialized and saved before any lookup starts, so the last
        /// geocoded address is stored even if the later lookup throws. The out value is null only
        /// when the item or field is missing.
        /// </summary>
        public void LookupAndUpdateListItem(out LocationOnMapColumnValue locationOnMapColumnValue)
        {
            if (listItem == null || locationField == null)
            {
                locationOnMapColumnValue = null;
                return;
            }

            locationOnMapColumnValue = new LocationOnMapColumnValue { LastGeocodedAddress = CurrentLocationData };

            listItem[locationField.Id] = ESRI.ArcGIS.Mapping.Core.JsonSerializer.Serialize<LocationOnMapColumnValue>(locationOnMapColumnValue);
            listItem.Update();

            // The place lookup runs only when the parent list has a shape column.
            var shapefileField = SharepointUtils.GetShapeColumn(listItem.ParentList);
            if (shapefileField != null)
            {
                // The callback receives serialized geometry, stores it in the shape column,
                // records the current user as Editor when a request context exists, and saves the
                // item again.
                FindPlace((json) =>
                {
                    listItem[shapefileField.Id] = json;
                    if (SPContext.Current != null && SPContext.Current.Web != null && SPContext.Current.Web.CurrentUser != null)
                        listItem[SPBuiltInFieldId.Editor] = SPContext.Current.Web.CurrentUser.ID;
                    listItem.Update();
                }
                );
            }
        }

        /// <summary>
        /// Uses the lookup field names and types, the field names and the out-field ids;
        /// ToDictionary throws on duplicate field names. An empty token means the request is sent
        /// without one.
        /// </summary>
        private void PerformFind(LookupItem lookupItem, string token, Action<string> callback)
        {
            var helper = new FeatureLayerLookupHelper(this.configuration.PlaceNameLookupInfo.Source,
                                   configuration.PlaceNameLookupInfo.Fields.ToDictionary(k=> k.Name, v=> v.Type), 
                                   configuration.PlaceNameLookupInfo.Fields.Select(p => p.Name).ToArray(), 
                                   configuration.PlaceNameLookupInfo.OutFields.Select(p => p.Id).ToArray());
            helper.DoLookup(new []{lookupItem}, token,
                 graphic =>
                 {
                     if (graphic != null && graphic.Geometry != null)
                     {
                         // The shape column is written and saved before enrichment, so an
                         // enrichment error thrown afterwards leaves the geometry in place.
                         callback(ESRI.ArcGIS.Mapping.Core.JavaScriptGeometrySerializer.Serialize(graphic.Geometry));
                         GeoEnrichListItem(this.listItem, graphic.Geometry);
                         try
                         {
                             GeoEnrichmentSharePointHelper.EnrichDataWithLookupAttributes(this.listItem, configuration.PlaceNameLookupInfo.OutFields, graphic.Attributes);
                         }
                         catch(Exception ex)
                         {
                             // Rethrown as a plain Exception that keeps only the original message.
                             throw new Exception(ex.Message);
                         }
                     }
                     else
                     {
                         throw new Exception(Strings.CustomLocationEmptyGeometryError);
                     }
                 });
        }

        private void FindPlace(Action<string> callback)
        {
            // Without lookup info or lookup fields the method returns and the shape column stays
            // unchanged.
            if (configuration == null || configuration.PlaceNameLookupInfo == null || configuration.PlaceNameLookupInfo.Fields == null)
                return;

            LookupItem lookupItem = new LookupItem();
            lookupItem.LookupValues = new Dictionary<string, object>();

            // Each lookup field is resolved through AddressFieldsMapping to a list column; for
            // example, lookup field City mapped to column Town takes the item's Town value as a
            // string. An unmapped field or absent column sends an empty string.
            foreach (string field in configuration.PlaceNameLookupInfo.Fields.Select(p => p.Name))
            {
                string fieldName;
                if (configuration.AddressFieldsMapping.TryGetValue(field, out fieldName) && listItem.Fields.ContainsField(fieldName))
                    lookupItem.LookupValues[field] = Convert.ToString(listItem[fieldName]);
                else
                    lookupItem.LookupValues[field] = string.Empty;
            }
            
            // Only custom sources whose address starts with "http" (which also covers "https")
            // take the feature-layer path with token retries; all other sources use the hosted
            // helper.
            if (configuration.PlaceNameLookupInfo.Source.StartsWith("http") && configuration.PlaceNameLookupInfo.IsCustom)
            {
                try
                {
                    PerformFind(lookupItem, "", callback);
                }
                catch (Exception ex)
                {
                    // Messages containing "invalid" or "token" in any case are treated as
                    // authentication failures. These trigger a retry with GetServerToken passing
                    // false, and then a second retry passing true. Any other error is rethrown.
                    string message = ex.Message.ToLower();
                    // Acquire a token on invalid
                    if (message.Contains("invalid") || message.Contains("token"))
                    {
                        try
                        {
                            var token = Security.TokenProvider.GetServerToken(site, configuration.PlaceNameLookupInfo.Source, false);
                            if (string.IsNullOrEmpty(token))
                            {
                                // An empty token ends the first retry, and the error message
                                // includes the original failure's message.
                                throw new Exception(string.Format(Strings.TokenGenerationFailed, ex.Message));
                            }
                            PerformFind(lookupItem, token, callback);
                        }
                        catch (Exception ex2)
                        {
                            string errorMsg = ex2.Message.ToLower();
                            if (errorMsg.Contains("invalid") || errorMsg.Contains("token"))
                            {
                                try
                                {
                                    var token = Security.TokenProvider.GetServerToken(site, configuration.PlaceNameLookupInfo.Source, true);
                                    if (!string.IsNullOrEmpty(token))
                                    {
                                        PerformFind(lookupItem, token, callback);
                                    }
                                    else
                                    {
                                        throw new Exception(string.Format(Strings.TokenGenerationFailed, ex2.Message));
                                    }
                                }
                                catch (Exception ex3)
                                {
                                    // Every failure in the final attempt, including an empty
                                    // token, is reported as TokenGenerationFailed with that
                                    // failure's message.
                                    throw new Exception(string.Format(Strings.TokenGenerationFailed, ex3.Message));
                                }
                            }
                            else
                            {
                                throw ex2;
                            }
                        }
                    }
                    else
                    {
                        throw ex;
                    }                    
                }
            }
            else
            {
                // The hosted helper receives only the source and the lookup field names; the last
                // two arguments are null.
                var helper = new HostedPlaceNameLookupHelper(this.configuration.PlaceNameLookupInfo.Source,
                                    configuration.PlaceNameLookupInfo.Fields.Select(p => p.Name), null, null);
                helper.DoLookup(new[] { lookupItem }, featureSetJSON =>
                {
                    // A result without "spatialReference" in its JSON is treated as empty geometry
                    // and raises HostedPlaceEmptyGeometryError.
                    if (featureSetJSON != null && featureSetJSON.Contains("spatialReference"))
                    {
                        FeatureSet result = FeatureSet.FromJson(featureSetJSON);
                        if (result != null && result.Features != null)
                        {
                            foreach (Graphic gr in result.Features)
                            {
                                // Features are matched on their FID attribute against
                                // lookupItem.Id, which this method does not assign.
                                if (lookupItem.Id == (int)gr.Attributes["FID"])
                                {
                                    // A matching feature with null geometry ends the search
                                    // without invoking the callback.
                                    if (gr.Geometry == null)
                                        break;
                                    callback(ESRI.ArcGIS.Mapping.Core.JavaScriptGeometrySerializer.Serialize(gr.Geometry));
                                    try
                                    {
                                        GeoEnrichListItem(this.listItem, gr.Geometry);
                                        break;
                                    }
                                    catch(Exception ex)
                                    {
                                        throw new Exception(ex.Message);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(Strings.HostedPlaceEmptyGeometryError);
                    }
                },
                () =>
                {
                    // The failure callback of the hosted lookup reports a generic lookup error.
                    throw new Exception(Strings.PlaceNameLookUpErrorOccuredMessage);
                });
            }
        }

        /// <summary>
        /// Enrichment works on the listItem field rather than the listitem argument. It runs only
        /// when the root folder's ListType property is absent or not "ConnectedList", and only when
        /// DataEnrichParameter is set.
        /// </summary>
        private void GeoEnrichListItem(SPListItem listitem, ESRI.ArcGIS.Client.Geometry.Geometry geometry)
        {
            try
            {
                if (listItem.ParentList.GetRootFolderProperty("ListType") == null
                    || (string)listItem.ParentList.GetRootFolderProperty("ListType") != "ConnectedList")
                {
                    if (listItem.ParentList.GetRootFolderProperty("DataEnrichParameter") != null)
                    {
                        GeoEnrichmentSharePointHelper.EnrichDataWithGeometry(listItem, geometry);
                    }
                }
            }
            catch (Exception ex)
            {
                // A message containing 110004 is reported as SourceConturyNotCoveredMessage. Every
                // other error is prefixed with DataEnrichmentFailMessage.
                if (ex.Message.Contains("110004"))
                {
                    throw new Exception(Strings.SourceConturyNotCoveredMessage);
                }

                throw new Exception(String.Format("{0} {1}", Strings.DataEnrichmentFailMessage, ex.Message));
            }
        }
    }
}
