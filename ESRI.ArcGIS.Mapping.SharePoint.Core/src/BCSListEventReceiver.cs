using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Runs when a connected list is deleted: the hourly job that fills the list from its table
    /// (BdcTimerJob, named after the list, with the site and web it is in as its properties) is
    /// removed with it.
    /// </summary>
    public class BCSListEventReceiver : SPListEventReceiver
    {
        public override void ListDeleted(SPListEventProperties properties)
        {
            SPWeb web = properties.Web;
            foreach (SPJobDefinition job in web.Site.WebApplication.JobDefinitions.Where(j => j.Name == properties.ListTitle
                && (string)j.Properties["SiteUrl"] == web.Site.Url && (string)j.Properties["WebUrl"] == web.ServerRelativeUrl).ToList())
            {
                job.Delete();
            }
        }
    }
}
