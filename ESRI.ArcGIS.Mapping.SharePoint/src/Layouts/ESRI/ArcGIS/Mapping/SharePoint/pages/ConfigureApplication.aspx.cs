using ESRI.ArcGIS.Mapping.EUEI;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using GISSP = ESRI.ArcGIS.Mapping.SharePoint.Core.SharepointUtils;

namespace ESRI.ArcGIS.Mapping.SharePoint.Layouts.ESRI.ArcGIS.Mapping.SharePoint.pages
{
    /// <summary>
    /// Class to support configure page
    /// </summary>
    public class ConfigureApplication : LayoutsPageBase
    {
        #region Controls
        protected HiddenField hdnAllowSignInOverHttpProxy;
        protected Literal ltPageTitle;
        protected Literal ltPageTitleInTitleArea;
        #endregion
        #region Properties
        /// <summary>
        /// override under site adminstration
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            get
            {
                return true;
            }
        }
        #endregion
        #region page event
        /// <summary>
        ///  Raises the Init event.
        /// </summary>
        /// <param name="e">Event data</param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // A page that arrives without a script manager gets one inserted as the first form
            // control, so the page methods below can be called from the client script.
            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
            if (scriptManager == null)
            {
                //initial script manager when first entry this page.
                ScriptManager temp = new ScriptManager();
                temp.EnablePageMethods = true;
                this.Page.Form.Controls.AddAt(0, temp);
            }
            else
            {
                scriptManager.EnablePageMethods = true;
            }
        }

        /// <summary>
        /// Rewrite the page method to support error and time out
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer)
        {
            // A lone semicolon is emitted first, so the next block cannot run on from an earlier
            // script that lacks a closing semicolon.
            ScriptManager.RegisterClientScriptBlock(this, typeof(ConfigureApplication), "semicolon", ";", true);
            // The page-method path points at the site collection's layouts URL, so client calls
            // reach this page under the current site rather than the page's relative path.
            ScriptManager.RegisterClientScriptBlock(this, typeof(ConfigureApplication), "set_path", string.Format("PageMethods.set_path(\"{0}/_Layouts/{1}ESRI.ArcGIS.Mapping.SharePoint/pages/ConfigureApplication.aspx\");",
                SPContext.Current.Site.Url, SharepointUtils.GetHivePrefix()), true);
            // The page is written to the response before the logging check below, so a failure in
            // that check happens after the markup has been rendered.
            base.Render(writer);
            SPList csl = SPContext.Current.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList];
            // Experience logging starts only when the configuration list opts in, and only when a
            // log file path resolves to a non-empty value.
            if (SharepointUtils.IfparticipateEUEI(csl))
            {
                AmazonInfo amazonInfo = new AmazonInfo();
                amazonInfo.bucketName = "arcgis-m4sp";
                string applicationName = "M4SP";
                int maxHoursPerLog = 1;
                int maxRequestsPerLog = 500;
                int maility = 7;
                string currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string path = EueiUtils.GetLogfilePath(applicationName, currentVersion);
                string SPVersion = "SP" + SharepointUtils.GetInstalledSharePointVersion();
                if (!string.IsNullOrEmpty(path))
                    UserExperienceLog.BeginEueiLogging(applicationName, currentVersion, path, EueiUtils.GetUserIdFromLogfile(path), maxHoursPerLog, maxRequestsPerLog, maility, amazonInfo, SPVersion);
            }
        }

        /// <summary>
        /// Page load event at server side.
        /// </summary>
        /// <param name="sender">Event source</param>
        /// <param name="e">Event data</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The proxy flag is written only on the first request; on postback the hidden field
            // keeps the value it already holds.
            if (!Page.IsPostBack)
            {
                //Whether we can access any proxy server.
                hdnAllowSignInOverHttpProxy.Value = AppConfigurationHelper.GetAllowSigninOverHttp();
            }
        }

        #endregion

        #region Client Callback Methods
        /// <summary>
        /// Test the encryption key exists or not, and return the result directory.
        /// </summary>
        /// <returns>true if key exist; otherwise false</returns>
        [WebMethod]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public static bool IsEncryptionKeySet()
        {
            try
            {
                // The key store that is queried depends on the configuration list setting; any
                // exception, including a missing list, is reported as "key not set".
                if (SharepointUtils.IsUseSSS(SPContext.Current.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList]))
                    return SSSKeyEncryptionManager.Default.IsKeySet(SPContext.Current.Site);
                else
                    return CustomKeyEncryptionManager.Default.IsKeySet(SPContext.Current.Site);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Set the encryption key by using the key value.
        /// </summary>
        /// <param name="value">The key string</param>
        [WebMethod]
        public static string SetEncryptionKey(string value)
        {
            try
            {
                //validate the form digest to protect this method from cross site forgery.
                SPUtility.ValidateFormDigest();
                // The form digest is checked before the key is written, so a call without a valid
                // digest throws and returns its message instead of "success".
                AppConfigurationHelper.SetEncryptionKey(value);
                return "success";
            }
            catch (Exception ex)
            {
                // Failures come back to the client as the exception message in place of "success",
                // so the caller must compare against that literal.
                return ex.Message;
            }
        }

        /// <summary>
        /// Read configuration from the key value list.
        /// </summary>
        /// <returns>Configuration object serialized as json string </returns>
        [WebMethod]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public static object GetCredentials()
        {
            try
            {
                // On failure the exception message string is returned where the configuration
                // object would be, so the client receives one of two shapes.
                return AppConfigurationHelper.GetConfiguration();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Delete the exist configuration.
        /// </summary>
        [WebMethod]
        public static string DeleteCredentials()
        {
            try
            {
                SPUtility.ValidateFormDigest();
                AppConfigurationHelper.DeleteConfiguration();
                return "success";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Save the configuration.
        /// </summary>
        /// <param name="value">The serialized configuration object.</param>
        [WebMethod]
        public static string SetCredentials(string value)
        {
            try
            {
                SPUtility.ValidateFormDigest();
                // The event is logged before the configuration is saved, so it is recorded even
                // when the save fails.
                UserExperienceLog.LogEueiEvent(EueiUtils.SPUserExperienceEvent.SetCredentials, "SetCredentials");
                AppConfigurationHelper.SetConfiguration(value);
                return "success";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Whether the target application url contain inviladate character.
        /// </summary>
        /// <param name="tagetApplicationId">target application id</param>
        [WebMethod]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public static string CheckTargetApplication(string tagetApplicationId)
        {
            try
            {
                // Any failure is returned as the exception message, so the client cannot tell a
                // thrown error from a normal result by type alone.
                return AppConfigurationHelper.CheckTargetApplication(tagetApplicationId);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Test whether current user in manager group.
        /// </summary>
        /// <returns>true succeed.</returns>
        [WebMethod]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public static bool CanManage()
        {
            try
            {
                // Any exception is treated as "cannot manage".
                return AppConfigurationHelper.CanManage();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// set the sigin guest 
        /// </summary>
        /// <param name="value"></param>
        [WebMethod]
        public static string SetAutoSignIn(bool value)
        {
            try
            {
                SPUtility.ValidateFormDigest();
                AppConfigurationHelper.SetAutoSignGuest(value);
                return "success";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion
    }
}
