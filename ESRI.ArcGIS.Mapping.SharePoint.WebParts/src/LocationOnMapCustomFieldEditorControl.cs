/*
 * Provides the field-settings editor for the location field. On the first request the control sets
 * the src of a host element to a hosted editor page, passing it the client ID of a hidden field.
 * The hosted page writes the configuration JSON into that hidden field. On save, OnSaveChange may
 * start usage logging and always logs an event. It then sends the request to an error page if the
 * list would hold more than one location column, or if the X/Y mapping is incomplete. Otherwise it
 * hands the JSON to the field's SetConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.SharePoint;
using System.Reflection;
using ESRI.ArcGIS.Mapping.EUEI;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    /// <summary>
    /// Represents the Field Editor User Control
    /// </summary>
    public class LocationOnMapCustomFieldEditorControl : UserControl, IFieldEditor
    {
        /// <summary>
        /// Host element whose src becomes the hosted editor page URL.
        /// </summary>
        protected HtmlControl locationOnMapWidgetEditHost;
        private LocationOnMapCustomField locField;
        /// <summary>
        /// Receives the configuration JSON; its client ID is sent to the hosted page, and its value
        /// is read on save.
        /// </summary>
        protected HiddenField hdnLocationFieldConfiguration;

        #region IFieldEditor implementation

        /// <summary>
        /// Gets a value that specifies whether this editor 
        /// represents a new section on FieldEdit.aspx.
        /// </summary>
        public bool DisplayAsNewSection
        {
            // this returns true if this custom field appears in its own section on the edit form
            get { return true; }
        }

        public void InitializeWithField(SPField field)
        {
            // locField is null for any other field type; EnsureChildControls makes sure the
            // declared child controls exist.
            locField = field as LocationOnMapCustomField;
            EnsureChildControls();
        }

        public void OnSaveChange(SPField field, bool isNewField)
        {
            //RegisterCustomerExperienceImprovementLog
            SPList configList = SPContext.Current.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList];
            // Logging is started only when the configuration list opts in; the event below is
            // logged in both cases.
            if (SharepointUtils.IfparticipateEUEI(configList))
            {
                AmazonInfo aiForUpload = new AmazonInfo();
                aiForUpload.bucketName = "arcgis-m4sp";
                string appName = "M4SP";
                const int uploadFrequency = 1; // Daily
                const int logfilesize = 500;
                const int waitday = 7;
                string appversion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string logFilePath = EueiUtils.GetLogfilePath(appName, appversion);
                string sharepointVersion = SharepointUtils.GetInstalledSharePointVersion().ToString();
                // Logging is started only when a log file path can be found for this app name and
                // assembly version.
                if (!string.IsNullOrEmpty(logFilePath))
                    UserExperienceLog.BeginEueiLogging(appName, appversion, logFilePath,
                        EueiUtils.GetUserIdFromLogfile(logFilePath),
                        uploadFrequency, logfilesize, waitday, aiForUpload, sharepointVersion, null);

            }

            UserExperienceLog.LogEueiEvent(esriUserExperienceEvent.EUEI_EVENT_SITE_COLUMN_CREATE, "ConfigLocationField",field.Title);
            if (isNewField)
            {
                // For a new field, any location field already in the list means this one would be
                // a second, so the request goes to the error page.
                SPField firstLocationFieldInList = SharepointUtils.GetFirstFieldOfTypeName(field.ParentList, "ESRI.ArcGIS.Mapping.SharePoint.Location");
                if (firstLocationFieldInList != null)
                {
                    SPUtility.TransferToErrorPage(Core.Resources.Strings.SingleLocationColumnMessage);
                }
            }
            // Also covers edits: more than one location field in the list goes to the error page.
            if (SharepointUtils.GetNumOfFieldOfTypeName(field.ParentList, "ESRI.ArcGIS.Mapping.SharePoint.Location") > 1)
            {
                SPUtility.TransferToErrorPage(Core.Resources.Strings.SingleLocationColumnMessage);
            }
            locField = field as LocationOnMapCustomField;
            if(locField == null)
            {
                return;
            }
            string locationOnMapWidgetData = GetConfiguration();
            LocationFieldConfiguration configuration = JsonSerializer.Deserialize<LocationFieldConfiguration>(locationOnMapWidgetData);
            if (configuration != null)
            {
                if(configuration.CoordinateFieldsMapping != null)
                {
                    // A coordinate mapping needs both columns; if either name is "-None-",
                    // validation fails.
                    if (configuration.CoordinateFieldsMapping.XCoordinateFieldName == "-None-" || configuration.CoordinateFieldsMapping.YCoordinateFieldName == "-None-")
                    {
                        SPUtility.TransferToErrorPage(Core.Resources.Strings.LocationOnMapXYSelectionValidationFailed);
                    }
                }
            }
            // The configuration is saved only when the JSON is non-empty and maps either a shape
            // field or coordinate fields.
            if (!string.IsNullOrEmpty(locationOnMapWidgetData))
            {
                if(configuration.ShapeFieldMapping != null || configuration.CoordinateFieldsMapping != null)
                {
                    locField.SetConfiguration(locationOnMapWidgetData);
                }
                
            }
        }
        #endregion
        #region Overriden methods

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // The editor URL is built only on the first request, not on postbacks or callbacks.
            if (!Page.IsPostBack && !Page.IsCallback)
            {
                initializeEmfComponent();
            }
        }

        #endregion

        /// <summary>
        /// Treated as coming from a site column when the field's SourceId contains the ID of the
        /// list's parent web.
        /// </summary>
        private bool isCreatedFromSiteColumn()
        {
            if (locField != null)
            {
                return locField.SourceId.Contains(locField.ParentList.ParentWeb.ID.ToString());
            }
            return false;
        }
        /// <summary>
        /// Collects the query parameters for the hosted page.
        /// </summary>
        private void initializeEmfComponent()
        {
            Dictionary<string, string> querystring = new Dictionary<string, string>();
            querystring.Add("EsriMapsWebRoot", ListConstants.EsriMapsWebRootPath);
            querystring.Add("HiddenLocationFieldConfigurationClientId", hdnLocationFieldConfiguration.ClientID);
            querystring.Add("InitScriptPath", "LocationFieldEditorControlInit.js");
            querystring.Add("SiteUrlRelative", SPContext.Current.Web.ServerRelativeUrl);
            querystring.Add("SPLanguage", SPContext.Current.Web.Locale.Name);
            if (SPContext.Current.List != null)
            {
                if (isCreatedFromSiteColumn())
                {
                    querystring.Add("fromSiteColumn", "1");
                }
                // With a list context, the list ID is passed in braces format ("B"); with no list,
                // the site column ID is passed instead, when a field is known.
                querystring.Add("SPListId", SPContext.Current.List.ID.ToString("B"));
            }
            else if(locField != null)
            {
                querystring.Add("SPSiteColumnId", locField.Id.ToString());
            }

            // An empty hive prefix selects "SP2010"; any other value selects "SP2013".
            if(string.IsNullOrEmpty(SharepointUtils.GetHivePrefix()))
            {
                querystring.Add("spServerVersion", "SP2010");
            }
            else
            {
                querystring.Add("spServerVersion", "SP2013");
            }

            locationOnMapWidgetEditHost.Attributes["src"] = SharepointUtils.GetFullHostedPageUrl(querystring);
        }
      
        /// <summary>
        /// Never returns null: gives an empty string when the hidden field or its value is missing.
        /// </summary>
        private string GetConfiguration()
        {
            if(hdnLocationFieldConfiguration != null)
            {
                return hdnLocationFieldConfiguration.Value ?? string.Empty;
            }
            return string.Empty;
        }

    }
}
