/*
 * Points the shared string-resource lookup at this assembly and its embedded Strings resource, so
 * localized text comes from this project.
 */
using ESRI.ArcGIS.Mapping.Core;
using System.Reflection;
namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    public class StringResourcesManager : StringResourcesManagerBase
    {
        public override Assembly Assembly
        {
            get { return this.GetType().Assembly; }
        }
        public override string ResourceFileName
        {
            get { return "ESRI.ArcGIS.Mapping.SharePoint.WebParts.Resources.Strings"; }
        }
    }
}
