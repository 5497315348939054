/*
 * Contract for producing tokens for a site or for a given server URL, each with an optional reset
 * flag, and for reading the site's stored credentials, single values and guest support.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.BusinessData.Infrastructure.SecureStore;
using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    public interface ITokenGenerator
    {
        string GetToken(SPSite site, bool reset = false);
        Boolean GetSupportsGuest(SPSite site);
        string GetCredentialValue(SPSite site, string credentialName);
        string GetServerToken(SPSite site, string serverUrl, bool reset = false);
        Dictionary<string, string> GetCredentials(SPSite site);
    }
}
