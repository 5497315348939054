/*
 * Hosts a wizard in an iframe for linking a workflow to external database data, and gives the
 * wizard two page methods that list database tables and their fields. Page_Load reads the
 * connection and proxy settings from the root web's configuration list. It builds the hosted
 * page's URL from those settings and the client IDs of the hidden fields. On first load it also
 * fills two hidden fields with existing entity metadata and the root web's list titles. OK_Click
 * sends whatever the client put in the hidden fields to the workflow helper and then redirects.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.WebParts;
using ESRI.ArcGIS.Mapping.Core;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;
using System.Web.Script.Services;
using System.Security.Cryptography;
using System.Web.Services.Protocols;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;

namespace ESRI.ArcGIS.Mapping.SharePoint
{
    public class BCSWorkflowAssociationForm : LayoutsPageBase
    {
        protected Button OK;
        protected HiddenField hdnAssociationData;
        protected HiddenField hdnLocationFieldConfiguration;
        protected HiddenField hdnBdcECTMetaData;
        protected HiddenField hdnSharePointListMetaData;
        protected HiddenField hdnDataEnrichmentParameter;
        protected PlaceHolder iframeDiv;
        protected System.Web.UI.WebControls.Literal ltPageTitle;
        protected System.Web.UI.WebControls.Literal ltPageTitleInTitleArea;
        /// <summary>
        /// Only guards normal page requests; the static page methods below skip the page lifecycle,
        /// so each one checks UserIsSiteAdmin itself.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            get
            {
                return true;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
            // If the master page has no ScriptManager, one is added at index 0 so it comes before
            // the controls in the form; in both branches EnablePageMethods must be true or the
            // client gets no PageMethods proxy for GetTables and GetTablesFields.
            if (scriptManager == null)
            {
                scriptManager = new ScriptManager();
                scriptManager.EnablePageMethods = true;
                this.Page.Form.Controls.AddAt(0, scriptManager);
            }
            else
            {
                scriptManager.EnablePageMethods = true;
            }
        }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            // Emits a bare semicolon ahead of the set_path block so that call starts as its own
            // statement.
            ScriptManager.RegisterClientScriptBlock(this, typeof(BCSWorkflowAssociationForm), "semicolon", ";", true);
            // Points the PageMethods proxy at this page's absolute layouts URL, with the hive
            // prefix, so calls reach this page whatever URL the browser shows.
            ScriptManager.RegisterClientScriptBlock(this, typeof(BCSWorkflowAssociationForm), "set_path", string.Format("PageMethods.set_path(\"{0}/_Layouts/{1}ESRI.ArcGIS.Mapping.SharePoint/pages/BCSWorkflowAssociationForm.aspx\");", SPContext.Current.Site.Url, SharepointUtils.GetHivePrefix()), true);
            base.Render(writer);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            string arcgisconnection = "";
            string allowSignInOverHttpProxy = "";
            string EsriMapsProxyUrl = "";
            try
            {
                SPList configSettingList = SPContext.Current.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList];
                // First throws when no item has this title; the catch then sends the user to the
                // error page. The same holds for the next two settings.
                SPListItem item = configSettingList.Items.Cast<SPListItem>().First(item1 => object.Equals(item1[ListConstants.Title], "ArcGISConnection"));
                // A null value becomes the fallback ("", "False" or "proxy.ashx"), and a
                // non-string value becomes null through the as cast.
                arcgisconnection = (item[ListConstants.ConfigurationSettingList_Value] ?? "") as string;

                item = configSettingList.Items.Cast<SPListItem>().First(item1 => object.Equals(item1[ListConstants.Title], "AllowSignInOverHttpProxy"));
                allowSignInOverHttpProxy = (item[ListConstants.ConfigurationSettingList_Value] ?? "False") as string;

                item = configSettingList.Items.Cast<SPListItem>().First(item1 => object.Equals(item1[ListConstants.Title], "EsriMapsProxy"));
                EsriMapsProxyUrl = (item[ListConstants.ConfigurationSettingList_Value] ?? "proxy.ashx") as string;    
               
                // These entries become the hosted page's parameters; the control client IDs are
                // passed so the hosted script can address those hidden fields and the OK button.
                var paramss = new Dictionary<string, string>();
                paramss.Add("ArcGISConnection", arcgisconnection);
                paramss.Add("EsriMapsWebRoot", ListConstants.EsriMapsWebRootPath);
                paramss.Add("EsriMapsProxyUrl", EsriMapsProxyUrl);
                paramss.Add("OAuthAppId", TokenProvider.GetCredentialValue(SPContext.Current.Site, "AppId", false));
                paramss.Add("hdnAssociationData", hdnAssociationData.ClientID);
                paramss.Add("hdnLocationFieldConfiguration", hdnLocationFieldConfiguration.ClientID);
                paramss.Add("hdnBdcECTMetaData", hdnBdcECTMetaData.ClientID);
                paramss.Add("hdnDataEnrichmentParameter", hdnDataEnrichmentParameter.ClientID);
                paramss.Add("hdnSharePointListMetaData", hdnSharePointListMetaData.ClientID);
                paramss.Add("OK", OK.ClientID);
                paramss.Add("InitTarget", "AddExternalData");
                paramss.Add("InitScriptPath", "WorkflowWizardPageInit.js");
                paramss.Add("SPLanguage", SPContext.Current.Web.Locale.Name);
                paramss.Add("AllowSignInOverHttpProxy", allowSignInOverHttpProxy);
                paramss.Add("SiteUrlRelative", SPContext.Current.Web.ServerRelativeUrl);

                // Added on every request, postbacks included, because a LiteralControl added at
                // runtime is not kept across requests.
                iframeDiv.Controls.Add(new LiteralControl(
                 string.Format("<iframe id='EM4SPBCS' src='{0}' scrolling='no' style='width: 750px; height: 650px; border: 0' frameborder='0'></iframe>",
                                SharepointUtils.GetFullHostedPageUrl(paramss))));
                // Filled only on first load; on postback the hidden fields keep their posted
                // values.
                if (!IsPostBack)
                {
                    var exits = BdcDbHelper.getExsitingEM4SPECT(SPContext.Current.Site);
                    hdnBdcECTMetaData.Value = JsonSerializer.Serialize<List<BdcEntityMetadata>>(exits);
                    var splists = new List<string>();
                    foreach (SPList p in SPContext.Current.Site.RootWeb.Lists)
                    {                        
                        splists.Add(p.Title);
                    }
                    hdnSharePointListMetaData.Value = JsonSerializer.Serialize<List<string>>(splists);
                }
            }
            catch (Exception ex)
            {
                SPUtility.TransferToErrorPage(ex.Message);
            }
        }

        /// <summary>
        /// Sends the raw hidden-field strings on unchecked, then redirects to WrkSetng.aspx under
        /// layouts with the current query string.
        /// </summary>
        protected void OK_Click(object sender, EventArgs e)
        {
            BCSWorkflowHelper.On_OK_Click_StartWrokflow(hdnAssociationData.Value, hdnLocationFieldConfiguration.Value, hdnDataEnrichmentParameter.Value);
            SPUtility.Redirect("WrkSetng.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current, this.Page.ClientQueryString);
        }

        /// <summary>
        /// Returns either the tables or an error-message string, so the caller must tell them apart
        /// by type. If getDbTables returns null without throwing, the empty string comes back.
        /// </summary>
        [WebMethod, ScriptMethod(UseHttpGet = false, ResponseFormat = ResponseFormat.Json)]
        public static object GetTables(string connectionString)
        {
            if (SPContext.Current == null || !SPContext.Current.Web.UserIsSiteAdmin) throw new UnauthorizedAccessException();
            object tables = null;
            var errorMessage = "";
            // The code runs with elevated privileges, and any exception is caught inside the
            // lambda, so errors come back through the captured errorMessage rather than being
            // thrown.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                try
                {
                    tables = BdcDbHelper.getDbTables(connectionString);
                }
                catch (System.Exception ex)
                {
                    tables = null;
                    errorMessage = ex.Message;
                }
            });
            if (string.IsNullOrEmpty(errorMessage) && tables != null) return tables;
            else return errorMessage;
        }

        /// <summary>
        /// Same result convention as GetTables. The connection string and table name come from the
        /// client's AssociationData, and the using block closes the connection even when reading
        /// the fields throws.
        /// </summary>
        [WebMethod, ScriptMethod(UseHttpGet = false, ResponseFormat = ResponseFormat.Json)]
        public static object GetTablesFields(BCSWorkflowAssociationData AssociationData)
        {
            if (SPContext.Current == null || !SPContext.Current.Web.UserIsSiteAdmin) throw new UnauthorizedAccessException();

            object tablesFields = null;
            var errorMessage = "";
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
              
                try
                {
                    var DBConnString = AssociationData.DBConnString;
                    var tableName = AssociationData.DBTableName;
                    using (var objConnection = new SqlConnection(DBConnString))
                    {
                        objConnection.Open();
                        tablesFields = BdcDbHelper.getDbTableFields(objConnection, tableName);

                    }
                }
                catch (System.Exception ex)
                {
                    tablesFields = null;
                    errorMessage = ex.Message;
                }
            });
            if (string.IsNullOrEmpty(errorMessage) && tablesFields != null) return tablesFields;
            else return errorMessage;
        }
    }
}
