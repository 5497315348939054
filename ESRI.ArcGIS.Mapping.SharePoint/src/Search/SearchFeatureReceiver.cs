using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ESRI.ArcGIS.Mapping.SharePoint.Search
{
    /// <summary>
    /// Receiver of the site-scoped search feature. Activation first adds the farm's managed
    /// properties, which the result source's transform queries, then provisions the site
    /// collection's location search pieces on its root web.
    /// </summary>
    public class SearchFeatureReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSite site = (SPSite)properties.Feature.Parent;
            SearchFeatureProvisioner.ProvisionSchemasforSearch(SPFarm.Local);
            SearchFeatureProvisioner.Provision(site.RootWeb);
        }
    }
}
