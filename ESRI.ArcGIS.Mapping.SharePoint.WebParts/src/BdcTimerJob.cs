using System;
using System.Linq;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.SharedService;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    /// <summary>
    /// The hourly job of a connected list: it adds the rows that the table gained since to the list.
    /// Its site, web and list are kept in its properties, which BCSListEventReceiver reads to remove
    /// the job with its list.
    /// </summary>
    public class BdcTimerJob : SPJobDefinition
    {
        /// <summary>
        /// The timer service recreates a stored job through it.
        /// </summary>
        public BdcTimerJob()
        {
        }

        public BdcTimerJob(string jobName, string siteUrl, string webUrl, string listName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.Job)
        {
            Properties["SiteUrl"] = siteUrl;
            Properties["WebUrl"] = webUrl;
            Properties["ListName"] = listName;
        }

        public override void Execute(Guid targetInstanceId)
        {
            using (SPSite site = new SPSite((string)Properties["SiteUrl"]))
            {
                SPWeb web = site.AllWebs.Cast<SPWeb>().First(w => w.ServerRelativeUrl == (string)Properties["WebUrl"]);
                SPList list = web.Lists[(string)Properties["ListName"]];
                var column = (SPBusinessDataField)list.Fields[(string)list.GetRootFolderProperty(SPConstants.ExternalDataFieldName)];
                BdcService bdcService = SPFarm.Local.Services.GetValue<BdcService>(string.Empty);
                var catalog = bdcService.GetDatabaseBackedMetadataCatalog(SPServiceContext.GetContext(site));
                new BdcConnectListHelper(catalog.GetEntity(column.EntityNamespace, column.EntityName)).populateExternalDataColumn(list);
            }
        }
    }
}
