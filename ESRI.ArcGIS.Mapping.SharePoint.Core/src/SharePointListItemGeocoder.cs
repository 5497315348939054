/*
 * Geocodes a SharePoint list item. It builds an address from the item's mapped fields, sends it to
 * the configured locator, and stores the candidates and the chosen match back on the item.
 * GeocodeListItem registers the AGOL request creator, retries with TokenProvider tokens on token
 * errors, and projects results to WGS 84 through a geometry service when needed.
 * UpdateListItemWithLocatorCandidates then writes the JSON location value and passes the winner's
 * coordinates to UpdateListItemForCoordinateCols, which may also run data enrichment.
 */
namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    using ESRI.ArcGIS.Client.Geometry;
    using ESRI.ArcGIS.Client.Tasks;
    using ESRI.ArcGIS.Mapping.Core;
    using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;
    using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;

    public class SharePointListItemGeocoder
    {
        /// <summary>
        /// Returns only the comma-joined address text; the built parameters are discarded and no
        /// request is made. Returns null when the item, the configuration or LocatorInfo is null.
        /// </summary>
        public string GetAddressForItem(SPListItem listItem, LocationFieldConfiguration configuration)
        {
            if (listItem == null || configuration == null || configuration.LocatorInfo == null)
            {
                return null;
            }

            string address;
            GetAddressToLocationParametersForListItem(listItem, configuration, out address);

            return address;
        }

        /// <summary>
        /// Returns the value written to the item's location field. Returns null when inputs are
        /// missing, the locator returns null, projection is needed but no geometry service URL is
        /// set, or the list has no usable location field. totalAddressCandidates counts what the
        /// locator returned before projection.
        /// </summary>
        public LocationOnMapColumnValue GeocodeListItem(SPListItem listItem, LocationFieldConfiguration configuration, out int totalAddressCandidates, out string address)
        {
            // Read before the null check so the token retries below can reach the site through the
            // list's parent web.
            SPList sPList = listItem != null ? listItem.ParentList : null;
            totalAddressCandidates = 0;
            address = null;

            if (listItem == null || configuration == null || configuration.LocatorInfo == null)
                return null;

            // Requests whose URL starts with the locator URL are built by the AGOL creator. The
            // registration is process-wide; RegisterPrefix returns false and keeps the existing
            // creator when the prefix is already registered.
            WebRequest.RegisterPrefix(configuration.LocatorInfo.Url, AGOLWebRequestUtility.AGOLWebRequestCreator);
            List<AddressCandidate> candidates = null;

            var locator = new Locator { Url = configuration.LocatorInfo.Url };

            AddressToLocationsParameters parameters = GetAddressToLocationParametersForListItem(listItem, configuration, out address);
            // Asks for WGS 84 output so that, when the service honors it, the projection step
            // below is skipped.
            parameters.OutSpatialReference = SPConstants.GCSSpatialReference;
            
            try
            {
                candidates = locator.AddressToLocations(parameters);
            }
            catch(Exception e)
            {
                // Any error whose message contains "invalid" or "token", in any letter case, is
                // taken as an authentication failure and retried. Every other error is rethrown.
                string inValidToken = e.Message.ToLower();
                if(inValidToken.Contains("invalid") || inValidToken.Contains("token"))
                {
                    try
                    {
                        // The second attempt uses TokenProvider.GetToken with false. An empty
                        // token throws, and the handler below catches that exception like any
                        // other failure of this attempt.
                        string token = TokenProvider.GetToken(sPList.ParentWeb.Site, false);
                        if (!string.IsNullOrEmpty(token))
                        {
                            locator.Token = token;
                            candidates = locator.AddressToLocations(parameters);
                        }
                        else
                        {
                            throw new Exception(string.Format(Strings.TokenGenerationFailed, e.Message));
                        }
                    }
                    catch(Exception appwideErr)
                    {
                        string inValidTokenApp = appwideErr.Message.ToLower();
                        // If the second attempt's error also mentions invalid or token, a third
                        // attempt uses GetToken with true. For an empty token, this depends on the
                        // TokenGenerationFailed text. Other errors are rethrown.
                        if(inValidTokenApp.Contains("invalid") || inValidTokenApp.Contains("token"))
                        {
                            try
                            {
                                string token = TokenProvider.GetToken(sPList.ParentWeb.Site, true);
                                if (!string.IsNullOrEmpty(token))
                                {
                                    locator.Token = token;
                                    candidates = locator.AddressToLocations(parameters);
                                }
                                else
                                {
                                    throw new Exception(string.Format(Strings.TokenGenerationFailed, appwideErr.Message));
                                }
                            }
                            catch(Exception tokenGenErr)
                            {
                                // Every failure of the third attempt, including one unrelated to
                                // tokens, is reported as a token generation failure that carries
                                // the inner message.
                                throw new Exception(string.Format(Strings.TokenGenerationFailed, tokenGenErr.Message));
                            }
                        }
                        else
                        {
                            throw appwideErr;
                        }
                    }
                }
                else
                {
                    throw e;
                }
            }

            if(candidates != null)
            {
                totalAddressCandidates = candidates.Count;

                // Whether to project is decided by the first candidate that has a location. An
                // empty list skips projection and goes straight to the update, which throws when
                // there are no candidates.
                if (!IsGCSSpecialReference(candidates) && totalAddressCandidates > 0)  // need to project      
                {
                    if (!string.IsNullOrEmpty(configuration.GeometryServiceUrl))
                    {


                        var helper = new GeometryServiceOperationHelper(configuration.GeometryServiceUrl);

                        foreach (var adc in candidates)
                        {
                            // A candidate with no spatial reference gets the locator's, or WGS 84
                            // when the locator has none, so the geometry service knows the input
                            // system.
                            if (adc.Location != null && adc.Location.SpatialReference == null)
                            {
                                if (configuration.LocatorInfo.SpatialReference != null)
                                {

                                    adc.Location.SpatialReference = configuration.LocatorInfo.SpatialReference;
                                }
                                else
                                {
                                    adc.Location.SpatialReference = SPConstants.GCSSpatialReference;
                                }
                            }

                        }

                        candidates = helper.ProjectAddressCandidates(candidates, SPConstants.GCSSpatialReference);
                    }
                    else
                    {
                        //return null as we got geocoding results but with a project Spatial Reference and no geometry service url available to perform the project operation 
                        return null;
                    }
                }
                return UpdateListItemWithLocatorCandidates(listItem, candidates, address);
            }
            return null;
        }

      

        /// <summary>
        /// Only the first candidate with a location decides. For locations [none, 4326, 3857] it
        /// returns true. It returns false when no candidate has a location or when that first
        /// candidate lacks a spatial reference.
        /// </summary>
        private bool IsGCSSpecialReference(List<AddressCandidate> candidates)
        {
            foreach (var candidate in candidates)
            {
                if (candidate.Location != null)
                {
                    return candidate.Location.SpatialReference != null && candidate.Location.SpatialReference.Equals(SPConstants.GCSSpatialReference);
                }
            }

            return false;
        }

        /// <summary>
        /// Requires the parent list to have a field of the location type; without one, nothing is
        /// written and null is returned. An empty candidate list throws
        /// AddressMatchingEmptyGeometryError.
        /// </summary>
        private LocationOnMapColumnValue UpdateListItemWithLocatorCandidates(SPListItem listItem, List<AddressCandidate> candidates, string address)
        {
            if (listItem == null || candidates == null || listItem.ParentList == null)
                return null;


            if (candidates.Count > 0)
            {

                ILocationOnMapCustomField locationField = null;
                var parentList = listItem.ParentList;
                if(parentList != null)
                {
                     // Takes the first field with the location type name, cast to
                     // ILocationOnMapCustomField. Its configuration drives the winner choice and
                     // the coordinate columns.
                     locationField = SharepointUtils.GetFirstFieldOfTypeName(parentList, SPConstants.LocationOnMapCustomFieldTypeName) as ILocationOnMapCustomField;
                    if (locationField != null && locationField.LocationFieldConfiguration != null)
                    {

                        // Keeps every candidate, the chosen one and the address text; the whole
                        // value is serialized as JSON into the location field.
                        var result = new LocationOnMapColumnValue
                        {
                            AddressCandidates = new List<AddressCandidateExtension>(),
                            LastGeocodedAddress = address
                        };

                        foreach (var candidate in candidates)
                        {
                            result.AddressCandidates.Add(new AddressCandidateExtension(candidate));
                        }

                        var winnerCandidate = getBestMatchCandidate(candidates,locationField.LocationFieldConfiguration.LocatorInfo);
                        result.SelectedCandidate = new AddressCandidateExtension(winnerCandidate);

                        try
                        {
                            var locationColumn = listItem[locationField.Id]; // check if we are unable to open the list item in edit mode (as field will not exist in schema)
                            listItem[locationField.Id] =  JsonSerializer.Serialize<LocationOnMapColumnValue>(result);



                            // Saved before the coordinate columns are handled, so the JSON stays
                            // stored even if the columns cannot be ensured and null is returned.
                            listItem.Update();


                            if (locationField.LocationFieldConfiguration.CoordinateFieldsMapping == null)
                            {
                                // Ensures EnsureShapeColumnsForListExist receives a configuration
                                // whose mapping is not null.
                                locationField.LocationFieldConfiguration.CoordinateFieldsMapping = new CoordinateFieldsMapping();
                            }

                            string xColumn;
                            string yColumn;
                            bool shapeXIsText, shapeYIsText;
                            // Yields the X and Y column names and whether each is a text column.
                            // When it returns false, the method falls through to null.
                            if (SharepointUtils.EnsureShapeColumnsForListExist(listItem.ParentList, locationField.LocationFieldConfiguration, out xColumn, out yColumn, out shapeXIsText, out shapeYIsText))
                            {


                                if (winnerCandidate != null && winnerCandidate.Location != null)
                                {
                                    UpdateListItemForCoordinateCols(listItem, xColumn, yColumn, shapeXIsText, shapeYIsText, winnerCandidate.Location.X, winnerCandidate.Location.Y, (winnerCandidate.Score.ToString() + "%"));
                                   
                                }
                                return result;

                            }
                        }
                        catch(SPException e)
                        {
                            // Only an SPException with this one error code is swallowed, which
                            // ends in a null return; any other is rethrown.
                            if(e.ErrorCode != -2130575305)
                            {
                                throw e; 
                            }

                        }

                        //FieldName does not exists in schema

                    }
                }
                
            }
            else
            {
                throw new Exception(Strings.AddressMatchingEmptyGeometryError);
            }
            return null;

        }

        /// <summary>
        /// Text columns get ToString, which uses the current culture's decimal separator; number
        /// columns get the double itself.
        /// </summary>
        private void UpdateListItemForCoordinateCols(SPListItem listItem, string xCol, string yCol, bool shapeXIsText, bool shapeYIsText, double x, double y, string score)
        {

            if (shapeXIsText)
            {
                listItem[xCol] = x.ToString(); 
            }
            else
            {
                listItem[xCol] = x;
            }

            if (shapeYIsText)
            {
               listItem[yCol] =y.ToString(); 
            }
            else
            {
                listItem[yCol] = y;
            }
            // Sets Editor to the current user only when an SPContext with a current user exists,
            // as in a web request. Code running without a context skips this.
            if (SPContext.Current != null && SPContext.Current.Web != null && SPContext.Current.Web.CurrentUser != null)
            {
                listItem[SPBuiltInFieldId.Editor] = SPContext.Current.Web.CurrentUser.ID;
            }
            // Coordinates are saved before enrichment, so they persist even if enrichment then
            // fails.
            listItem.Update();

            try
            {
                // Lists whose ListType property is ConnectedList skip enrichment. Other lists
                // enrich only when a DataEnrichParameter property exists, passing the point as WGS
                // 84, and are saved again.
                if (SPListExtensions.GetRootFolderProperty(listItem.ParentList, SPConstants.ListType) == null || (string)SPListExtensions.GetRootFolderProperty(listItem.ParentList, SPConstants.ListType) != "ConnectedList")
                {
                    if (SPListExtensions.GetRootFolderProperty(listItem.ParentList, SPConstants.DataEnrichParameter) != null)
                    {
                        GeoEnrichmentSharePointHelper.EnrichDataWithGeometry(listItem, new MapPoint(x, y, SPConstants.GCSSpatialReference));
                    }

                    listItem.Update();
                }
            }
            catch (Exception e)
            {
                // Any failure in this block, including the second Update, is rethrown with the
                // enrichment failure text placed before the inner message.
                throw new Exception(string.Format("{0} {1}", Strings.DataEnrichmentFailMessage, e.Message));
            }

           
        }

        /// <summary>
        /// For locator types other than Bing, the strict greater-than keeps the earliest of equal
        /// scores: scores [80, 95, 95] pick index 1. Null or empty input gives null.
        /// </summary>
        private AddressCandidate getBestMatchCandidate(List<AddressCandidate> candidates, LocatorInfo info)
        {
            AddressCandidate retVal = null;
            if (info != null && info.LocatorType == LocatorType.BING)
            {
                if(candidates != null && candidates.Count > 0)
                {
                    retVal = candidates[0]; //Bing store's the best match as the first in the set
                }

            }
            else
            {
                if (candidates != null && candidates.Count > 0)
                {
                    retVal = candidates[0];
                    foreach (var candidate in candidates)     //Otherwise the candidate with the highest score is considered as the best candidate.
                    {
                        if (candidate.Score > retVal.Score)
                            retVal = candidate;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Each mapping pairs a locator address field (Key) with a list field name (Value).
        /// Mappings keyed None, mappings with no list field, and fields that read as empty are
        /// skipped. The address string joins end-trimmed values with commas, while the parameters
        /// keep the raw values: values "A " and "B" give "A,B".
        /// </summary>
        private AddressToLocationsParameters GetAddressToLocationParametersForListItem(SPListItem sPListItem, LocationFieldConfiguration configuration, out string address)
        {
            StringBuilder addressBuilder = new StringBuilder();
            AddressToLocationsParameters parameter = new AddressToLocationsParameters();

            foreach (var mapping in configuration.AddressFieldsMapping)
            {
                if (mapping.Key != SPConstants.None && !string.IsNullOrEmpty(mapping.Value))
                {
                    string value = SharepointUtils.GetFieldValueForListItem(sPListItem, mapping.Value);

                    if (!string.IsNullOrEmpty(value))
                    {
                        addressBuilder.AppendFormat("{0},", value.TrimEnd());
                        parameter.Address.Add(mapping.Key, value);
                    }
                }
            }

            address = addressBuilder.ToString();
            // Drops the trailing comma; with no usable fields the address stays empty.
            if (address.Length > 0)
                address = address.Remove(address.Length - 1);

            return parameter;
        }

        /// <summary>
        /// Builds an address from six parts in a fixed order. Each part comes from its mapped
        /// field, or from a list field named like the part when it is unmapped, mapped to None or
        /// mapped to an empty name. Values are joined with commas untrimmed, so only Address "A"
        /// and City "B" give "A,B".
        /// </summary>
        private string getAddressForBingLocator(SPListItem item, Dictionary<string, string> addressMapping)
        {
            if (item == null) return null;
            StringBuilder sb = new StringBuilder();

            string[] fields = new string[] { "Address", "City", "State", "Zip", "Zip4", "Country" };

            foreach (var field in fields)
            {
                string mappedField = null;
                string fieldValue = null;
                if (addressMapping != null && addressMapping.TryGetValue(field, out mappedField) && mappedField != SPConstants.None)
                {
                    fieldValue = SharepointUtils.GetFieldValueForListItem(item, mappedField);
                }
                if (string.IsNullOrEmpty(mappedField) || mappedField == SPConstants.None)
                {
                    fieldValue = SharepointUtils.GetFieldValueForListItem(item, field);
                }
                if (!string.IsNullOrEmpty(fieldValue))
                {
                    sb.AppendFormat("{0},", fieldValue);
                }
            }
            var retVal = sb.ToString();
            if (retVal.Length > 0)
                retVal = retVal.Remove(retVal.Length - 1);

            return retVal;
        }
    }
}
