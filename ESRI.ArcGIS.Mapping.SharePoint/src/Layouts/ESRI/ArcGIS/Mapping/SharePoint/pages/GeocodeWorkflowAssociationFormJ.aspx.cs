/*
 * Associates a geocoding workflow with a list, a list or site content type, or a web, from a
 * SharePoint layouts page that hosts a configuration wizard in an iframe and saves what the wizard
 * returns. On the first load the request parameters are parsed into an AssociationParams value
 * kept in view state. During rendering the page emits the iframe URL, with the client IDs of its
 * hidden fields and button in the query, and a JSON list of the list fields that can be mapped. On
 * the OK postback the location-field configuration from a hidden field is validated, and the
 * location, shape and enrichment columns are prepared. Task and history lists that were given only
 * by name are then created, and the association is created or updated. For list associations the
 * workflow may then be started on every existing item on a background thread before the user is
 * redirected to the workflow settings page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.Core.GeoEnrich;
using ESRI.ArcGIS.Mapping.EUEI;
using ESRI.ArcGIS.Mapping.PlaceNameLookup;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;
using ESRI.ArcGIS.Mapping.SharePoint.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;

namespace ESRI.ArcGIS.Mapping.SharePoint.Layouts.ESRI.ArcGIS.Mapping.SharePoint.pages
{
    /// <summary>
    /// Only site administrators may use this page. All per-association state lives in
    /// associationParams, which is carried between the first request and later postbacks through
    /// view state.
    /// </summary>
    public class GeocodeWorkflowAssociationFormJ : LayoutsPageBase
    {
        #region Private Fields

        /// <summary>
        /// Upper bound of the inclusive retry loop in CreateList, which checks at most 101
        /// candidate names before giving up.
        /// </summary>
        private const int CreateListTryCount = 100;

        /// <summary>
        /// Description given to a workflow history list that CreateHistoryList creates when the
        /// request supplied only a name.
        /// </summary>
        private string historyListDescription = "Custom History List";

        /// <summary>
        /// Description given to a task list that CreateTaskList creates when the request supplied
        /// only a name.
        /// </summary>
        private string taskListDescription = "Custom Task List";

        /// <summary>
        /// Format string whose {0} receives the requested base name once every numbered variant
        /// tried by CreateList already exists.
        /// </summary>
        private string listCreationFailed = "Failed to create list {0} as a list with same name already exists";

        /// <summary>
        /// Used by AssociateWorkflow_Click only; {0} receives the message of the exception that
        /// stopped the association.
        /// </summary>
        private string workflowAssociationFailed = "Error occurred while associating Workflow template. {0}";
        /// <summary>
        /// Filled by InitializeParams on every request. During a postback it is changed in place
        /// when task or history lists are created or an existing list association is removed, but
        /// those changes are not written back to view state.
        /// </summary>
        private AssociationParams associationParams;

        /// <summary>
        /// Selects which association collection GetExistingAssociation reads and which Associate
        /// method HandleAssociateWorkflow calls. It is Serializable because it is stored inside
        /// AssociationParams in view state.
        /// </summary>
        [Serializable]
        private enum WorkflowAssociationType
        {
            ListAssociation,
            WebAssociation,
            ListContentTypeAssociation,
            SiteContentTypeAssociation
        };

        /// <summary>
        /// Serializable so the whole value can be kept in ViewState. Being a struct, the value read
        /// back from view state is an unboxed copy, and it is assigned to the field as a whole.
        /// </summary>
        [Serializable]
        private struct AssociationParams
        {
            public string AssociationName;
            public string BaseTemplate;

            public bool AutoStartCreate;
            public bool AutoStartChange;
            public bool AllowManual;
            public bool RequireManagedListPermisions;
            public bool SetDefaultApprovalWorkflow;
            /// <summary>
            /// True when the AllowEdits request parameter equals FALSE, so items are locked exactly
            /// when edits were not allowed.
            /// </summary>
            public bool LockItem;
            /// <summary>
            /// Guid.Empty means a new association is created. Any other value names the association
            /// that the Associate methods update in place.
            /// </summary>
            public Guid AssociationGuid;
            public WorkflowAssociationType AssociationType;
            /// <summary>
            /// Set only for list and list content type associations. PopulateAssociationParams uses
            /// whether it is empty to choose between ManageLists and ManageWeb.
            /// </summary>
            public Guid TargetListGuid;
            /// <summary>
            /// Either this GUID or TaskListName is filled from the request. When only the name is
            /// given, CreateTaskList later stores the GUID of the list it creates here.
            /// </summary>
            public Guid TaskListGuid;
            public string TaskListName;
            /// <summary>
            /// Same rule as the task list: either the GUID of an existing list, or a name that
            /// CreateHistoryList turns into a new list and a GUID.
            /// </summary>
            public Guid HistoryListGuid;
            public string HistoryListName;
            /// <summary>
            /// Set only for the two content-type association types; the other types leave it at its
            /// default.
            /// </summary>
            public SPContentTypeId ContentTypeId;
            public bool ContentTypePushDown;
        }

        #endregion

        #region Protected Fields

        /// <summary>
        /// Its client ID is passed to the hosted wizard page in the iframe query string.
        /// </summary>
        protected Button OK;
        /// <summary>
        /// Receives a JSON array of [internal name, title, type name] triples for the fields of the
        /// current list that can be mapped.
        /// </summary>
        protected HiddenField hdnSharePointListFields;
        /// <summary>
        /// On the first load it carries an existing association's data so the hosted wizard can
        /// show it.
        /// </summary>
        protected HiddenField hdnAssociationData;
        /// <summary>
        /// Read on postback by GetConfiguration as LocationFieldConfiguration JSON; an empty value
        /// makes Ok_Click save nothing.
        /// </summary>
        protected HiddenField hdnLocationFieldConfiguration;
        /// <summary>
        /// GeoEnrichmentParameterDataContract JSON. An empty string means no enrichment, and it
        /// also removes a DataEnrichParameter property saved earlier.
        /// </summary>
        protected HiddenField hdnDataEnrichmentParameter;
        /// <summary>
        /// Container into which InitializeJazzComponents adds the iframe markup at render time.
        /// </summary>
        protected PlaceHolder iframeDiv;
        protected Literal ltPageTitle;
        protected Literal ltPageTitleInTitleArea;

        #endregion

        #region Protected Properties

        /// <summary>
        /// Defines if only Site Admin user is permitted.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            // LayoutsPageBase reads this to restrict the page to site administrators.
            get
            {
                return true;
            }
        }

        #endregion

        #region Protected Methods

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on every request, so associationParams is ready before any click handler reads
            // it.
            InitializeParams();
        }

        /// <summary>
        /// Render the Geocode Workflow Association Form page.
        /// </summary>
        /// <param name="writer">An instance of HtmlTextWriter</param>
        protected override void Render(HtmlTextWriter writer)
        {
            // Called during Render and before base.Render, so the iframe literal and the
            // serialized field list are part of this response's output.
            InitializeJazzComponents();
            base.Render(writer);

            //init usage logging
            const int LogFormat = 1;
            const int LogPeriodMs = 500;
            const int PeriodicallyUploadTimeMin = 7;
            string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            const string AppName = "M4SP";
            // Usage logging starts only when the root web's configuration list opts in and a log
            // directory can be resolved for this app name and assembly version.
            SPList configSettingList = SPContext.Current.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList];

            if (SharepointUtils.IfparticipateEUEI(configSettingList))
            {
                AmazonInfo amazonInfo = new AmazonInfo();
                amazonInfo.bucketName = "arcgis-m4sp";
                string logFileDir = EueiUtils.GetLogfilePath(AppName, appVersion);
                string stringsSpVersion = "SP" + SharepointUtils.GetInstalledSharePointVersion().ToString();
                if (!string.IsNullOrEmpty(logFileDir))
                {
                    UserExperienceLog.BeginEueiLogging(AppName, appVersion, logFileDir, EueiUtils.GetUserIdFromLogfile(logFileDir), LogFormat, LogPeriodMs, PeriodicallyUploadTimeMin, amazonInfo, stringsSpVersion, null);
                }
            }
        }

        private void InitializeJazzComponents()
        {
            try
            {
                // Each setting is found by the Title of its item in the root web's configuration
                // list. First throws when an item is missing, and the catch below turns that into
                // the error page.
                string pathToWebRoot = string.Empty;
                string allowSignInOverHttpProxy = string.Empty;
                string proxy = string.Empty;
                
                //Get arcgis connection settings
                SPList configSettingList = SPContext.Current.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList];
                // A null value falls back to the default on the right, while a value that is not a
                // string becomes null through the as cast.
                pathToWebRoot = ((configSettingList.Items.Cast<SPListItem>().First(item1 => Equals(item1[ListConstants.Title], "ArcGISConnection")))[ListConstants.ConfigurationSettingList_Value] ?? string.Empty) as string;

                allowSignInOverHttpProxy = ((configSettingList.Items.Cast<SPListItem>().First(item1 => Equals(item1[ListConstants.Title], "AllowSignInOverHttpProxy")))[ListConstants.ConfigurationSettingList_Value] ?? "False") as string;
                proxy = ((configSettingList.Items.Cast<SPListItem>().First(item1 => Equals(item1[ListConstants.Title], "EsriMapsProxy")))[ListConstants.ConfigurationSettingList_Value] ?? "proxy.ashx") as string;
                
                // These pairs are handed to GetFullHostedPageUrl to build the iframe address. The
                // client IDs let the hosted page address this page's hidden fields and OK button,
                // and ListId names the list being configured.
                Dictionary<string, string> queryCollection = new Dictionary<string, string>();
                queryCollection.Add("ArcGISConnection", pathToWebRoot);

                queryCollection.Add("EsriMapsWebRoot", ListConstants.EsriMapsWebRootPath);
                queryCollection.Add("EsriMapsProxyUrl", proxy);
                queryCollection.Add("OAuthAppId", TokenProvider.GetCredentialValue(SPContext.Current.Site, "AppId", false) );
                queryCollection.Add("hdnAssociationData", hdnAssociationData.ClientID);
                queryCollection.Add("hdnSharePointListFields", hdnSharePointListFields.ClientID);
                queryCollection.Add("hdnLocationFieldConfiguration", hdnLocationFieldConfiguration.ClientID);
                queryCollection.Add("hdnDataEnrichmentParameter", hdnDataEnrichmentParameter.ClientID);
                queryCollection.Add("OK", OK.ClientID);
                queryCollection.Add("SiteUrlRelative", SPContext.Current.Web.ServerRelativeUrl);
                queryCollection.Add("InitTarget", "EsriMapsLocate");
                queryCollection.Add("InitScriptPath", "WorkflowWizardPageInit.js");
                queryCollection.Add("SPLanguage", SPContext.Current.Web.Locale.Name);
                queryCollection.Add("AllowSignInOverHttpProxy", allowSignInOverHttpProxy);
                queryCollection.Add("ListId", SPContext.Current.ListId.ToString());

                // The wizard is shown in a fixed 750 by 650 pixel frame without scrolling.
                iframeDiv.Controls.Add(new LiteralControl(String.Format(CultureInfo.InvariantCulture, "<iframe id='EM4SPBCS' src='{0}' scrolling='no' style='width: 750px; height: 650px; border: 0' frameborder='0'></iframe>", SharepointUtils.GetFullHostedPageUrl(queryCollection))));
                List<string[]> supportedFieldInfo = new List<string[]>();
                // Only visible fields of the context list are offered. System types and the date,
                // user, lookup, computed, counter, attachment and geolocation types are excluded
                // as well.
                foreach (SPField field in SPContext.Current.List.Fields)
                {
                    if (!field.Hidden && field.Type != SPFieldType.Invalid && field.Type != SPFieldType.Geolocation && field.Type != SPFieldType.AllDayEvent && field.Type != SPFieldType.WorkflowStatus && field.Type != SPFieldType.ThreadIndex && field.Type != SPFieldType.Recurrence && field.Type != SPFieldType.WorkflowEventType && field.Type != SPFieldType.Attachments && field.Type != SPFieldType.DateTime && field.Type != SPFieldType.ContentTypeId && field.Type != SPFieldType.User && field.Type != SPFieldType.Computed && field.Type != SPFieldType.Lookup && field.Type != SPFieldType.Counter)
                    {
                        // Each entry holds three strings; for example a visible single-line text
                        // field yields its internal name, its display title and "Text".
                        supportedFieldInfo.Add(new string[3] { field.InternalName, field.Title, field.Type.ToString() });
                    }
                }

                hdnSharePointListFields.Value = JsonSerializer.Serialize<List<string[]>>(supportedFieldInfo);
            }
            catch (Exception ex)
            {
                // Any failure while building the page, such as a missing setting item, replaces
                // the page with the SharePoint error page showing the exception message.
                SPUtility.TransferToErrorPage(ex.Message);
            }
        }

        private static int CompareFieldInfo(string left, string right)
        {
            if (left == null)
            {
                return (right == null) ? 0 : -1;
            }

            if (right == null)
            {
                return 0;
            }

            return string.Compare(left, right);
        }

        /// <summary>
        /// Called only on the first load. With no existing association the hidden field is left
        /// unchanged.
        /// </summary>
        private void PopulateFormFields(SPWorkflowAssociation existingAssociation)
        {
            // The hosted wizard reads the existing association's data from this field.
            if (existingAssociation != null)
                hdnAssociationData.Value = existingAssociation.AssociationData;
        }

        /// <summary>
        /// Builds the JSON stored as every association's data, using the identity of the current
        /// request's user. Because InitiateWorkflowOnFinish is always true here, Ok_Click queues a
        /// run after any list association it saves.
        /// </summary>
        private string GetAssociationData()
        {
            GeocodeWorkflowAssociationData data = new GeocodeWorkflowAssociationData();

            // Setup the user
            SPUser currentUser = SPContext.Current.Web.CurrentUser;
            data.User = new UserEntity();

            data.User.LoginName = currentUser.LoginName;
            data.User.Name = currentUser.Name;
            data.User.Email = currentUser.Email;

            // rest of data
            data.CreateTaskToReviewAddressMatchCandidates = false;
            data.Description = String.Empty;
            data.Title = String.Empty;
            data.InitiateWorkflowOnFinish = true;

            return JsonSerializer.Serialize<GeocodeWorkflowAssociationData>(data);
        }

        private string GetConfiguration()
        {
            // Turns null into an empty string, which makes Ok_Click skip all work and go straight
            // to the redirect.
            return hdnLocationFieldConfiguration.Value ?? string.Empty;
        }

        /// <summary>
        /// Performs the whole save: validate the configuration, prepare columns, associate, and
        /// optionally start workflows. Any exception goes to the error page. Otherwise the method
        /// ends with a redirect to the workflow settings page, forwarding the current query string.
        /// </summary>
        protected void Ok_Click(object sender, EventArgs e)
        {
            try
            {
                string paramsJson = GetConfiguration();

                SPList spList = SPContext.Current.List;
                SPWeb web = SPContext.Current.Web;
                // Logged before any validation, with the list's item count as the event value, so
                // failed saves are counted too.
                UserExperienceLog.LogEueiEvent(esriUserExperienceEvent.esriUEE_Ot_FunctionalityEvent, "RunWorkflow", spList.ItemCount.ToString());
                if (!String.IsNullOrEmpty(paramsJson) && SPContext.Current != null && SPContext.Current.List != null)
                {
                    LocationFieldConfiguration conf = JsonSerializer.Deserialize<LocationFieldConfiguration>(paramsJson);

                    // JSON that deserializes to null is rejected here before any list change is
                    // made.
                    if (conf == null)
                    {
                        throw new Exception(Core.Resources.Strings.InvalidLocationFieldConfiguration);
                    }

                    // Geocoding needs a configured address mapping; without one nothing is changed
                    // and the error page is shown.
                    if (conf.AddressFieldsMapping == null || !conf.AddressFieldsMapping.IsConfigured)
                    {
                        throw new Exception(Core.Resources.Strings.AddressMappingNotConfigured);
                    }
                    
                    // Must come before conf is serialized into the field below, because it may
                    // overwrite GeometryServiceUrl from the site configuration.
                    SetGeometryServiceUrl(conf);

                    // Records whether the field existed before this click. Only a field that
                    // already existed is deleted and re-added further down.
                    bool locationFieldExists = true;

                    LocationOnMapCustomField locationOnMapCustomField = SharepointUtils.GetFirstFieldOfTypeName(spList, "ESRI.ArcGIS.Mapping.SharePoint.Location") as LocationOnMapCustomField;
                    
                    // If the LocationField doesn't exist, create it.
                    if (locationOnMapCustomField == null)
                    {
                        locationFieldExists = false;
                        try
                        {
                            //Create
                            locationOnMapCustomField = spList.Fields.CreateNewField("ESRI.ArcGIS.Mapping.SharePoint.Location", ListConstants.LocationOnMapDisplayName) as LocationOnMapCustomField;
                            if (locationOnMapCustomField != null)
                            {
                                spList.Fields.Add(locationOnMapCustomField);
                                spList.Update();
                            }
                        }
                        catch
                        {
                            // The field is probably already there.
                        }
                    }

                    // Get the first instance of the custom location field.
                    locationOnMapCustomField = SharepointUtils.GetFirstFieldOfTypeName(SPContext.Current.List, "ESRI.ArcGIS.Mapping.SharePoint.Location") as LocationOnMapCustomField;
                    // The lookup is repeated against the context list so a field added just above
                    // is picked up. If still none is found, the configuration is not stored in any
                    // field, but the association steps below still run.
                    if (locationOnMapCustomField != null)
                    {
                        // A place-name lookup stores geometry in one shape column, named Shape by
                        // default. Otherwise X and Y go to two coordinate columns, named ShapeX
                        // and ShapeY by default. The mapping that is not used is set to null, so
                        // the serialized configuration carries only one of them.
                        if (conf.PlaceNameLookupInfo != null)
                        {
                            if (conf.ShapeFieldMapping == null)
                            {
                                conf.ShapeFieldMapping = new ShapeFieldMapping ();
                                conf.ShapeFieldMapping.ShapeFieldName = "Shape";
                            }
                            conf.CoordinateFieldsMapping = null;
                            SharepointUtils.CreateShapeColumnIfNotExists(spList);
                        }
                        else
                        {
                            if (conf.CoordinateFieldsMapping == null)
                            {
                                conf.CoordinateFieldsMapping = new CoordinateFieldsMapping();
                                conf.CoordinateFieldsMapping.XCoordinateFieldName = "ShapeX";
                                conf.CoordinateFieldsMapping.YCoordinateFieldName = "ShapeY";
                            }
                            conf.ShapeFieldMapping = null;
                            // conf is passed by reference so the helper may replace or adjust it
                            // before it is serialized below.
                            SharepointUtils.CreateShapeColumnsForList(spList, ref conf);
                        }

                        // Set before serialization, so the stored configuration always has
                        // CreateFieldsAutomatically true, whatever the wizard sent.
                        conf.CreateFieldsAutomatically = true;
                        locationOnMapCustomField.SetConfiguration(JsonSerializer.Serialize<LocationFieldConfiguration>(conf));
                        locationOnMapCustomField.Update();
                    }

                    SPWorkflowAssociation spa = null;
                    // An existing list association is removed from the target list and its id cleared,
                    // so HandleAssociateWorkflow takes the "create new" branch instead of updating
                    // a deleted association. Other association types are updated in place.
                    if (associationParams.AssociationGuid != Guid.Empty && associationParams.AssociationType == WorkflowAssociationType.ListAssociation)
                    {
                        // The list is resolved by the GUID taken from the List query parameter.
                        // Removing the association by id happens before any new association is
                        // added.
                        SPList targetList = Web.Lists[associationParams.TargetListGuid];
                        // Delete the old association before it is recreated
                        targetList.WorkflowAssociations.Remove(associationParams.AssociationGuid);
                        associationParams.AssociationGuid = default(Guid);
                    }
                    

                    // A field that existed before this request is dropped and recreated from its
                    // SchemaXml, read after SetConfiguration and Update above, so the new field
                    // carries the configuration just set. A field created during this request
                    // skips this.
                    if (locationFieldExists && locationOnMapCustomField != null)
                    {
                        // Get Schema XML
                        string xml = locationOnMapCustomField.SchemaXml;
                        // Delete it
                        spList.Fields.Delete(locationOnMapCustomField.InternalName);
                        spList.Update();
                        // Add it back
                        spList.Fields.AddFieldAsXml(xml);
                        spList.Update();
                    }

                    // Data Enrichment Columns are created here.
                    List<CustomLocationTypeField> outFields = null;
                    // Only a custom place-name lookup contributes its own output fields as extra
                    // columns.
                    if (conf.PlaceNameLookupInfo != null)
                    {
                        if (conf.PlaceNameLookupInfo.IsCustom)
                        {
                            outFields = conf.PlaceNameLookupInfo.OutFields;
                        }
                    }

                    // Enrichment variables and custom out fields are merged into one alias-to-type
                    // map. A repeated alias makes Dictionary.Add throw, which shows the error page
                    // before the association is saved, although the location field has already
                    // been updated.
                    if (hdnDataEnrichmentParameter.Value != "" ||  outFields != null)
                    {
                        Dictionary<string, string> schemaData = new Dictionary<string,string>();

                        if (hdnDataEnrichmentParameter.Value != "")
                        {
                            GeoEnrichmentParameterDataContract geoEnrichmentParameters =
                                JsonSerializer.Deserialize<GeoEnrichmentParameterDataContract>(hdnDataEnrichmentParameter.Value);

                            SPList featureList = SPContext.Current.List;
                            // The parameters are re-serialized into a root-folder property so they
                            // stay with the list. The RootFolder.Update below persists the change.
                            featureList.RootFolder.Properties["DataEnrichParameter"] = JsonSerializer.Serialize<GeoEnrichmentParameterDataContract>(geoEnrichmentParameters);
                            foreach (PackVariable var in geoEnrichmentParameters.Variables)
                            {
                                schemaData.Add(var.Alias, var.Type);
                            }
                        }
                        
                        // Adds custom location settings to dictionary
                        if (outFields != null)
                        {
                            // for each out field in the schema, save the alias and type in the dictionary
                            foreach (CustomLocationTypeField x in outFields)
                            {
                                schemaData.Add(x.Alias, x.Type);
                            }
                        }

                        // Pass the dictionary to the helper function.
                        GeoEnrichmentSharePointHelper.AddColumnsToSharePointList(spList, schemaData);
                    }
                    
                    // When no enrichment is requested, a property left by an earlier save is
                    // removed so stale parameters are not kept.
                    if (string.IsNullOrEmpty(hdnDataEnrichmentParameter.Value) && (spList.GetRootFolderProperty("DataEnrichParameter") != null))
                    {
                        // remove the dataenrichparameter property because its empty.
                        spList.RootFolder.Properties.Remove("DataEnrichParameter");
                    }

                    // RootFolder.Update saves the property bag changes, and spList.Update saves
                    // the list-level changes, before the association is created.
                    spList.RootFolder.Update();
                    spList.Update();

                    // Creates any missing task and history lists, then the association. The result
                    // is non-null only for a list association, so only lists get the automatic run
                    // below.
                    spa = associateWorkflow();

                    if (spa != null)
                    {
                        string assocData = spa.AssociationData;
                        if (!String.IsNullOrEmpty(assocData))
                        {
                            GeocodeWorkflowAssociationData data = JsonSerializer.Deserialize<GeocodeWorkflowAssociationData>(assocData);
                            if (data != null && data.InitiateWorkflowOnFinish)
                            {
                                // The array order (web URL, list ID, association ID, user token or
                                // null) must match the casts in RunWorkflowOnListItems. Only plain
                                // values are passed, and the worker opens its own site. The
                                // request continues to the redirect without waiting.
                                ThreadPool.QueueUserWorkItem(RunWorkflowOnListItems, new object[]{ web.Url, spList.ID, spa.Id, web.CurrentUser != null ? web.CurrentUser.UserToken : null});
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SPUtility.TransferToErrorPage(ex.Message);
            }

            // Reached after a successful save and also when the configuration was empty, so an
            // empty wizard result only returns to the settings page.
            SPUtility.Redirect("WrkSetng.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current, Page.ClientQueryString); 

        }

        /// <summary>
        /// Copies the GeometryService setting from the root web's configuration list into conf.
        /// Exactly one matching item is required; with zero or several, conf keeps the URL it was
        /// deserialized with. Any exception is swallowed and leaves conf unchanged.
        /// </summary>
        private void SetGeometryServiceUrl(LocationFieldConfiguration conf)
        {
            try
            {
                SPWeb rootWeb = SPCoreUtility.GetSPWebNoDisposeRequired(SPContext.Current.Site);
                if (rootWeb != null && rootWeb.Lists != null)
                {
                    SPList configSettingList = rootWeb.Lists.TryGetList(ListConstants.ConfigurationSettingList);
                    SPListItemCollection configSettingList_Items = configSettingList.Items;
                    if (configSettingList != null && configSettingList_Items != null &&
                        configSettingList.Fields.ContainsField(ListConstants.ConfigurationSettingList_Value) &&
                        configSettingList_Items.Count > 0)
                    {
                        var geometryServiceItems = configSettingList_Items.Cast<SPListItem>()
                                                                          .Where(item => Equals(item["Title"], "GeometryService"));
                        if (geometryServiceItems.Count() == 1)
                        {
                            SPListItem item1 = geometryServiceItems.ElementAt(0);
                            // The stored text is parsed as a SharePoint URL field value, "url,
                            // description", and only the URL part is kept.
                            SPFieldUrlValue fieldvalue = new SPFieldUrlValue(item1[ListConstants.ConfigurationSettingList_Value] as string);
                            if (fieldvalue != null)
                            {
                                conf.GeometryServiceUrl = fieldvalue.Url;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Thread-pool callback that runs outside the request, so it rebuilds SPSite and SPWeb from
        /// the passed URL and disposes them through using blocks. With a token, the site opens as
        /// the requesting user; with null, it opens under the worker thread's identity. Any failure
        /// ends the run silently, with no logging.
        /// </summary>
        private void RunWorkflowOnListItems(object workflowInfo)
        {
            try
            {
                object[] workflowParams = (object[])workflowInfo;
                string siteUrl = (string)workflowParams[0];
                Guid listId = (Guid)workflowParams[1];
                Guid associationId = (Guid)workflowParams[2];
                SPUserToken userToken = workflowParams[3] as SPUserToken;

                using (SPSite site = userToken != null ? new SPSite(siteUrl, userToken) : new SPSite(siteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList list = web.Lists.GetList(listId, false);
                        if (list != null)
                        {
                            SPWorkflowAssociation spa = list.WorkflowAssociations[associationId];
                            if (spa != null)
                            {
                                SPListItemCollection features = list.Items;
                                // Starts one workflow instance per list item, passing the
                                // association's own data as the initiation data. Because the catch
                                // is outside the loop, an exception on one item stops the rest.
                                foreach (SPListItem item in features)
                                {
                                    site.WorkflowManager.StartWorkflow(item, spa, spa.AssociationData, true);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Associates the workflow without the location-field steps of Ok_Click.
        /// ThreadAbortException is rethrown so it is not reported through the error page; ending
        /// the response during a redirect raises it.
        /// </summary>
        protected void AssociateWorkflow_Click(object sender, EventArgs e)
        {
            try
            {
                CreateTaskList();
                CreateHistoryList();
                HandleAssociateWorkflow();
                SPUtility.Redirect("WrkSetng.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current, Page.ClientQueryString);   
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                SPUtility.TransferToErrorPage(String.Format(CultureInfo.CurrentCulture, workflowAssociationFailed, ex.Message));
            }
        }

        /// <summary>
        /// Same three steps as AssociateWorkflow_Click but without redirect or error handling, so
        /// exceptions reach Ok_Click's catch. The lists must exist first because
        /// HandleAssociateWorkflow resolves them by GUID.
        /// </summary>
        private SPWorkflowAssociation associateWorkflow()
        {
            CreateTaskList();
            CreateHistoryList();
            return HandleAssociateWorkflow();
        }

        /// <summary>
        /// The first request, with empty view state, parses the request, stores the result, and
        /// pre-fills existing association data. Postbacks restore the stored copy, so the request
        /// parameters are read only once.
        /// </summary>
        private void InitializeParams()
        {
            if (ViewState["associationParams"] == null)
            {
                InitializeAssociationParams();
                ViewState["associationParams"] = associationParams;
                SPWorkflowAssociation existingAssociation = GetExistingAssociation();
                PopulateFormFields(existingAssociation);

            }
            else
            {
                associationParams = (AssociationParams)ViewState["associationParams"];
            }
        }

        private void InitializeAssociationParams()
        {
            associationParams = new AssociationParams();
            associationParams.AssociationName = Request.Params["WorkflowName"];
            associationParams.BaseTemplate = Request.Params["WorkflowDefinition"];

            // Each flag is true only for a case-insensitive match. For example "on" gives true,
            // while a missing parameter compares null against "ON" and gives false.
            associationParams.AutoStartCreate = StringComparer.OrdinalIgnoreCase.Compare(Request.Params["AutoStartCreate"], "ON") == 0;
            associationParams.AutoStartChange = StringComparer.OrdinalIgnoreCase.Compare(Request.Params["AutoStartChange"], "ON") == 0;
            associationParams.AllowManual = StringComparer.OrdinalIgnoreCase.Compare(Request.Params["AllowManual"], "ON") == 0;
            associationParams.RequireManagedListPermisions = StringComparer.OrdinalIgnoreCase.Compare(Request.Params["ManualPermManageListRequired"], "ON") == 0;
            associationParams.SetDefaultApprovalWorkflow= StringComparer.OrdinalIgnoreCase.Compare(Request.Params["SetDefault"], "ON") == 0;
            associationParams.LockItem = StringComparer.OrdinalIgnoreCase.Compare(Request.Params["AllowEdits"], "FALSE") == 0;
            associationParams.ContentTypePushDown = StringComparer.OrdinalIgnoreCase.Compare(Request.Params["UpdateLists"], "TRUE") == 0;
            
            // A missing or empty GuidAssoc leaves Guid.Empty, meaning a new association. A value
            // that is not a GUID makes the Guid constructor throw FormatException.
            string associationGuidStr = Request.Params["GuidAssoc"];
            if(!string.IsNullOrEmpty(associationGuidStr))
            {
                associationParams.AssociationGuid = new Guid(associationGuidStr);
            }

            // The association type must be set first, because the task and history list parsers
            // treat site content type associations differently.
            InitializeAssociationTypeParams();
            InitializeTaskListParams();
            InitializeHistoryListParams();
        }

        /// <summary>
        /// ctype with List gives a list content type association; ctype alone gives a site content
        /// type association; List alone gives a list association; neither gives a web association.
        /// The List value must parse as a GUID.
        /// </summary>
        private void InitializeAssociationTypeParams()
        {
            string masterUrl = Request.QueryString["List"];
            string ctypeStr = Request.QueryString["ctype"];

            if (!string.IsNullOrEmpty(ctypeStr))
            {
                if (!string.IsNullOrEmpty(masterUrl))
                {
                    associationParams.AssociationType = WorkflowAssociationType.ListContentTypeAssociation;
                    associationParams.TargetListGuid = new Guid(masterUrl);
                }
                else
                {
                    associationParams.AssociationType = WorkflowAssociationType.SiteContentTypeAssociation;
                }
                associationParams.ContentTypeId = new SPContentTypeId(ctypeStr);
            }
            else if (!string.IsNullOrEmpty(masterUrl))
            {
                associationParams.AssociationType = WorkflowAssociationType.ListAssociation;
                associationParams.TargetListGuid = new Guid(masterUrl);
            }
            else
            {
                associationParams.AssociationType = WorkflowAssociationType.WebAssociation;
            }
        }

        /// <summary>
        /// For site content type associations the raw value is taken as a list title. Otherwise a
        /// leading "z" marks a new list name: "zGeocode Tasks" gives TaskListName "Geocode Tasks"
        /// and leaves the GUID empty for CreateTaskList. Any other value must parse as a GUID. For
        /// non-site-content-type associations a missing parameter makes StartsWith throw.
        /// </summary>
        private void InitializeTaskListParams()
        {
            string taskListValue = Request.Params["TaskList"];

            if(associationParams.AssociationType == WorkflowAssociationType.SiteContentTypeAssociation)
            {
                associationParams.TaskListName = taskListValue;
            }
            else if (taskListValue.StartsWith("z"))
            {
                associationParams.TaskListName = taskListValue.Substring(1);
            }
            else
            {
                associationParams.TaskListGuid = new Guid(taskListValue);
            }
        }

        /// <summary>
        /// Applies the same three rules as InitializeTaskListParams to the HistoryList parameter.
        /// </summary>
        private void InitializeHistoryListParams()
        {
            string historyListValue = Request.Params["HistoryList"];

            if (associationParams.AssociationType == WorkflowAssociationType.SiteContentTypeAssociation)
            {
                associationParams.HistoryListName = historyListValue;
            }
            else if (historyListValue.StartsWith("z"))
            {
                associationParams.HistoryListName = historyListValue.Substring(1);
            }
            else
            {
                associationParams.HistoryListGuid = new Guid(historyListValue);
            }
        }

        /// <summary>
        /// Returns null when a new association is being created. Otherwise it indexes, by GUID, the
        /// collection that matches the association type, with web associations as the default case.
        /// </summary>
        private SPWorkflowAssociation GetExistingAssociation()
        {
            if (associationParams.AssociationGuid != Guid.Empty)
            {
                SPWorkflowAssociationCollection associationCollection;
                switch (associationParams.AssociationType)
                {
                    case WorkflowAssociationType.ListAssociation:
                        associationCollection = Web.Lists[associationParams.TargetListGuid].WorkflowAssociations;
                        break;
                    case WorkflowAssociationType.ListContentTypeAssociation:
                        associationCollection = Web.Lists[associationParams.TargetListGuid].ContentTypes[associationParams.ContentTypeId].WorkflowAssociations;
                        break;
                    case WorkflowAssociationType.SiteContentTypeAssociation:
                        associationCollection = Web.ContentTypes[associationParams.ContentTypeId].WorkflowAssociations;
                        break;
                    default:
                        associationCollection = Web.WorkflowAssociations;
                        break;
                }

                return associationCollection[associationParams.AssociationGuid];
            }

            return null;
        }

        /// <summary>
        /// Runs only when no GUID arrived, that is, a "z" name was given, and the type is not site
        /// content type, whose associations reference lists by title. The new GUID is stored back
        /// so the Associate methods can resolve Web.Lists[TaskListGuid].
        /// </summary>
        private void CreateTaskList()
        {
            if (associationParams.TaskListGuid == Guid.Empty && associationParams.AssociationType != WorkflowAssociationType.SiteContentTypeAssociation)
            {
                associationParams.TaskListGuid = CreateList(associationParams.TaskListName, taskListDescription, SPListTemplateType.Tasks);
            }
        }

        /// <summary>
        /// Mirrors CreateTaskList for the history list, using the WorkflowHistory template.
        /// </summary>
        private void CreateHistoryList()
        {
            if (associationParams.HistoryListGuid == Guid.Empty && associationParams.AssociationType != WorkflowAssociationType.SiteContentTypeAssociation)
            {
                associationParams.HistoryListGuid = CreateList(associationParams.HistoryListName, historyListDescription, SPListTemplateType.WorkflowHistory);
            }
        }

        /// <summary>
        /// Tries the requested name, then appends a counter: if "Tasks" exists, "Tasks0", then
        /// "Tasks1", and so on. The last name checked is "Tasks99", and when all are taken the
        /// listCreationFailed message is thrown. Returns the GUID from Web.Lists.Add.
        /// </summary>
        private Guid CreateList(string name, string description, SPListTemplateType type)
        {
            string itemName = name;
            for (int tryCount = 0; tryCount <= CreateListTryCount; ++tryCount)
            {
                if (Web.Lists.TryGetList(itemName) == null)
                {
                    return Web.Lists.Add(itemName, description, type);
                }

                itemName = name + tryCount.ToString(CultureInfo.InvariantCulture);
            }

            throw new Exception(string.Format(CultureInfo.CurrentCulture, listCreationFailed, name));
        }

        /// <summary>
        /// Dispatches on the association type. Only the list branch returns the association; the
        /// other branches save theirs and return null.
        /// </summary>
        private SPWorkflowAssociation HandleAssociateWorkflow()
        {
            SPWorkflowAssociation spaOut = null;
            switch (associationParams.AssociationType)
            {
                case WorkflowAssociationType.ListAssociation:
                    spaOut = AssociateListWorkflow();
                    break;
                case WorkflowAssociationType.WebAssociation:
                    AssociateSiteWorkflow();
                    break;
                case WorkflowAssociationType.ListContentTypeAssociation:
                    AssociateListContentTypeWorkflow();
                    break;
                case WorkflowAssociationType.SiteContentTypeAssociation:
                    AssociateSiteContentTypeWorkflow();
                    break;
                default:
                    break;
            }

            return spaOut;
        }

        /// <summary>
        /// Site content type associations are created and updated with task and history list titles
        /// rather than SPList objects. When ContentTypePushDown is set,
        /// UpdateWorkflowAssociationsOnChildren is called to propagate the association to child
        /// content types.
        /// </summary>
        private void AssociateSiteContentTypeWorkflow()
        {
            SPContentType contentType = Web.ContentTypes[associationParams.ContentTypeId];
            SPWorkflowAssociation newAssociation;
            if (associationParams.AssociationGuid == Guid.Empty)
            {
                newAssociation = SPWorkflowAssociation.CreateWebContentTypeAssociation(Web.WorkflowTemplates[new Guid(associationParams.BaseTemplate)], associationParams.AssociationName, associationParams.TaskListName, associationParams.HistoryListName);
                PopulateAssociationParams(newAssociation);
                contentType.WorkflowAssociations.Add(newAssociation);
            }
            else
            {
                newAssociation = contentType.WorkflowAssociations[associationParams.AssociationGuid];
                newAssociation.TaskListTitle = associationParams.TaskListName;
                newAssociation.HistoryListTitle = associationParams.HistoryListName;
                PopulateAssociationParams(newAssociation);
                contentType.WorkflowAssociations.Update(newAssociation);
            }

            if (associationParams.ContentTypePushDown)
            {
                contentType.UpdateWorkflowAssociationsOnChildren(false);
            }
        }

        /// <summary>
        /// Same create-or-update pattern for a content type of the target list, with the task and
        /// history lists resolved by GUID.
        /// </summary>
        private void AssociateListContentTypeWorkflow()
        {
            SPContentType contentType = Web.Lists[associationParams.TargetListGuid].ContentTypes[associationParams.ContentTypeId];
            SPWorkflowAssociation newAssociation;
            if (associationParams.AssociationGuid == Guid.Empty)
            {
                newAssociation = SPWorkflowAssociation.CreateListContentTypeAssociation(Web.WorkflowTemplates[new Guid(associationParams.BaseTemplate)], associationParams.AssociationName, Web.Lists[associationParams.TaskListGuid], Web.Lists[associationParams.HistoryListGuid]);
                PopulateAssociationParams(newAssociation);
                contentType.WorkflowAssociations.Add(newAssociation);
            }
            else
            {
                newAssociation = contentType.WorkflowAssociations[associationParams.AssociationGuid];
                newAssociation.SetTaskList(Web.Lists[associationParams.TaskListGuid]);
                newAssociation.SetHistoryList(Web.Lists[associationParams.HistoryListGuid]);
                PopulateAssociationParams(newAssociation);
                contentType.WorkflowAssociations.Update(newAssociation);
            }

            if (associationParams.ContentTypePushDown)
            {
                contentType.UpdateWorkflowAssociationsOnChildren(false);
            }
        }

        /// <summary>
        /// Associates a list with the Geocode workflow, and returns a SPWorkflowAssociation.
        /// </summary>
        /// <returns>SPWorkflowAssociation</returns>
        private SPWorkflowAssociation AssociateListWorkflow()
        {
            // Within Ok_Click an existing list association has already been removed and its GUID
            // cleared, so that path always takes the create branch.
            SPList spl = Web.Lists[associationParams.TargetListGuid];

            SPWorkflowAssociation newAssociation;
            if (associationParams.AssociationGuid == Guid.Empty)
            {
                newAssociation = SPWorkflowAssociation.CreateListAssociation(Web.WorkflowTemplates[new Guid(associationParams.BaseTemplate)], associationParams.AssociationName, Web.Lists[associationParams.TaskListGuid], Web.Lists[associationParams.HistoryListGuid]);
                PopulateAssociationParams(newAssociation);
                spl.WorkflowAssociations.Add(newAssociation);
            }
            else
            {
                newAssociation = spl.WorkflowAssociations[associationParams.AssociationGuid];
                newAssociation.SetTaskList(Web.Lists[associationParams.TaskListGuid]);
                newAssociation.SetHistoryList(Web.Lists[associationParams.HistoryListGuid]);
                PopulateAssociationParams(newAssociation);
                spl.WorkflowAssociations.Update(newAssociation);
            }

            // Runs after the association is added or updated, so association.Id is the one stored
            // on the list.
            SetDefaultContentApprovalWorkflow(spl, newAssociation);

            return newAssociation;
        }

        /// <summary>
        /// Acts only when the list has minor versions enabled. If SetDefault was requested and this
        /// is not yet the default, moderation is switched on with drafts visible to approvers, and
        /// the association becomes the default approval workflow. If not requested but currently
        /// the default, the default is cleared to Guid.Empty.
        /// </summary>
        private void SetDefaultContentApprovalWorkflow(SPList targetList, SPWorkflowAssociation association)
        {
            if (targetList.EnableMinorVersions)
            {
                if (targetList.DefaultContentApprovalWorkflowId != association.Id && associationParams.SetDefaultApprovalWorkflow)
                {
                    if (!targetList.EnableModeration)
                    {
                        targetList.EnableModeration = true;
                        targetList.DraftVersionVisibility = DraftVisibilityType.Approver;
                    }
                    targetList.DefaultContentApprovalWorkflowId = association.Id;
                    targetList.Update();
                }
                else if (targetList.DefaultContentApprovalWorkflowId == association.Id  && !associationParams.SetDefaultApprovalWorkflow)
                {
                    targetList.DefaultContentApprovalWorkflowId = Guid.Empty;
                    targetList.Update();
                }
            }
        }

        /// <summary>
        /// Web-scoped association, with the task and history lists resolved by GUID from the
        /// current web.
        /// </summary>
        private void AssociateSiteWorkflow()
        {
            if(associationParams.AssociationGuid == Guid.Empty)
            {
                SPWorkflowAssociation newAssociation = SPWorkflowAssociation.CreateWebAssociation(Web.WorkflowTemplates[new Guid(associationParams.BaseTemplate)], associationParams.AssociationName, Web.Lists[associationParams.TaskListGuid], Web.Lists[associationParams.HistoryListGuid]);
                PopulateAssociationParams(newAssociation);
                Web.WorkflowAssociations.Add(newAssociation);
            }
            else
            {
                SPWorkflowAssociation newAssociation = Web.WorkflowAssociations[associationParams.AssociationGuid];
                newAssociation.SetTaskList(Web.Lists[associationParams.TaskListGuid]);
                newAssociation.SetHistoryList(Web.Lists[associationParams.HistoryListGuid]);
                PopulateAssociationParams(newAssociation);
                Web.WorkflowAssociations.Update(newAssociation);
            }
        }

        /// <summary>
        /// Copies the request flags onto the association and replaces its data with fresh
        /// GetAssociationData JSON, so data from an earlier save is overwritten. The manual-start
        /// permission mask is reset to none. When the option is set it becomes ManageLists if a
        /// target list is known, otherwise ManageWeb; a web association, for example, gets
        /// ManageWeb.
        /// </summary>
        private void PopulateAssociationParams(SPWorkflowAssociation association)
        {
            association.Name = associationParams.AssociationName;
            association.AutoStartCreate = associationParams.AutoStartCreate;
            association.AutoStartChange = associationParams.AutoStartChange;
            association.AllowManual = associationParams.AllowManual;
            association.LockItem = associationParams.LockItem;
            association.ContentTypePushDown = associationParams.ContentTypePushDown;

            if (association.AllowManual)
            {
                association.PermissionsManual = 0;
                if (associationParams.RequireManagedListPermisions)
                {
                    association.PermissionsManual |= associationParams.TargetListGuid != Guid.Empty ? SPBasePermissions.ManageLists : SPBasePermissions.ManageWeb;
                }
            }

            association.AssociationData = GetAssociationData();
        }
        #endregion
    }
}
