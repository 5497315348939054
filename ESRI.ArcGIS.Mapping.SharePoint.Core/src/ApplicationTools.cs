using SPContext = Microsoft.SharePoint.SPContext;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
}
