/*
 * Renders a SharePoint location field as a hosted map page and writes the chosen location back
 * when the item is saved. The abstract base registers client scripts through the ASP.NET
 * ScriptManager when one is present; otherwise it emits plain script includes, resolved from a
 * path or an embedded web resource. The derived control binds its value to a hidden field found in
 * its rendering template. On the first non-postback render it collects settings from the root
 * web's configuration list, site credentials, the current item, form layout data and the field's
 * configuration into query parameters and hidden fields, then sets the host element's src.
 * UpdateFieldValueInItem sets the itemSaved flag, which OnUnload then reads to decide whether to
 * complete an associated workflow task and write the location to the item, its shape columns and
 * any linked external entity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.WebParts.Resources;
using Microsoft.SharePoint.Workflow;
using ESRI.ArcGIS.Client.Utils;
using Microsoft.SharePoint.BusinessData.Infrastructure;
using ESRI.ArcGIS.Mapping.Core;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{

    /// <summary>
    /// custom field control of value and its template based web controls.
    /// </summary>
    public abstract class BaseCustomFieldWebControl : BaseFieldControl, IScriptControl
    {
        /// <summary>
        /// Both branches end in registerJavaScript, which checks for a ScriptManager again. The
        /// early return stops the manual path from also running when a manager exists.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // Find the script manager
            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
            if (scriptManager != null)
            {
                //if is partial page rendering, no need to register.
                //Cause AJAX controls will deal with registeration.
                if (!scriptManager.IsInAsyncPostBack)
                {
                    registerJavaScript();
                }

                return;
            }

            //Else manually render script description
            registerJavaScript();

        }

        /// <summary>
        /// With a ScriptManager, the control is handed over as an IScriptControl, and the manager
        /// later pulls GetScriptReferences and GetScriptDescriptors itself. Without one, each
        /// reference becomes a client script include. This runs from OnPreRender, the stage at
        /// which ScriptManager expects script controls to register.
        /// </summary>
        protected void registerJavaScript()
        {
            // Find the script manager
            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
            if (scriptManager != null)
            {
                scriptManager.RegisterScriptControl(this);
                return;
            }

            IEnumerable<ScriptReference> scriptReferences = this.GetScriptReferences();

            // The base GetScriptReferences returns null, so unless a subclass overrides it nothing
            // is emitted.
            if (null == scriptReferences)
            {
                return;
            }

            //Else manually render script referenges
            foreach (ScriptReference script in scriptReferences)
            {
                // The key is the path when there is one, otherwise the resource name: a reference
                // with Path "/js/a.js" and Name "x" keys on "/js/a.js". Already-registered keys
                // are skipped, so several controls sharing a script emit it once per page.
                string key = string.IsNullOrEmpty(script.Path) ? script.Name : script.Path;
                if (this.Page.ClientScript.IsClientScriptIncludeRegistered(key))
                {
                    continue;
                }

                string url = this.getScriptReferenceUrl(script, this.Page);
                this.Page.ClientScript.RegisterClientScriptInclude(key, url);
            }
        }

        /// <summary>
        /// The reference must have a name or a path, and an assembly reference also needs a name.
        /// When a path is present it wins over any assembly resource.
        /// </summary>
        private string getScriptReferenceUrl(ScriptReference script, Page page)
        {
            bool containsName = !string.IsNullOrEmpty(script.Name);
            bool containsAssembly = !string.IsNullOrEmpty(script.Assembly);
            bool containsPath = !string.IsNullOrEmpty(script.Path);
            if (!containsName && !containsPath)
            {
                throw new InvalidOperationException(Strings.ExceptionMustSpecifyPathOrName);
            }
            if (containsAssembly && !containsName)
            {
                throw new InvalidOperationException(Strings.ExceptionAssemblyMustHaveName);
            }
            if (containsPath)
            {
                return script.Path;
            }
            // GetWebResourceUrl only uses the type to identify its assembly, so the first exported
            // type of the loaded assembly is enough to build the resource URL.
            Assembly assembly = Assembly.Load(script.Assembly);
            return page.ClientScript.GetWebResourceUrl(assembly.GetExportedTypes()[0], script.Name);
        }

        /// <summary>
        /// Returns no descriptors by default. The derived control in this file does not override
        /// this or GetScriptReferences.
        /// </summary>
        public virtual IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            return null;
        }

        public virtual IEnumerable<ScriptReference> GetScriptReferences()
        {
            return null;
        }

       
    }


    /// <summary>
    /// This control is what front end users will interact with.
    /// Which is embed within the fieldtemplate as a typical HTML control.
    /// </summary>
    public class LocationOnMapCustomFieldWebControl : BaseCustomFieldWebControl
    {
        /// <summary>
        /// Holds the location column value as a JSON string, which is deserialized elsewhere as
        /// LocationOnMapColumnValue. It backs the Value property.
        /// </summary>
        protected HiddenField LocationOnMapHiddenField;
        /// <summary>
        /// Its value must be exactly "true" for closeAssociatedTaskIfNeccesary to complete the
        /// workflow task.
        /// </summary>
        protected HiddenField closeAssociatedTaskHiddenField;
        /// <summary>
        /// Holds a JSON object of address attributes. Each key is copied onto the external entity
        /// instance, and an empty value blocks the write-back in OnUnload.
        /// </summary>
        protected HiddenField AddressHiddenField;
        /// <summary>
        /// The host element whose src attribute and inline size are set in initializeEmfComponent.
        /// </summary>
        protected HtmlControl LocationOnMapWidgetHost;
        /// <summary>
        /// Set by UpdateFieldValueInItem during a save and read later in the same request by
        /// OnUnload.
        /// </summary>
        private bool itemSaved;
        

        protected override string DefaultTemplateName
        {
            get
            {
                return "LocationOnMapCustomFieldWebControl";
            }
        }

        /// <summary>
        /// The getter ignores what the setter stored and always returns the default template, so
        /// every control mode renders the same template.
        /// </summary>
        public override string DisplayTemplateName
        {
            get
            {
                return this.DefaultTemplateName;
            }
            set
            {
                base.DisplayTemplateName = value;
            }
        }

        /// <summary>
        /// EnsureChildControls runs first so the template's hidden field exists before it is read
        /// or written. The setter casts to string, so a non-string value throws
        /// InvalidCastException.
        /// </summary>
        public override object Value
        {
            get
            {
                this.EnsureChildControls();
                return this.LocationOnMapHiddenField.Value;
            }
            set
            {
                this.EnsureChildControls();
                this.LocationOnMapHiddenField.Value = (string)value;
            }
        }

        /// <summary>
        /// With no Field the method returns before the template is built, and the template-bound
        /// fields stay unset.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (Field == null)
            {
                return;
            }
            base.CreateChildControls();

            // FindControl returns null for a missing ID, which is turned into an
            // ArgumentException. A template lacking any of the four IDs therefore fails here
            // rather than later at render or save.
            this.LocationOnMapHiddenField = (HiddenField)TemplateContainer.FindControl("locationOnMapHiddenField");
            if (this.LocationOnMapHiddenField == null)
            {
                throw new ArgumentException("LocationOnMapHiddenField is null. Corrupted ascx file.");
            }

            closeAssociatedTaskHiddenField = (HiddenField)TemplateContainer.FindControl("closeAssociatedTaskHiddenField");
            if (closeAssociatedTaskHiddenField == null)
            {
                throw new ArgumentException("closeAssociatedTaskHiddenField is null. Corrupted ascx file.");
            }


            this.LocationOnMapWidgetHost = (HtmlControl)TemplateContainer.FindControl("locationOnMapWidgetHost");
            if (this.LocationOnMapWidgetHost == null)
            {
                throw new ArgumentException("LocationOnMapWidgetHost is null. Corrupted ascx file.");
            }

            AddressHiddenField = (HiddenField)TemplateContainer.FindControl("addressHiddenField");
            if (AddressHiddenField == null)
            {
                throw new ArgumentException("AddressHiddenField is null. Corrupted ascx file.");
            }
        }

        /// <summary>
        /// The host src is built only on an initial GET, not on postbacks or callbacks.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            if (!this.Page.IsPostBack && !this.Page.IsCallback)
            {
                initializeEmfComponent();
            }
        }



        private void initializeEmfComponent()
        {
            // The settings list is taken from the site collection's root web, so every web in the
            // site shares one configuration.
            var geocodeConfigurationsList = List.ParentWeb.Site.RootWeb.Lists[ListConstants.ConfigurationSettingList];

            var iframeSrcParams = new Dictionary<string, string>();

            iframeSrcParams.Add("IsDlg", "1");
            iframeSrcParams.Add("SiteUrl", SPContext.Current.Web.Url);
            iframeSrcParams.Add("SiteUrlRelative", SPContext.Current.Web.ServerRelativeUrl);
            iframeSrcParams.Add("EsriMapsWebRoot", ListConstants.EsriMapsWebRootPath);


            // First throws InvalidOperationException when no item has the title
            // "ArcGISConnection". An item with a null value falls back to the default connection
            // constant.
            var arcGISConnectionSetting = geocodeConfigurationsList.Items.Cast<SPListItem>().First(item1 =>
            {
                return Object.Equals(item1[ListConstants.Title], "ArcGISConnection");
            });
            // The "as string" cast turns a non-string stored value into null.
            var arcGISConnection = ((arcGISConnectionSetting[ListConstants.ConfigurationSettingList_Value]) ?? ListConstants.ArcGISConnection) as string;
            iframeSrcParams.Add("ArcGISConnection", arcGISConnection);
            var allowSignInOverHttpProxySetting = geocodeConfigurationsList.Items.Cast<SPListItem>().First(item1 =>
            {
                return Object.Equals(item1[ListConstants.Title], "AllowSignInOverHttpProxy");
            });
            // A missing value defaults to "False", which is passed on as text.
            var allowSignInOverHttpProxy = ((allowSignInOverHttpProxySetting[ListConstants.ConfigurationSettingList_Value]) ?? "False") as string;
            iframeSrcParams.Add("AllowSignInOverHttpProxy", allowSignInOverHttpProxy);

            bool autoSignGuest = false;

            var AppId = ESRI.ArcGIS.Mapping.SharePoint.Core.Security.TokenProvider.GetCredentialValue(SPContext.Current.Site, "AppId", false);
            bool supportsGuest = ESRI.ArcGIS.Mapping.SharePoint.Core.Security.TokenProvider.GetSupportsGuest(SPContext.Current.Site);
            // AutoSignGuest is read only when guest access is supported. A parse failure leaves it
            // false, so "True" gives true while "yes" gives false.
            if (supportsGuest)
            {
                var autoSignGuestString = ESRI.ArcGIS.Mapping.SharePoint.Core.Security.TokenProvider.GetCredentialValue(SPContext.Current.Site, "AutoSignGuest", false);
                bool.TryParse(autoSignGuestString, out autoSignGuest);
            }

            iframeSrcParams.Add("OAuthAppId", AppId);
            iframeSrcParams.Add("supportsGuest", supportsGuest ? "true":"false");
            iframeSrcParams.Add("autoSignGuest", autoSignGuest ? "true" : "false");

            // The client IDs let the hosted page find these hidden fields in the parent page.
            iframeSrcParams.Add("LocationOnMapHiddenFieldClientId", this.LocationOnMapHiddenField.ClientID);
            iframeSrcParams.Add("AddressHiddenFieldClientId", AddressHiddenField.ClientID);
            iframeSrcParams.Add("InitScriptPath", "LocationFieldWebControlInit.js");

            // Only Edit and New add isEditMode; Display and other modes leave the parameter out
            // entirely.
            if (this.ControlMode == SPControlMode.Edit || this.ControlMode == SPControlMode.New)
            {
                iframeSrcParams.Add("isEditMode", "1");
            }

            //connect the record to hidden field in UI, so the hosted page can read.
            SharePointListItem siteRecord = null;
            // The record is serialized into a hidden field added during PreRender so that it still
            // renders. Its ClientID is read after Controls.Add, so it includes this control's
            // naming-container prefix.
            SPListItem spListItem = Item as SPListItem;
            if (spListItem != null)
            {
                siteRecord = SharepointUtils.GetRecordForListItem(spListItem, this.ControlMode == SPControlMode.New, this.ControlMode == SPControlMode.Display);

                if (siteRecord != null)
                {
                    var hiddenField = new System.Web.UI.WebControls.HiddenField();
                    hiddenField.Value = ESRI.ArcGIS.Mapping.Core.JsonSerializer.Serialize<SharePointListItem>(siteRecord);
                    Controls.Add(hiddenField);

                    iframeSrcParams.Add("HiddenSharePointListItemClientId", hiddenField.ClientID);
                }
            }

            // Layout data is gathered for both form page versions. A null result is left out, so
            // the serialized dictionary may be empty.
            var formElements_2010 = SharePointFormWebPageUtils.GetFormUIElements2010(this.Page, this.LocationOnMapHiddenField);
            var formElements_2013 = SharePointFormWebPageUtils.GetFormUIElements2013(this.Page, this.LocationOnMapHiddenField);

            var combined = new Dictionary<string, List<FormUIElement>>();
            if(formElements_2010 != null)
            {
                combined.Add("formElements_2010", formElements_2010);
            }

            if(formElements_2013 != null)
            {
                combined.Add("formElements_2013", formElements_2013);
            }

            var hiddenFieldOfFormUIElements = new System.Web.UI.WebControls.HiddenField();
            hiddenFieldOfFormUIElements.Value = ESRI.ArcGIS.Mapping.Core.JsonSerializer.Serialize<Dictionary<string, List<FormUIElement>>>(combined);
            Controls.Add(hiddenFieldOfFormUIElements);
            iframeSrcParams.Add("HiddenFormUIElementsClientId", hiddenFieldOfFormUIElements.ClientID);

            // The root folder's ListType property marks connected lists. Any other value, or none,
            // adds no flag.
            var listType2 = List.GetRootFolderProperty("ListType");
            if (listType2 != null && ((string)listType2) == "ConnectedList")
            {
                iframeSrcParams.Add("isConnectList", "1");
            }

            // Only the list's first field of the location type name is used. When its
            // LocationFieldConfiguration attribute is empty, a default configuration is used.
            var locationFieldExists2 = SharepointUtils.GetFirstFieldOfTypeName(List, "ESRI.ArcGIS.Mapping.SharePoint.Location") as LocationOnMapCustomField;
            if (locationFieldExists2 != null)
            {
                LocationFieldConfiguration configuration = null;
                var config = locationFieldExists2.GetFieldAttribute("LocationFieldConfiguration") as string;
                if (string.IsNullOrEmpty(config))
                {
                    configuration = new LocationFieldConfiguration();
                }
                else
                {
                    configuration = ESRI.ArcGIS.Mapping.Core.JsonSerializer.Deserialize<LocationFieldConfiguration>(config);
                }

                // Sizes come from the configuration, so MapWidth 400 and MapHeight 300 give
                // "400px" and "300px". The height is also passed as HeightStyle.
                this.LocationOnMapWidgetHost.Style["width"] = configuration.MapWidth.ToString() + "px";
                this.LocationOnMapWidgetHost.Style["height"] = configuration.MapHeight.ToString() + "px";
                LocationOnMapWidgetHost.Style["border"] = "1px solid #ababab";


                iframeSrcParams.Add("HeightStyle", configuration.MapHeight.ToString() + "px");

                var hiddenField = new System.Web.UI.WebControls.HiddenField();
                hiddenField.Value = ESRI.ArcGIS.Mapping.Core.JsonSerializer.Serialize<LocationFieldConfiguration>(configuration);
                Controls.Add(hiddenField);
                iframeSrcParams.Add("HiddenLocationFieldConfigurationClientId", hiddenField.ClientID);

                // The hidden field is overwritten with the value stored in the item's location
                // column, replacing whatever the base set earlier.
                LocationOnMapHiddenField.Value = spListItem[locationFieldExists2.Id] as string;
            }

            // An empty hive prefix selects "SP2010"; any other prefix selects "SP2013".
            if (string.IsNullOrEmpty(SharepointUtils.GetHivePrefix()))
            {
                iframeSrcParams.Add("spServerVersion", "SP2010");
            }
            else
            {
                iframeSrcParams.Add("spServerVersion", "SP2013");
            }

            iframeSrcParams.Add("SPLanguage", SPContext.Current.Web.Locale.Name);

            // The src is set last so that it carries every parameter gathered above, including the
            // client IDs of the dynamically added hidden fields.
            LocationOnMapWidgetHost.Attributes["src"] = SharepointUtils.GetFullHostedPageUrl(iframeSrcParams);
        }

        /// <summary>
        /// The flag records that the base copied the value into the item, which is what lets
        /// OnUnload do its write-back.
        /// </summary>
        public override void UpdateFieldValueInItem()
        {
            base.UpdateFieldValueInItem();
            itemSaved = true;
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);

            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
            bool isInAsyncPostBack = scriptManager != null && scriptManager.IsInAsyncPostBack;
            // Task completion runs only on full postbacks; async postbacks skip it.
            if (this.Page.IsPostBack && !isInAsyncPostBack)
            {
                closeAssociatedTaskIfNeccesary();
            }

         

            string locationOnMapColumnValue = LocationOnMapHiddenField.Value;
            // The write-back needs both a save in this request and a non-empty address value.
            if (itemSaved && AddressHiddenField.Value != "")
            {
                SPListItem item = Item as SPListItem;


                try
                {
                    var locationFieldExists = SharepointUtils.GetFirstFieldOfTypeName(List, "ESRI.ArcGIS.Mapping.SharePoint.Location") as LocationOnMapCustomField;
                    if (locationFieldExists != null)
                    {
                        // The raw JSON is stored in the location column. ShapeX and ShapeY are set
                        // only when a selected candidate has a location and both columns exist.
                        item[locationFieldExists.Id] = locationOnMapColumnValue;
                        var locationObj = ESRI.ArcGIS.Mapping.Core.JsonSerializer.Deserialize<LocationOnMapColumnValue>(locationOnMapColumnValue);
                        if (locationObj != null && locationObj.SelectedCandidate != null && locationObj.SelectedCandidate.Location != null)
                        {
                            if (item.Fields.ContainsField("ShapeX")
                                && item.Fields.ContainsField("ShapeY"))
                            {
                                item["ShapeX"] = locationObj.SelectedCandidate.Location.X;
                                item["ShapeY"] = locationObj.SelectedCandidate.Location.Y;
                            }
                        }
                    }

                    // Update persists the location and shape values before the external entity is
                    // touched.
                    item.Update();

                    // The root folder property names the external data field. That field is cast
                    // to SPBusinessDataField to reach its entity namespace, name and system
                    // instance.
                    var externalEntityNameRef = List.GetRootFolderProperty("ExternalDataFieldName");
                    if (externalEntityNameRef != null)
                    {
                        var field2 = List.Fields[externalEntityNameRef as string];
                        if (field2 != null)
                        {
                            SPBusinessDataField externalEntityRef = (SPBusinessDataField)field2;


                            // The BDC metadata catalog is loaded through the farm's BDC service
                            // for this site's service context.
                            Microsoft.SharePoint.SPServiceContext mossContext = SPServiceContext.GetContext(List.ParentWeb.Site);
                            Microsoft.BusinessData.MetadataModel.IMetadataCatalog catalog = null;
                            Microsoft.SharePoint.BusinessData.SharedService.BdcService service = SPFarm.Local.Services.GetValue<Microsoft.SharePoint.BusinessData.SharedService.BdcService>(String.Empty);
                            if (null != service)
                            {
                                catalog = service.GetDatabaseBackedMetadataCatalog(mossContext);
                            }

                            var entity = catalog.GetEntity(externalEntityRef.EntityNamespace, externalEntityRef.EntityName);
                            // The related field holds an encoded entity instance id. Its first
                            // decoded identifier becomes the key used to find the entity instance
                            // in the named system instance.
                            var value = item[externalEntityRef.RelatedField].ToString();
                            var valuesInternal = EntityInstanceIdEncoder
                                .DecodeEntityInstanceId(value);

                            var entityInstanceKey = new Microsoft.BusinessData.Runtime.Identity(valuesInternal[0]);
                            Microsoft.BusinessData.Runtime.IEntityInstance entityInstance = entity.FindSpecific(entityInstanceKey, entity.GetLobSystem().GetLobSystemInstances()[externalEntityRef.SystemInstanceName]);

                            // The same JSON is deserialized again to get the selected candidate's
                            // coordinates, which go into BCSShapeX and BCSShapeY.
                            var locationOnMapColumnValueObject = ESRI.ArcGIS.Mapping.Core.JsonSerializer.Deserialize<LocationOnMapColumnValue>(locationOnMapColumnValue);

                            entityInstance["BCSShapeX"] = locationOnMapColumnValueObject.SelectedCandidate.Location.X;
                            entityInstance["BCSShapeY"] = locationOnMapColumnValueObject.SelectedCandidate.Location.Y;


                            var serializer = new JavaScriptSerializer();
                            // Every key of the address JSON object is assigned as an entity field
                            // name, so the keys must match fields of the external entity.
                            foreach (var kvp in serializer.DeserializeObject(this.AddressHiddenField.Value) as Dictionary<string, object>)
                            {
                                entityInstance[kvp.Key] = kvp.Value;
                            }

                            // Update sends the coordinate and address changes to the external
                            // system.
                            entityInstance.Update();


                        }

                    }
                }
                catch (Exception exc)
                {
                    throw exc;
                }

            }
        }

        /// <summary>
        /// Each guard returns quietly when it fails: Edit mode, the close flag exactly "true", a
        /// non-empty value and a matching workflow association. Only then is the task looked up and
        /// closed.
        /// </summary>
        private void closeAssociatedTaskIfNeccesary()
        {
            if (this.ControlMode != SPControlMode.Edit)
            {
                return;
            }

            bool signalComplete = "true".Equals(closeAssociatedTaskHiddenField.Value);
            if (!signalComplete)
            {
                return;
            }

            var field = Value as string;
            if (string.IsNullOrEmpty(field))
            {
                return;
            }

            SPWorkflowAssociation wfGeocodeAssociation = getAssociatedGeocodeWorkflowAssociation();
            if (wfGeocodeAssociation == null)
            {
                return;
            }

            SPListItem taskItem = getAssociatedTaskListItem(wfGeocodeAssociation.TaskListId, field);

            closeAssociatedTask(taskItem);

        }

        /// <summary>
        /// When the columns exist, Status becomes "Completed" and "% Complete" becomes 1. Any
        /// exception from setting the values or updating is swallowed, so the unload continues even
        /// if the task cannot be closed.
        /// </summary>
        private void closeAssociatedTask(SPListItem taskItem)
        {
            if (taskItem == null)
            {
                return;
            }

            try
            {
                if (taskItem.Fields.ContainsField("Status"))
                {
                    taskItem["Status"] = "Completed";
                }
                if (taskItem.Fields.ContainsField("% Complete"))
                {
                    taskItem["% Complete"] = 1;
                }

                taskItem.Update();
            }
            catch
            { }
        }



        /// <summary>
        /// The first workflow association whose BaseId equals the fixed template id is returned.
        /// The result is null when the list has no associations or none match.
        /// </summary>
        private SPWorkflowAssociation getAssociatedGeocodeWorkflowAssociation()
        {
            SPWorkflowAssociation wfGeocodeAssociation = null;

            var wfAss = List.WorkflowAssociations;
            if (wfAss != null)
            {

                var geocodeWorkflowguid = new Guid("a6ef3fb1-0d21-414b-8a46-b01d484d8e10");
                foreach (SPWorkflowAssociation wfAssociation in List.WorkflowAssociations)
                {
                    if (wfAssociation != null)
                    {
                        if (wfAssociation.BaseId.Equals(geocodeWorkflowguid))
                        {
                            wfGeocodeAssociation = wfAssociation;
                            break;
                        }

                    }

                }
            }
            return wfGeocodeAssociation;
        }

        /// <summary>
        /// The task list id comes from the workflow association, while the item id comes from the
        /// deserialized location value. A negative AssociatedTaskListItemId means no task, but zero
        /// still passes.
        /// </summary>
        private SPListItem getAssociatedTaskListItem(Guid taskListId,string locationOnMapColumnValue )
        {
            if(Guid.Empty.Equals(taskListId) 
                || string.IsNullOrEmpty(locationOnMapColumnValue))
            {
                return null;
            }

            if (this.ControlMode == SPControlMode.Display
               || this.ControlMode == SPControlMode.Invalid)
            {
                return null;
            }

            var location = ESRI.ArcGIS.Mapping.Core.JsonSerializer.Deserialize<LocationOnMapColumnValue>(locationOnMapColumnValue);

            if(location == null
                || location.AssociatedTaskListItemId <0)
            {
                return null;
            }

            // A failed list lookup is logged and yields null rather than throwing.
            SPList taskList = null;
            try
            {
                taskList = this.Web.Lists[taskListId];
            }
            catch (Exception exc)
            {
                Logger.LogError(exc,null);
            }

            if (taskList == null)
            {
                return null;
            }

            // A failed item lookup is likewise logged, and null is returned, which
            // closeAssociatedTask treats as nothing to close.
            SPListItem taskItem = null;
            try
            {
                taskItem = taskList.GetItemById(location.AssociatedTaskListItemId);
            }
            catch (Exception exc)
            {
                Logger.LogError(exc, null);
            }

            return taskItem;
        }

        public SPFieldCollection ListFields { get; set; }

        public string TypeName { get; set; }

        public string DisplayName { get; set; }
    }
}
