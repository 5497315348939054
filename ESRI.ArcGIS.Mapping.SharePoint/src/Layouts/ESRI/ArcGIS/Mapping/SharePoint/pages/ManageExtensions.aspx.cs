/*
 * Site-admin page for managing extensions. Page_Load first adds the picker scripts that suit the
 * site's compatibility level. On postback it either stores an uploaded file or imports an
 * extension from an address posted in a hidden field. It always republishes the configuration
 * string to the client. Upload and import errors go into hdnErrorMsg rather than to an error page.
 */
using System;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Globalization;


namespace ESRI.ArcGIS.Mapping.SharePoint.Layouts.ESRI.ArcGIS.Mapping.SharePoint.pages
{
    public class ManageExtensions : LayoutsPageBase
    {
        protected HiddenField hdnConfigurationSettings;
        protected HiddenField hdnExtensionFromAddress;
        protected HiddenField hdnErrorMsg;
        protected FileUpload fileUpload;
        protected Button fromAddress;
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
            // Level 14 sites load AssetPickers.js from a folder named by the UI culture's LCID;
            // all others load sp.init.js and the sp.res resources from /_layouts/15.
            if (SPContext.Current.Site.CompatibilityLevel == 14)
            {
                this.Page.Header.Controls.Add(new LiteralControl(string.Format("<script type=\"text/javascript\" src=\"/_layouts/{0}/AssetPickers.js\"></script>", CultureInfo.CurrentUICulture.LCID)));
            }
            else
            {
                this.Page.Header.Controls.Add(new LiteralControl("<script type=\"text/javascript\" src=\"/_layouts/15/sp.init.js\"></script>" + string.Format("<script src=\"/_layouts/15/ScriptResx.ashx?name=sp.res&culture={0}\"></script>", CultureInfo.CurrentUICulture.Name)));
            }
            if (this.Page.IsPostBack)
            {
                try
                {
                    // A non-empty uploaded file takes priority; the address field is read only
                    // when no file content was posted.
                    if (Request.Files != null && Request.Files.Count > 0 && ((Page)this.Page).Request.Files[0].ContentLength > 0)
                    {
                        System.Web.HttpPostedFile uploadFile = ((Page)this.Page).Request.Files[0];
                        ManageExtensionsHelper.UploadExtensionsInDocumentLibrary(uploadFile);
                    }
                    else if (!string.IsNullOrEmpty(hdnExtensionFromAddress.Value))
                    {
                        ManageExtensionsHelper.PopulateExtensionFromAddress(hdnExtensionFromAddress.Value);
                        // Cleared so a later postback does not import the same address again.
                        hdnExtensionFromAddress.Value = null;
                    }

                }
                catch (Exception ex)
                {
                    hdnErrorMsg.Value = ex.Message;
                }
            }
            // Runs after the postback handling, so the value reflects any upload or import just
            // done.
            hdnConfigurationSettings.Value = ManageExtensionsHelper.GetConfigurationStr();            
        }
    }
}
