/*
 * Two permission levels: Workflow, value 0, and AppLogin, value 1.
 */
namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Security
{
    public enum PermissionsLevel
    {
        Workflow,
        AppLogin
    }
}
