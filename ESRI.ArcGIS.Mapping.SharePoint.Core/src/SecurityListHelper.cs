using System;
using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// The hidden internal storage list, whose root folder properties hold the encryption key.
    /// </summary>
    public static class SecurityListHelper
    {
        /// <summary>
        /// Creates the hidden list when the web lacks it, and returns it.
        /// </summary>
        public static SPList addSecurityList(SPWeb web)
        {
            if (!web.ListExists(ListConstants.SecurityList))
            {
                Guid listId = web.Lists.Add(ListConstants.SecurityList, string.Empty, SPListTemplateType.GenericList);
                SPList newList = web.Lists[listId];
                newList.Hidden = true;
                newList.Update();
            }
            return web.Lists[ListConstants.SecurityList];
        }
    }
}
