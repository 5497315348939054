/*
 * Code-behind for a page open only to site administrators, with no server logic of its own:
 * Page_Load is empty, so the page shows only what its markup renders.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;


namespace ESRI.ArcGIS.Mapping.SharePoint.Layouts.ESRI.ArcGIS.Mapping.SharePoint.pages
{
    public class ViewExtension : LayoutsPageBase
    {
        protected System.Web.UI.WebControls.Literal ltPageTitle;
        protected System.Web.UI.WebControls.Literal ltPageTitleInTitleArea;
        protected override bool RequireSiteAdministrator
        {
            get
            {
                return true;
            }
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
    }
}
