/*
 * Contract for reading, writing and deleting a site's credentials as name-value string pairs;
 * reads take the field names wanted.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    public interface IStoreProvider
    {
        Dictionary<string, string> GetCredentials(SPSite site, string[] fields);
        void SetCredentials(SPSite site, Dictionary<string, string> credentials);
        void DeleteCredentials(SPSite site);
    }
}
