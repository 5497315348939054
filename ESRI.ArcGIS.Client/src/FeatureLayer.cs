/*
 * Loads features from a feature service layer, or from a JSON feature collection, into a graphics
 * layer. It queries them in Snapshot, OnDemand or SelectionOnly mode, and tracks and saves edits
 * made on the client. Initialize requests layer metadata through FeatureLayerInfo; the Ready
 * handler stores it through the LayerInfo setter, which creates an EditTask for editable layers,
 * then attaches edit handlers and runs the first update. That update builds a Query and runs a
 * QueryTask whose result replaces or merges into Graphics. Edits are tracked with attached
 * properties on each graphic (IsNew, IsDirty, IsDeleted, IsSubmitted) plus a shared delete list,
 * and save turns them into a single ApplyEdits call, run directly by SaveEdits or through a
 * throttle timer under AutoSave. The EditorIgnore attached flag marks changes the layer makes
 * itself, so the edit handlers skip that one change and clear the flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net;
using System.IO;
using System.Threading;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Utils;
using ESRI.ArcGIS.Client.Tasks.Utils;
using ESRI.ArcGIS.Client.FeatureService;
using ESRI.ArcGIS.Client.Graphics;

namespace ESRI.ArcGIS.Client
{
    /// <summary>Represents vector feature and attribute data from an ArcGIS Server service.</summary>
    /// <example>This example creates and adds a new <see cref="FeatureLayer"/> feature layer to the map.  
    /// In this example, the service url is hard-coded, and the other properties of the <see cref="FeatureLayer"/> feature layer are configured in XAML:
    /// <code><![CDATA[
    /// myMap.Layers.Add(new FeatureLayer() { 
    ///		ID="States",
    /// 	Url="http://myserver/ArcGIS/rest/services/InitialFootprints/FeatureServer/0" //Layer at index 0
    /// });
    /// ]]>
    /// </code>
    /// <code>
    /// <![CDATA[
    /// <esri:FeatureLayer ID="States" Url="http://myserver/ArcGIS/rest/services/InitialFootprints/FeatureServer/0" />
    /// ]]>
    /// </code>
    /// This example changes the <see cref="ESRI.ArcGIS.Client.FeatureLayer.Mode"/> of a feature layer to <see cref="ESRI.ArcGIS.Client.FeatureLayer.QueryMode.OnDemand"/> mode:  
    /// Set the mode in XAML as follows:
    /// <code>
    /// <![CDATA[
    /// <mapping:FeatureLayer x:Name="LocalLayer" Mode="OnDemand" />
    /// ]]>
    /// </code>
    /// Alternatively, set the mode in code as follows:
    /// <code>
    /// LocalLayer.Mode = FeatureLayer.QueryMode.OnDemand;  
    /// </code>
    /// </example>
    public partial class FeatureLayer : GraphicsLayer, IAttribution
    {

        /// <summary>
        /// Upper limit on how many in-extent object IDs excludeCachedFeaturesFromQuery writes into
        /// the NOT IN clause; it is also the registered default for OnDemandCacheSize.
        /// </summary>
        private const int MAX_IN_CLAUSE_COUNT = 1000;

        /// <summary>
        /// Key under which SetDirty stores a graphic's original geometry, in the same dictionary
        /// that holds original attribute values; undoEdits recognizes this key and restores
        /// Geometry instead of an attribute.
        /// </summary>
        internal const string GEOMETRYDIRTYPROPERTY = " _ESRIGEOMETRY ";

        /// <summary>The ways features can be queried.</summary>
        public enum QueryMode
        {
            /// <summary>All features per the configured query are retrieved.</summary>
            Snapshot,
            /// <summary>Only features within the current view extent are queried.</summary>
            OnDemand,
            /// <summary>Only features explicitly provided client-side are requested.</summary>
            SelectionOnly
        }

        #region public static readonly System.Windows.DependencyProperty ModeProperty
        /// <summary>
        /// Queries can be performed in three ways:<list type="table">
        /// <item><term>Snapshot</term><description>All features per the configured query are retrieved.</description></item>
        /// <item><term>OnDemand</term><description>Only features within the current view extent are queried.</description></item>
        /// <item><term>SelectionOnly</term><description>Only request features client-side that are explicity provided client-side.</description></item>
        /// </list>
        /// </summary>
        public static readonly System.Windows.DependencyProperty ModeProperty;
        /// <summary>Gets /sets Mode</summary>
        public QueryMode Mode
        {
            get { return (QueryMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }
        #endregion

        #region public static readonly System.Windows.DependencyProperty OnDemandCacheSizeProperty
        /// <summary><see cref="DependencyProperty"/> for <see cref="OnDemandCacheSize"/></summary>
        public static readonly System.Windows.DependencyProperty OnDemandCacheSizeProperty;
        /// <summary>The maximum number of features that will remain cached when the FeatureLayer's mode is OnDemand.</summary>
        public int OnDemandCacheSize
        {
            get { return (int)GetValue(OnDemandCacheSizeProperty); }
            set { SetValue(OnDemandCacheSizeProperty, value); }
        }
        /// <summary>
        /// Validation lives in the change callback, so a negative value makes the OnDemandCacheSize
        /// setter throw; zero is accepted and lets limitCacheToSize prune every eligible cached
        /// feature.
        /// </summary>
        private static void OnOnDemandCacheSizePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            int pixels = (int)e.NewValue;
            if (pixels < 0)
            {
                throw new ArgumentOutOfRangeException("OnDemandCacheSize", Properties.Resources.Generic_NumberCannotBeLessThanZero);
            }
        }
        #endregion

        /// <summary>
        /// Object IDs that the latest OnDemand request found intersecting, or not intersecting, the
        /// map extent; excludeCachedFeaturesFromQuery rebuilds both lists on each request, and
        /// limitCacheToSize reads them when the response arrives so known IDs skip a fresh geometry
        /// test.
        /// </summary>
        List<object> idsKnownToBeInExtent, idsKnownToNotBeInExtent;

        /// <summary>
        /// Created lazily by EnqueueSave and reused for every later autosave request; its Action is
        /// save.
        /// </summary>
        private ThrottleTimer autoSaveTimer;

        #region internal static readonly System.Windows.DependencyProperty HasEditsProperty
        /// <summary>
        /// Backing property for HasEdits; it is registered on the layer itself, not attached to
        /// graphics.
        /// </summary>
        internal static readonly System.Windows.DependencyProperty HasEditsProperty;
        #endregion
        #region internal static readonly System.Windows.DependencyProperty EditorIgnoreProperty
        /// <summary>
        /// Attached flag set on a graphic just before the layer adds, removes or changes it. The
        /// next edit handler that sees the flag clears it and skips permission checks, dirty
        /// tracking and saving for that single change.
        /// </summary>
        internal static readonly System.Windows.DependencyProperty EditorIgnoreProperty;
        #endregion
        #region internal static readonly System.Windows.DependencyProperty IsDeletedProperty
        /// <summary>
        /// Attached flag set by graphicRemoved when a user removal counts as a delete; save sends
        /// entries of the delete list only while this flag is still set, and undo clears it.
        /// </summary>
        internal static readonly System.Windows.DependencyProperty IsDeletedProperty;
        #endregion
        #region internal static readonly System.Windows.DependencyProperty IsDirtyProperty
        /// <summary>
        /// Attached dictionary mapping each changed attribute name, or GEOMETRYDIRTYPROPERTY, to
        /// its value before the first change since the last save; a null or empty dictionary means
        /// the graphic is unchanged.
        /// </summary>
        internal static readonly System.Windows.DependencyProperty IsDirtyProperty;
        #endregion
        #region internal static readonly System.Windows.DependencyProperty IsSubmittedProperty
        /// <summary>
        /// Attached flag set by save on each graphic placed in an ApplyEdits batch. It keeps the
        /// graphic out of later batches and blocks local undo, until editsCompleted or
        /// editInfo_Failed clears it.
        /// </summary>
        internal static readonly System.Windows.DependencyProperty IsSubmittedProperty;
        #endregion

        #region internal static readonly System.Windows.DependencyProperty IsNewProperty
        /// <summary>
        /// Attached flag for graphics added on the client and not yet confirmed by the service;
        /// save sends them as creates, and undo removes them from the layer outright.
        /// </summary>
        internal static readonly System.Windows.DependencyProperty IsNewProperty;
        #endregion

        /// <summary>
        /// Ensures hookupEditingEvents attaches handlers only once; query_Update also reads it and
        /// marks queried graphics with EditorIgnore, so their arrival is not treated as a user add.
        /// </summary>
        private bool hookedUpEditingEvents = false;

        /// <summary>
        /// Backing list for forDeletion; it holds graphics the user removed until save hands them
        /// to ApplyEdits or clearGraphicsNoDelete discards them.
        /// </summary>
        List<Graphic> deleteList;

        /// <summary>
        /// Set when save is called while the EditTask is busy; editsCompleted runs save again after
        /// the running request finishes.
        /// </summary>
        private bool editsPending;

        #region public static readonly System.Windows.DependencyProperty EditUserNameProperty
        /// <summary>The user name used to populate the editor and creator fields.</summary>
        public static readonly System.Windows.DependencyProperty EditUserNameProperty;

        /// <summary>Gets/sets the userName used to populate the editor and creator fields.</summary>
        public string EditUserName { get { return (string)GetValue(EditUserNameProperty); } set { SetValue(EditUserNameProperty, value); } }

        /// <summary>
        /// Only raises PropertyChanged; QualifiedEditUserName reads EditUserName each time it is
        /// needed, so no cached value has to be refreshed.
        /// </summary>
        private static void OnEditUserNamePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FeatureLayer me = d as FeatureLayer;
            if (me != null)
            {
                me.OnPropertyChanged("EditUserName");
            }
        }
        #endregion

        #region Permissions
        /// <summary>Indicates if it is allowed to delete a graphic from this service.</summary>
        /// <param name="graphic">The graphic to be deleted.</param>
        /// <returns>true if delete is allowed, false otherwise</returns>
        public bool IsDeleteAllowed(Graphic graphic)
        {
            // Check order matters: a new graphic that has not been submitted can always be
            // deleted, even if the service forbids deletes, because save never sends a delete for
            // a graphic still flagged IsNew.
            if (((bool)graphic.GetValue(IsNewProperty)) && !((bool)graphic.GetValue(IsSubmittedProperty)))
            {
                return true;
            }
            // From here on the feature exists on the service, or is being created there, so the
            // service's delete capability is checked first.
            if (!LayerInfo.IsDeleteAllowed)
            {
                return false;
            }
            
            // Without ownership-based access control, as defined by IsOwnershipBasedAccessControl,
            // the service capability alone decides.
            if (!IsOwnershipBasedAccessControl)
            {
                return true;
            }
            if (LayerInfo.OwnershipBasedAccessControl.AllowOthersToDelete)
            {
                return true;
            }
            if ((bool)graphic.GetValue(IsNewProperty))
            {
                //It's new but not submitted. graphic has never been saved. The deleting user is bound to be the creator.
                return true;
            }
            else
            {
                // For saved features the creator attribute decides: no creator field or a null
                // value denies, a blank value allows anyone, and any other value must equal
                // QualifiedEditUserName ignoring case; for example 'user1@realmA' matches
                // EditUserName 'USER1' with Realm 'realmA'.
                string creator =  GetCreator(graphic);
                if (creator == null)
                {
                    return false;
                }
                if (creator.Trim().Length == 0)
                {
                    //if creator is zero-length string then anyone can delete
                    return true;
                }
                return String.Equals(creator, QualifiedEditUserName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// True when any graphic is new and not submitted; Any stops the lazy enumeration at the
        /// first match.
        /// </summary>
        internal bool HasNewGraphics { get { return this.NewGraphics.Any(); } }

        /// <summary>
        /// Yields new, unsubmitted graphics in collection order, and yields nothing when Graphics
        /// is null.
        /// </summary>
        internal IEnumerable<Graphic> NewGraphics
        {
            get
            {
                if (Graphics != null)
                {
                    foreach (Graphic g in Graphics)
                    {
                        if ((bool)g.GetValue(IsNewProperty) && !(bool)g.GetValue(IsSubmittedProperty))
                        {
                            yield return g;
                        }
                    }
                }
            }
        }

        /// <summary>Indicates if it is allowed to update the geometry on the given graphic.</summary>
        /// <param name="graphic">The graphic to be updated.</param>
        /// <returns>true if update is allowed, false otherwise</returns>
        public bool IsGeometryUpdateAllowed(Graphic graphic)
        {
            // Same decision chain as IsDeleteAllowed, except that the ownership step uses
            // AllowOthersToUpdate.
            if (((bool)graphic.GetValue(IsNewProperty)) && !((bool)graphic.GetValue(IsSubmittedProperty)))
            {
                return true;
            }
            // Unlike IsUpdateAllowed, a saved feature also needs the service to allow geometry
            // updates, not just attribute updates.
            if (!LayerInfo.IsUpdateAllowed || !LayerInfo.AllowGeometryUpdates)
            {
                return false;
            }
            if (!IsOwnershipBasedAccessControl)
            {
                return true;
            }
            if (LayerInfo.OwnershipBasedAccessControl.AllowOthersToUpdate)
            {
                return true;
            }
            if ((bool)graphic.GetValue(IsNewProperty))
            {
                //It's new but not submitted. graphic has never been saved. The editing user is bound to be the creator.
                return true;
            }
            else
            {
                string creator = GetCreator(graphic);
                if (creator == null)
                {
                    return false;
                }
                if (creator.Trim().Length == 0)
                {
                    //if creator is zero-length string then anyone can edit
                    return true;
                }
                return String.Equals(creator, QualifiedEditUserName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Indicates if it is allowed to update the given graphic.</summary>
        /// <param name="graphic">The graphic to be updated.</param>
        /// <returns>true if update is allowed, false otherwise</returns>
        public bool IsUpdateAllowed(Graphic graphic)
        {
            // Same chain without the geometry-update capability; g_GeometryChanged calls this
            // method and checks AllowGeometryUpdates separately for graphics that are not new.
            if (((bool)graphic.GetValue(IsNewProperty)) && !((bool)graphic.GetValue(IsSubmittedProperty)))
            {
                return true;
            }
            if (!LayerInfo.IsUpdateAllowed)
            {
                return false;
            }
            if (!IsOwnershipBasedAccessControl)
            {
                return true;
            }
            if (LayerInfo.OwnershipBasedAccessControl.AllowOthersToUpdate)
            {
                return true;
            }
            if ((bool)graphic.GetValue(IsNewProperty))
            {
                //It's new but not submitted. graphic has never been saved. The editing user is bound to be the creator.
                return true;
            }
            else
            {
                string creator = GetCreator(graphic);
                if (creator == null)
                {
                    return false;
                }
                if (creator.Trim().Length == 0)
                {
                    //if creator is zero-length string then anyone can edit
                    return true;
                }
                return String.Equals(creator, QualifiedEditUserName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Indicates if it is allowed to add an attachment to the feature.</summary>
        /// <param name="graphic">The feature that an attachment will be added to.</param>
        /// <returns>true if adding an attachment is allowed, false otherwise</returns>
        public bool IsAddAttachmentAllowed(Graphic graphic)
        {
            // Either add or update capability allows adding an attachment; the remaining checks
            // are shared with attachment deletion.
            if (!LayerInfo.IsUpdateAllowed && !LayerInfo.IsAddAllowed)
            {
                return false;
            }
            return IsAttachmentOperationAllowed(graphic);
        }

        /// <summary>Indicates if it is allowed to delete an attachment from the given feature.</summary>
        /// <param name="graphic">The feature to delete an attachment from.</param>
        /// <returns>true if deletion is allowed, false otherwise</returns>
        public bool IsDeleteAttachmentAllowed(Graphic graphic)
        {
            // Deleting an attachment needs update capability; add capability alone does not allow
            // it.
            if (!LayerInfo.IsUpdateAllowed)
            {
                return false;
            }
            return IsAttachmentOperationAllowed(graphic);
        }

        /// <summary>
        /// Unlike the feature checks, new graphics get no early pass: the layer must support
        /// attachments and, under ownership control, the creator rule applies even to unsaved
        /// graphics, whose creator value SetCreator filled from QualifiedEditUserName when they
        /// were added.
        /// </summary>
        private bool IsAttachmentOperationAllowed(Graphic graphic)
        {
            if (!LayerInfo.HasAttachments)
            {
                return false;
            }
            if (!IsOwnershipBasedAccessControl)
            {
                return true;
            }
            if (LayerInfo.OwnershipBasedAccessControl.AllowOthersToUpdate)
            {
                return true;
            }
            string creator = GetCreator(graphic);
            if (creator == null)
            {
                return false;
            }
            if (creator.Trim().Length == 0)
            {
                //if creator is zero-length string then anyone can edit
                return true;
            }
            return String.Equals(creator, QualifiedEditUserName, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region Permissions utilities
        /// <summary>
        /// This and the next four accessors return null when metadata or its edit-field info is
        /// missing; callers treat null or empty as meaning there is no such field.
        /// </summary>
        private string CreatorField
        {
            get
            {
                if (LayerInfo == null || LayerInfo.EditFieldsInfo == null)
                {
                    return null;
                }
                return LayerInfo.EditFieldsInfo.CreatorField;
            }
        }

        private string CreationDateField
        {
            get
            {
                if (LayerInfo == null || LayerInfo.EditFieldsInfo == null)
                {
                    return null;
                }
                return LayerInfo.EditFieldsInfo.CreationDateField;
            }
        }

        private string EditorField
        {
            get
            {
                if (LayerInfo == null || LayerInfo.EditFieldsInfo == null)
                {
                    return null;
                }
                return LayerInfo.EditFieldsInfo.EditorField;
            }
        }

        private string EditDateField
        {
            get
            {
                if (LayerInfo == null || LayerInfo.EditFieldsInfo == null)
                {
                    return null;
                }
                return LayerInfo.EditFieldsInfo.EditDateField;
            }
        }

        private string Realm
        {
            get
            {
                if (LayerInfo == null || LayerInfo.EditFieldsInfo == null)
                {
                    return null;
                }
                return LayerInfo.EditFieldsInfo.Realm;
            }
        }

        /// <summary>
        /// Returns the creator attribute as text, or null when no creator field is configured or
        /// the graphic's value is null; the permission checks deny on null.
        /// </summary>
        private string GetCreator(Graphic g)
        {
            string creatorField = CreatorField;
            if (String.IsNullOrEmpty(creatorField))
            {
                return null;
            }
            else
            {
                object value = g.Attributes[creatorField];
                if (value != null)
                {
                    return value.ToString();
                }
                return null;
            }
        }

        private string QualifiedEditUserName
        {
            get
            {
                string qualifiedEditUserName = EditUserName;
                if (!String.IsNullOrEmpty(Realm))
                {
                    qualifiedEditUserName = qualifiedEditUserName + "@" + Realm;
                }
                return qualifiedEditUserName;
            }
        }

        /// <summary>
        /// Stamps the creator name and the current UTC time on a newly added graphic. EditorIgnore
        /// is set again before each assignment because g_AttributeValueChanged clears it after one
        /// event, so each stamp is skipped instead of marking the graphic dirty or queuing another
        /// save.
        /// </summary>
        private void SetCreator(Graphic g)
        {
            if (!String.IsNullOrEmpty(CreatorField))
            {
                g.SetValue(EditorIgnoreProperty, true);
                g.Attributes[CreatorField] = QualifiedEditUserName;
            }

            if (!String.IsNullOrEmpty(CreationDateField))
            {
                g.SetValue(EditorIgnoreProperty, true);
                g.Attributes[CreationDateField] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Same pattern as SetCreator for the editor name and edit time; called on every user add,
        /// geometry change and attribute change, so the editor fields always reflect the latest
        /// local edit.
        /// </summary>
        private void SetEditor(Graphic g)
        {
            if (!String.IsNullOrEmpty(EditorField))
            {
                g.SetValue(EditorIgnoreProperty, true);
                g.Attributes[EditorField] = QualifiedEditUserName;
            }

            if (!String.IsNullOrEmpty(EditDateField))
            {
                g.SetValue(EditorIgnoreProperty, true);
                g.Attributes[EditDateField] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Ownership rules apply only when the metadata has ownership settings and a creator field,
        /// and at least one of AllowOthersToDelete or AllowOthersToUpdate is false; when others may
        /// do both, no per-feature creator check is needed. addOwnershipFieldsToQuery uses the same
        /// test to request the creator field.
        /// </summary>
        private bool IsOwnershipBasedAccessControl
        {
            get
            {
                return LayerInfo != null && LayerInfo.OwnershipBasedAccessControl != null &&
                    LayerInfo.EditFieldsInfo != null && !String.IsNullOrEmpty(LayerInfo.EditFieldsInfo.CreatorField) &&
                    (!LayerInfo.OwnershipBasedAccessControl.AllowOthersToDelete || !LayerInfo.OwnershipBasedAccessControl.AllowOthersToUpdate);
            }
        }
        #endregion

        /// <summary>
        /// True for layers built by FromDictionary from an in-memory definition; such layers have
        /// no Query, and Update, SaveEdits, Url and the query property setters throw on them.
        /// </summary>
        internal bool IsFeatureCollection { get; private set; }

        /// <summary>
        /// Set from LayerInfo after metadata loads; tables skip the OnDemand extent logic and are
        /// fully reloaded on each query result, like Snapshot layers.
        /// </summary>
        internal bool IsTable { get; private set; }

        /// <summary>Initializes a new instance of the <see cref="FeatureLayer"/> class.</summary>
        public FeatureLayer()
            : this(false)
        {
        }

        /// <summary>
        /// User-requested fields; update copies them into query.OutFields on each call and appends
        /// the fields the layer needs there, leaving this list unchanged.
        /// </summary>
        ESRI.ArcGIS.Client.Tasks.OutFields outFields = new Tasks.OutFields();

        /// <summary>
        /// Feature collections get no Query object, so the Text, ReturnZ and ReturnM getters return
        /// defaults for them and the setters throw before touching the query.
        /// </summary>
        private FeatureLayer(bool fromFeatureCollection)
        {
            this.IsFeatureCollection = fromFeatureCollection;
            
            if (!fromFeatureCollection)
            {
                query = new Query();
                query.ReturnGeometry = true;
            }

            // Fallback symbols for graphics without one when no Renderer is set;
            // CompleteLegendInfos also builds legend entries from it.
            defaultRenderer = new SimpleRenderer();
            // Must come after defaultRenderer is created: setting SelectionColor runs
            // OnSelectionColorPropertyChanged, which writes the brush into defaultRenderer.
            SelectionColor = new SolidColorBrush(Colors.Cyan);

            progressWeight = 1;

            // The layer listens to its own notifications, so it can refuse a Graphics replacement
            // once initialization has begun and re-run OnDemandUpdate when Visible changes.
            this.PropertyChanged += FeatureLayer_PropertyChanged;
        }

        /// <summary>
        /// Registers all dependency and attached properties declared in this class. EditorIgnore,
        /// IsDeleted, IsDirty, IsSubmitted and IsNew are set on Graphic instances. Defaults: Mode
        /// Snapshot, OnDemandCacheSize 1000, IsReadOnly true until the LayerInfo setter creates an
        /// EditTask, and AutoSave and ValidateEdits true.
        /// </summary>
        static FeatureLayer()
        {
            ModeProperty = System.Windows.DependencyProperty.Register("Mode", typeof(QueryMode), typeof(FeatureLayer), new System.Windows.PropertyMetadata(QueryMode.Snapshot));
            OnDemandCacheSizeProperty = System.Windows.DependencyProperty.Register("OnDemandCacheSize", typeof(int), typeof(FeatureLayer), new System.Windows.PropertyMetadata(MAX_IN_CLAUSE_COUNT, new System.Windows.PropertyChangedCallback(OnOnDemandCacheSizePropertyChanged)));
            HasEditsProperty = System.Windows.DependencyProperty.Register("HasEdits", typeof(bool), typeof(FeatureLayer), new System.Windows.PropertyMetadata(false));
            EditorIgnoreProperty = System.Windows.DependencyProperty.RegisterAttached("EditorIgnore", typeof(bool), typeof(FeatureLayer), new System.Windows.PropertyMetadata(false));
            IsDeletedProperty = System.Windows.DependencyProperty.RegisterAttached("IsDeleted", typeof(bool), typeof(FeatureLayer), new System.Windows.PropertyMetadata(false));
            IsDirtyProperty = System.Windows.DependencyProperty.RegisterAttached("IsDirty", typeof(Dictionary<string, object>), typeof(FeatureLayer), new System.Windows.PropertyMetadata(null));
            IsSubmittedProperty = System.Windows.DependencyProperty.RegisterAttached("IsDirtyAndSubmitted", typeof(bool), typeof(FeatureLayer), new System.Windows.PropertyMetadata(false));
            IsNewProperty = System.Windows.DependencyProperty.RegisterAttached("IsNew", typeof(bool), typeof(FeatureLayer), new System.Windows.PropertyMetadata(false));
            EditUserNameProperty = System.Windows.DependencyProperty.Register("EditUserName", typeof(string), typeof(FeatureLayer), new System.Windows.PropertyMetadata(null, new System.Windows.PropertyChangedCallback(OnEditUserNamePropertyChanged)));
            TimeExtentProperty = System.Windows.DependencyProperty.RegisterAttached("TimeExtent", typeof(TimeExtent), typeof(FeatureLayer), null);
            CredentialsProperty = System.Windows.DependencyProperty.Register("Credentials", typeof(ICredentials), typeof(FeatureLayer), null);
            IgnoreServiceScaleRangeProperty = System.Windows.DependencyProperty.Register("IgnoreServiceScaleRange", typeof(bool), typeof(FeatureLayer), new System.Windows.PropertyMetadata(false, new System.Windows.PropertyChangedCallback(OnOverrideServiceScaleRangeChanged)));
            TokenProperty = System.Windows.DependencyProperty.Register("Token", typeof(string), typeof(FeatureLayer), new System.Windows.PropertyMetadata(null, new System.Windows.PropertyChangedCallback(OnTokenPropertyChanged)));
            UrlProperty = System.Windows.DependencyProperty.Register("Url", typeof(string), typeof(FeatureLayer), new PropertyMetadata(OnUrlPropertyChanged));
            SelectionColorProperty = System.Windows.DependencyProperty.Register("SelectionColor", typeof(System.Windows.Media.Brush), typeof(FeatureLayer), new System.Windows.PropertyMetadata(OnSelectionColorPropertyChanged));
            IsReadOnlyProperty = System.Windows.DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(FeatureLayer), new System.Windows.PropertyMetadata(true));
            AutoSaveProperty = System.Windows.DependencyProperty.Register("AutoSave", typeof(bool), typeof(FeatureLayer), new System.Windows.PropertyMetadata(true, new System.Windows.PropertyChangedCallback(OnAutoSavePropertyChanged)));
            ValidateEditsProperty = System.Windows.DependencyProperty.Register("ValidateEdits", typeof(bool), typeof(FeatureLayer), new System.Windows.PropertyMetadata(true));

            // Parses the attribution XAML once for the whole type; every instance returns the same
            // DataTemplate.
            CreateAttributionTemplate();
        }

        #region Local FromJson and FromDictionary
        /// <summary>
        /// Returns an initialized FeatureLayer from json.
        /// json represents the layer definition.  
        /// </summary>
        /// <param name="json">A string containing the json representation of the data.</param>
        public static FeatureLayer FromJson(string json)
        {
            // Parses the JSON with JavaScriptSerializer; FromDictionary then requires a
            // 'layerDefinition' object and throws ArgumentException if it is missing or not an
            // object.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            IDictionary<string, object> obj = serializer.DeserializeObject(json) as IDictionary<string, object>;
            FeatureLayer layer = FromDictionary(obj);
            return layer;
        }

        /// <summary>
        /// Builds a feature-collection layer: the metadata comes from 'layerDefinition' through
        /// FeatureLayerInfo, and the graphics come from the optional 'featureSet', which is ignored
        /// if it is absent or not an object.
        /// </summary>
        internal static FeatureLayer FromDictionary(IDictionary<string, object> definition)
        {
            
            FeatureLayer layer = new FeatureLayer(true);
            if (!definition.ContainsKey("layerDefinition") || !(definition["layerDefinition"] is IDictionary<string, object>))
            {
                throw new ArgumentException("layerDefinition", Properties.Resources.JsonDeserialization_MissingProperty);
            }

            IDictionary<string, object> layerDefinition = definition["layerDefinition"] as IDictionary<string, object>;
            layer.LayerInfo = new FeatureLayerInfo(layer.SelectionColor, layer.IsFeatureCollection);
            layer.LayerInfo.FromDictionary(layerDefinition);
            // Applies renderer, spatial reference and scale limits before any graphic is added, so
            // addGraphic can assign symbols from the service renderer.
            SetPropertiesFromLayerInfo(layer, layer.LayerInfo);

            
            if (definition.ContainsKey("featureSet"))
            {
                IDictionary<string, object> features = definition["featureSet"] as IDictionary<string, object>;
                if (features != null)
                {
                    Tasks.FeatureSet featureSet = ESRI.ArcGIS.Client.Tasks.FeatureSet.FromDictionary(features);
                    if (featureSet != null)
                    {
                        foreach (Graphic graphic in featureSet.Features)
                        {
                            // Passing false makes addGraphic append to Graphics after the symbol,
                            // attribute types and time extent have been set.
                            layer.addGraphic(graphic, false);
                            // The first geometry that carries a spatial reference fills
                            // SpatialReference, but only when the metadata supplied none.
                            if (layer.SpatialReference == null && graphic.Geometry != null && graphic.Geometry.SpatialReference != null)
                            {
                                layer.SpatialReference = graphic.Geometry.SpatialReference;
                            }
                        }
                    }
                }
            }

            return layer;
        }
        #endregion

        void FeatureLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Replacing the Graphics collection is refused while metadata is loading or after
            // initialization; Clear and edit handlers were attached to the existing collection and
            // its graphics.
            if (initializing || this.IsInitialized)
            {
                if (e.PropertyName == "Graphics")  
                {
                    throw new ArgumentException(string.Format(Properties.Resources.FeatureLayer_PropertyChangeAfterInitializeNotAllowed, "Graphics"));
                }
            }
            if (e.PropertyName == "Visible")
            {
                OnDemandUpdate();
            }
        }

        /// <summary>Setting a graphics source is not supported on a feature layer.</summary>
        /// <param name="oldValue">The old graphics source.</param>
        /// <param name="newValue">The new graphics source.</param>
        protected override void OnGraphicsSourceChanged(IEnumerable<Graphic> oldValue, IEnumerable<Graphic> newValue)
        {
            // Always throws: a feature layer fills Graphics itself from queries, feature sets and
            // edits.
            throw new InvalidOperationException(Properties.Resources.GraphicsLayer_CannotModifyGraphicsSourceWhenGraphicsItemsArePresent);
        }

        #region Initialization
        /// <summary>Initializes the layer by requesting the layer metadata from the service.</summary>
        public override void Initialize()
        {
            // Returns early while a metadata request is outstanding, once initialized, or in a
            // designer. Every other path either starts the metadata request or records a failure
            // and finishes base initialization at once.
            if (initializing || IsInitialized || DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }
            if (InitializationFailure != null)
            {
                base.Initialize();
                return;
            }
            // Feature collections already received their metadata in FromDictionary, so no request
            // is made.
            if (IsFeatureCollection)
            {
                base.Initialize();
                return;
            }
            // Raster data sources cannot be queried for features, so initialization completes in a
            // failed state.
            if (Source is LayerDataSource && (Source as LayerDataSource).DataSource is RasterDataSource)
            {
                InitializationFailure = new NotSupportedException(Properties.Resources.Query_RasterDataSourceNotSupported);
                base.Initialize();
                return;
            }
            if (Url != null)
            {
                // initializing stays true until info_Error or featureLayerInfo_OutputReady runs;
                // meanwhile a Url change throws and a Token change restarts initialization.
                initializing = true;
                FeatureService.FeatureLayerInfo info = new FeatureService.FeatureLayerInfo(SelectionColor, IsFeatureCollection);
                info.Ready += featureLayerInfo_OutputReady;
                info.Error += info_Error;
                // LayerID is the map layer ID when Source is a LayerMapSource and 0 otherwise; the
                // current renderer and opacity travel with the metadata request.
                LayerDrawingOptions drawingOptions = new LayerDrawingOptions()
                {
                    LayerID = (Source == null || !(Source is LayerMapSource)) ? 0 : (Source as LayerMapSource).MapLayerID,
                    Renderer = this.Renderer,
                    Opacity = this.Opacity
                };
                info.Get(Url, Token, ProxyUrl, Source, Where, drawingOptions, TimeOption, Credentials);
                return;
            }
            // Without a Url the layer ends initialization in a failed state, carrying an
            // ArgumentNullException.
            InitializationFailure = new ArgumentNullException("Url", Properties.Resources.Generic_UrlNotSet);
            base.Initialize();
        }

        /// <summary>
        /// Detaches both handlers from the metadata object, clears initializing and completes base
        /// initialization with the service error as InitializationFailure.
        /// </summary>
        private void info_Error(object sender, TaskFailedEventArgs e)
        {
            FeatureService.FeatureLayerInfo info = sender as FeatureService.FeatureLayerInfo;
            info.Ready -= featureLayerInfo_OutputReady;
            info.Error -= info_Error;
            initializing = false;
            InitializationFailure = e.Error;
            base.Initialize();
        }

        /// <summary>
        /// update returns early unless IsInitialized, so base initialization runs first. If the map
        /// already has an extent and a spatial reference the first query runs now; otherwise it
        /// waits until all map layers have initialized. initialUpdateCompleted then enables
        /// refreshes driven by extent and spatial-reference changes.
        /// </summary>
        private void initialize()
        {
            base.Initialize();
            if (Map != null && Map.Layers != null)
            {
                if (Map.Extent != null && Map.SpatialReference != null)
                {
                    update();
                    initialUpdateCompleted = true;
                    return;
                }
                Map.Layers.LayersInitialized += Layers_LayersInitialized;
            }
        }

        /// <summary>
        /// Unsubscribes before querying so the first update runs only once, however often the
        /// layers report initialization.
        /// </summary>
        private void Layers_LayersInitialized(object sender, EventArgs args)
        {
            Map.Layers.LayersInitialized -= Layers_LayersInitialized;
            update();
            initialUpdateCompleted = true;
        }
        #endregion

        #region metadata
        /// <summary>Called when the map is set on the layer.</summary>
        /// <param name="oldMap">the old map value</param>
        /// <param name="newMap">the new map value</param>
        protected override void OnMapChanged(Map oldMap, Map newMap)
        {
            // Feature collections ignore map events; other layers move their extent and property
            // handlers from the old map to the new one.
            if (!IsFeatureCollection)
            {
                if (oldMap != null)
                {
                    oldMap.ExtentChanged -= Map_ExtentChanged;
                    oldMap.PropertyChanged -= Map_PropertyChanged;
                }
                if (newMap != null)
                {
                    newMap.PropertyChanged += Map_PropertyChanged;
                    newMap.ExtentChanged += Map_ExtentChanged;
                }

                // When moved onto an initialized map whose spatial reference differs from the last
                // query's output reference, the features are fetched again; Update clears graphics
                // without recording deletes.
                if (newMap != null && IsInitialized && newMap.SpatialReference != null)
                {
                    // Do an update when the graphics layer is already initialized and the spatial reference has changed.
                    if (query.OutSpatialReference == null || !query.OutSpatialReference.Equals(newMap.SpatialReference))
                    {
                        Update();
                    }
                }
            }
            base.OnMapChanged(oldMap, newMap);
        }

        private void Map_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Refetches on a spatial-reference change only after the first update has run, so the
            // initial sequence in initialize is not duplicated.
            if (e.PropertyName == "SpatialReference" && initialUpdateCompleted)
            {
                if (IsInitialized)
                {
                    Update();
                }
            }
        }

        /// <summary>Called whenever the map has changed its extent</summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Map_ExtentChanged(object sender, ExtentEventArgs e)
        {
            OnDemandUpdate();
        }

        private void OnDemandUpdate()
        {
            // Only OnDemand service layers that are not tables and sit on a map refresh with the
            // extent.
            if (Map == null || IsFeatureCollection || IsTable || Mode != QueryMode.OnDemand)
            {
                return;
            }

            // While ApplyEdits is running, the extent is remembered instead of queried.
            // editsCompleted calls OnDemandUpdate again when suppressedExtent is set, and update
            // then queries that remembered extent rather than the live one.
            if (EditTask != null && EditTask.IsBusy && Map != null)
            {
                suppressedExtent = Map.Extent;
                return;
            }

            // Outside the layer's scale range nothing is fetched.
            if (IsLayerVisible(this.Map.Resolution, this.Map.Scale))
            {
                if (lastUpdatedExtent != null && Map != null)
                {
                    // Skips a request for the extent that was queried last, and also when a
                    // remembered suppressed extent equals the last queried one.
                    if (lastUpdatedExtent.Equals(Map.Extent) || (suppressedExtent != null && lastUpdatedExtent.Equals(suppressedExtent)))
                    {
                        return;
                    }
                }

                // LayerInfo and initialUpdateCompleted guard against extent events that arrive
                // before initialization has finished.
                if ((LayerInfo != null) && initialUpdateCompleted)
                {
                    update();
                }
            }
        }

        /// <summary>
        /// Extends query.Where for OnDemand requests so the service skips features already held.
        /// Object IDs of cached graphics intersecting the map extent (at most 1000), plus IDs of
        /// graphics awaiting deletion, go into a NOT IN list. The same pass records which cached
        /// IDs lie inside or outside the extent for limitCacheToSize.
        /// </summary>
        private void excludeCachedFeaturesFromQuery()
        {
            if (this.IsFeatureCollection || IsTable)
            {
                return;
            }

            if ((Mode != QueryMode.OnDemand) || (LayerInfo == null) || String.IsNullOrEmpty(LayerInfo.ObjectIdField))
            {
                return;
            }

            string excludeWhere = null;

            idsKnownToBeInExtent = new List<object>();
            idsKnownToNotBeInExtent = new List<object>();

            StringBuilder sb = new StringBuilder();
            if (Graphics.Count > 0)
            {
                for (int i = 0; i < Graphics.Count; i++)
                {
                    Graphic g = Graphics[i];
                    if (g == null || !g.Attributes.ContainsKey(LayerInfo.ObjectIdField))
                    {
                        continue;
                    }
                    // Graphics without a geometry extent cannot be tested against the map extent,
                    // so they stay out of both lists and out of the exclusion.
                    if (g.Geometry == null || g.Geometry.Extent == null)
                    {
                        continue;
                    }

                    object id = g.Attributes[LayerInfo.ObjectIdField];
                    if (id == null)
                        continue;

                    // With wrap-around active the dateline-aware test runs first; since && binds
                    // tighter than ||, the plain Intersects test is still tried whenever that test
                    // fails or wrap-around is off.
                    if (Map.WrapAroundIsActive && ESRI.ArcGIS.Client.Geometry.Envelope.IntersectsWrapAround(Map.Extent, g.Geometry.Extent, this.Dateline) ||
                            Map.Extent.Intersects(g.Geometry.Extent))
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(',');
                        }

                        sb.Append(id);
                        idsKnownToBeInExtent.Add(id);

                        // After 1000 IDs the loop stops, so the remaining graphics are neither
                        // excluded nor classified; if the service returns them again, query_Update
                        // drops them by object ID.
                        if (idsKnownToBeInExtent.Count >= MAX_IN_CLAUSE_COUNT)
                        {
                            break;
                        }
                    }
                    else
                    {
                        idsKnownToNotBeInExtent.Add(id);
                    }
                }

                // Pending deletes are excluded as well, so features removed locally are not
                // fetched back before the delete is saved; their IDs are appended regardless of
                // the 1000 cap.
                if (forDeletion.Count > 0)
                {
                    foreach (var g in forDeletion)
                    {
                        if (g == null || !g.Attributes.ContainsKey(LayerInfo.ObjectIdField) || g.Geometry == null)
                        {
                            continue;
                        }

                        object id = g.Attributes[LayerInfo.ObjectIdField];
                        if (sb.Length > 0)
                        {
                            sb.Append(',');
                        }
                        sb.Append(id);
                    }
                }

                // Example: graphics with IDs 4 and 9 inside the extent and a pending delete with
                // ID 12 give '4,9,12'.
                excludeWhere = sb.ToString();
            }

            // An existing filter is parenthesized and ANDed: Where 'POP > 10' with field OBJECTID
            // gives '(POP > 10) AND OBJECTID NOT IN (4,9,12)'. With no filter the NOT IN clause
            // stands alone, and an empty list leaves Where unchanged. update resets query.Where
            // before each call, so clauses never accumulate.
            if (!String.IsNullOrEmpty(query.Where) && !String.IsNullOrEmpty(excludeWhere))
            {
                query.Where = String.Format("({0}) AND {1} NOT IN ({2})", query.Where, LayerInfo.ObjectIdField, excludeWhere);
            }
            else if (!String.IsNullOrEmpty(excludeWhere))
            {
                query.Where = String.Format("{0} NOT IN ({1})", LayerInfo.ObjectIdField, excludeWhere);
            }
        }

        /// <summary>
        /// Runs when an OnDemand query returns, before new features are added, and removes at most
        /// Graphics.Count minus OnDemandCacheSize graphics; a zero or negative difference prunes
        /// nothing. For example, 1200 cached with a size of 1000 removes up to 200. Candidates are
        /// scanned from the start of the collection and must be unselected and not new or dirty on
        /// a feature service layer. They must also lie outside the extent, according to the last
        /// classification or a fresh test.
        /// </summary>
        private void limitCacheToSize()
        {
            if (((LayerInfo == null) || String.IsNullOrEmpty(LayerInfo.ObjectIdField)))
            {
                return;
            }

            int prunCount = Graphics.Count - OnDemandCacheSize;
            List<int> indexesToPrune = new List<int>();
            for (int i = 0; i < Graphics.Count && indexesToPrune.Count < prunCount; i++)
            {
                Graphic g = Graphics[i];
                if (!g.Selected)
                {
                    if (((LayerInfo == null) || !LayerInfo.IsFeatureServiceLayer || !((bool)g.GetValue(FeatureLayer.IsNewProperty) || FeatureLayer.IsDirty(g))))
                    {
                        object id = g.Attributes[LayerInfo.ObjectIdField];
                        if (!idsKnownToBeInExtent.Contains(id))
                        {
                            if (idsKnownToNotBeInExtent.Contains(id))
                            {
                                indexesToPrune.Add(i);
                            }
                            else if (!g.Geometry.Extent.Intersects(this.Map.Extent))
                            {
                                indexesToPrune.Add(i);
                            }
                        }
                    }
                }
            }

            // Each pruned graphic is flagged EditorIgnore first, so graphicRemoved treats the
            // removal as cache trimming rather than a user delete.
            for (int i = indexesToPrune.Count - 1; i >= 0; i--)
            {
                int indexToPrune = indexesToPrune[i];
                this.Graphics[indexToPrune].SetValue(FeatureLayer.EditorIgnoreProperty, true);
            }

            this.Graphics.RemoveRange(indexesToPrune);
        }
        #endregion

        #region editing
        #region Timer
        /// <summary>
        /// Every autosave request goes through one ThrottleTimer, built with an argument of 50,
        /// whose Action is save.
        /// </summary>
        private void EnqueueSave()
        {
            if (autoSaveTimer == null)
            {
                autoSaveTimer = new ThrottleTimer(50);
                autoSaveTimer.Action = save;
            }
            autoSaveTimer.Invoke();
        }
        #endregion
        #region Edits
        /// <summary>Gets a value indicating if the FeatureLayer contains edits since the last save.</summary>
        public bool HasEdits
        {
            get
            {
                return (bool)GetValue(HasEditsProperty);
            }
            internal set
            {
                // PropertyChanged is raised on every assignment, even when the value does not
                // change.
                SetValue(HasEditsProperty, value);

                OnPropertyChanged("HasEdits");
            }
        }
        #endregion
        #region Dirty Tracking
        /// <summary>
        /// Records the value a graphic had before its first change since the last save, keyed by
        /// attribute name or GEOMETRYDIRTYPROPERTY; later changes to the same key keep the first
        /// value, so undo restores the original. Example: NAME changed from 'A' to 'B', then to
        /// 'C', stores 'A'.
        /// </summary>
        private void SetDirty(string attribute, Graphic g, object oldValue, bool isNewField)
        {
            Dictionary<string, object> attributes = g.GetValue(FeatureLayer.IsDirtyProperty) as Dictionary<string, object>;
            if (attributes == null)
            {
                attributes = new Dictionary<string, object>();
                g.SetValue(IsDirtyProperty, attributes);
            }

            if (attributes.ContainsKey(attribute))
            {
                //Have already gotten the first old value.
                return;
            }

            // For geometry the stored value is the old geometry, a NewFieldObject marker when
            // flagged as new, or null otherwise; undo assigns a stored null back as the geometry.
            if (attribute == GEOMETRYDIRTYPROPERTY)
            {
                if (oldValue is Geometry.Geometry)
                {
                    attributes[attribute] = oldValue;
                }
                else if (isNewField)
                {
                    attributes[attribute] = new NewFieldObject();
                }
                else
                {
                    attributes[attribute] = null;
                }
            }
            else
            {
                // Attribute keys store the old value directly.
                attributes[attribute] = oldValue;
            }
        }
        /// <summary>
        /// True when the graphic has at least one recorded original value.
        /// </summary>
        private static bool IsDirty(Graphic g)
        {
            object isDirtyObj = g.GetValue(FeatureLayer.IsDirtyProperty);
            if (isDirtyObj == null)
            {
                return false;
            }

            return ((isDirtyObj as Dictionary<string, object>).Count > 0);
        }
        #endregion
        #region Revert edits
        /// <summary>Reverts all edits.</summary>
        public void UndoEdits()
        {
            // Iterates backwards because undoEdits removes new graphics from Graphics; graphics
            // removed earlier are then restored from deleteList. HasEdits is cleared directly
            // rather than recomputed.
            for (int i = Graphics.Count - 1; i >= 0 ; i--)
            {
                Graphic g = Graphics[i];
                undoEdits(g);
            }

            if (deleteList != null)
            {
                for (int i = deleteList.Count - 1; i >= 0; i--)
                {
                    Graphic g = deleteList[i];
                    undoEdits(g);
                }
            }

            HasEdits = false;
        }

        /// <summary>
        /// Reverses any edits applied to the given graphic.
        /// </summary>
        /// <param name="graphic">Graphic from this layer, whose edits should be reverted.</param>
        public bool UndoEdits(Graphic graphic)
        {
            // HasEdits is recomputed only when something was actually reverted.
            bool didUndo = undoEdits(graphic);
            if (didUndo)
            {
                updateHasEdits();
            }
            return didUndo;
        }

        /// <summary>
        /// Throws on null. Graphics already in an ApplyEdits batch cannot be undone locally, and a
        /// pending EditorIgnore flag also blocks the undo; both cases return false.
        /// </summary>
        bool undoEdits(Graphic graphic)
        {
            if (graphic == null)
            {
                throw new ArgumentNullException("graphic", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }

            if ((bool)graphic.GetValue(FeatureLayer.IsSubmittedProperty) || (bool)graphic.GetValue(FeatureLayer.EditorIgnoreProperty))
            {
                return false;
            }

            // A deleted graphic is put back into Graphics with EditorIgnore, so graphicAdded
            // re-attaches handlers without marking it new. IsDeleted is cleared, then the
            // recursive call reverts any changes made before the removal. The graphic stays in
            // deleteList, but save only sends entries still flagged IsDeleted.
            if ((bool)graphic.GetValue(FeatureLayer.IsDeletedProperty))
            {
                if (!deleteList.Contains(graphic))
                {
                    throw new ArgumentException(Properties.Resources.GraphicsLayer_GraphicDoesNotBelongToLayer);
                }

                graphic.SetValue(EditorIgnoreProperty, true);
                this.Graphics.Add(graphic);

                graphic.ClearValue(FeatureLayer.IsDeletedProperty);
                undoEdits(graphic);
                return true;
            }
            else if ((bool)graphic.GetValue(FeatureLayer.IsNewProperty))
            {
                // IsNew is cleared and EditorIgnore set before the removal, so graphicRemoved does
                // not queue a delete for a feature the service never had.
                graphic.ClearValue(FeatureLayer.IsNewProperty);

                if (!Object.ReferenceEquals(graphic.Layer, this))
                {
                    throw new ArgumentException(Properties.Resources.GraphicsLayer_GraphicDoesNotBelongToLayer);
                }

                graphic.SetValue(EditorIgnoreProperty, true);
                this.Graphics.Remove(graphic);
                return true;
            }
            else if (!IsDirty(graphic))
            {
                return false;
            }

            // Restores each recorded original. EditorIgnore is set before every assignment because
            // the change handlers clear it after one event. A NewFieldObject entry means the key
            // did not exist before, so the attribute is removed.
            Dictionary<string, object> originalAttributeValues = graphic.GetValue(FeatureLayer.IsDirtyProperty) as Dictionary<string, object>;
            foreach (var entry in originalAttributeValues)
            {
                graphic.SetValue(EditorIgnoreProperty, true);

                if (entry.Key == GEOMETRYDIRTYPROPERTY)
                {
                    graphic.Geometry = entry.Value as Geometry.Geometry;
                }
                else if (entry.Value is NewFieldObject)
                {
                    if (graphic.Attributes.ContainsKey(entry.Key))
                    {
                        graphic.Attributes.Remove(entry.Key);
                    }
                }
                else
                {
                    graphic.Attributes[entry.Key] = entry.Value;
                }
            }

            // Removing the dictionary last makes IsDirty false; the handlers skipped every
            // restore, so nothing new was recorded.
            graphic.ClearValue(FeatureLayer.IsDirtyProperty);

            return true;
        }
        #endregion
        #region Editing mode logic
        /// <summary>
        /// Runs after metadata loads, and only for editable layers. Change handlers are attached to
        /// graphics already present, and Clear is routed through ClearCollection; graphics added
        /// later get their handlers in graphicAdded.
        /// </summary>
        private void hookupEditingEvents()
        {
            if (LayerInfo != null && !LayerInfo.IsReadOnly && !hookedUpEditingEvents)
            {
                this.Graphics.CollectionClearing += ClearCollection;
                foreach (Graphic g in this.Graphics)
                {
                    addEditHandlers(g);
                }

                hookedUpEditingEvents = true;
            }
        }

        /// <summary>
        /// AutoSave is switched off while the graphics are processed, so each removal only joins
        /// the delete list and raises HasEdits; one SaveEdits call then sends them all, and
        /// AutoSave is switched back on.
        /// </summary>
        void ClearCollection(object sender, EventArgs e)
        {
            bool autoSave = false;
            if (AutoSave)
            {
                AutoSave = false;
                autoSave = true;
            }
            if (Graphics != null)
            {
                foreach (Graphic g in Graphics)
                {
                    // In SelectionOnly mode, clearing the collection only drops the local
                    // selection; graphicRemoved sees the flag, clears it and records no delete.
                    if (!IsFeatureCollection && !IsTable && Mode == QueryMode.SelectionOnly)
                    {
                        // Make sure these don't end up on the delete list like regular graphics removed from the collection.
                        g.SetValue(FeatureLayer.EditorIgnoreProperty, true);
                    }

                    graphicRemoved(g);
                }
            }

            if (autoSave)
            {
                SaveEdits();
                AutoSave = true;
            }
        }

        /// <summary>
        /// Handlers are attached once per add; graphicRemoved detaches them when a graphic leaves
        /// the collection.
        /// </summary>
        void addEditHandlers(Graphic g)
        {
            if (g != null)
            {
                g.GeometryInstanceChanged += g_GeometryChanged;
                g.AttributeValueChanged += g_AttributeValueChanged;
            }
        }

        internal override void OnGraphicsCollectionChanged(IEnumerable removedItems, IEnumerable addedItems)
        {
            // Edit tracking runs only on editable layers; IsReadOnly stays true until the
            // LayerInfo setter creates an EditTask. Removals are processed before additions, then
            // the base class updates the display.
            if (!IsReadOnly)
            {
                if (removedItems != null)
                {
                    foreach (var g in removedItems)
                    {
                        graphicRemoved(g as Graphic);
                    }
                }

                if (addedItems != null)
                {
                    foreach (var g in addedItems)
                    {
                        graphicAdded(g as Graphic);
                    }
                }
            }
            base.OnGraphicsCollectionChanged(removedItems, addedItems);
        }

        /// <summary>
        /// Handlers are attached to every added graphic. A graphic flagged EditorIgnore, added by
        /// the layer itself through queries, undo or pruning, only has the flag cleared. Any other
        /// addition is a user add: it needs add capability, is flagged IsNew and gets creator and
        /// editor stamps.
        /// </summary>
        void graphicAdded(Graphic g)
        {
            if (g != null)
            {
                addEditHandlers(g);
                if (!(bool)g.GetValue(FeatureLayer.EditorIgnoreProperty))
                {
                    if (!LayerInfo.IsAddAllowed)
                    {
                        throw new FeatureService.ValidationException(Properties.Resources.Validation_NotAllowedToAddFeature);
                    }

                    g.SetValue(IsNewProperty, true);

                    // A graphic that was removed and added back before a save is taken off the
                    // delete list instead of being stamped again; it stays flagged IsNew, so save
                    // sends it as a create.
                    if (forDeletion.Contains(g))
                    {
                        forDeletion.Remove(g);
                    }
                    else
                    {
                        SetCreator(g);
                        SetEditor(g);
                    }

                    if (!AutoSave)
                    {
                        HasEdits = true;
                    }

                    // Each field from the metadata is validated against the graphic's current
                    // attributes, and the first failure is thrown. This happens after the graphic
                    // has been flagged and stamped, and before any save is queued.
                    if (ValidateEdits)
                    {
                        foreach (Field field in featureLayerInfo.Fields)
                        {
                            string attribName = field.Name;
                            Exception validatorException = Validator.Validate(LayerInfo, g.Attributes, attribName, g.Attributes[attribName], null);
                            if (validatorException != null)
                            {
                                throw validatorException;
                            }
                        }
                    }
                    
                    // Under AutoSave a save is queued; without it, HasEdits was already raised
                    // above.
                    if (AutoSave)
                    {
                        EnqueueSave();
                    }
                }
                else
                {
                    g.ClearValue(EditorIgnoreProperty);
                }
            }
        }

        void g_GeometryChanged(object sender, Graphic.GeometryInstanceChangeEventArgs e)
        {
            Graphic g = sender as Graphic;
            if (g == null)
            {
                return;
            }

            // Events from graphics not currently in this layer's collection are ignored.
            if (!Graphics.Contains(g))
            {
                return;
            }

            // A user geometry edit needs update permission and, for graphics that are not new, the
            // service's geometry-update capability. The editor is then stamped, the original
            // geometry recorded and the graphic marked for the next save.
            if (!(bool)g.GetValue(FeatureLayer.EditorIgnoreProperty))
            {
                if (!this.IsUpdateAllowed(g))
                {
                    throw new FeatureService.ValidationException(Properties.Resources.Validation_NotAllowedToUpdateFeature);
                }

                if (!(bool)g.GetValue(IsNewProperty) && LayerInfo != null && !LayerInfo.AllowGeometryUpdates)
                {
                    throw new FeatureService.ValidationException(Properties.Resources.FeatureLayer_GeometryUpdateNotSupported);
                }

                SetEditor(g);

                // make sure this graphic is on Scheduled for local undo capabilities
                this.SetDirty(GEOMETRYDIRTYPROPERTY, g, e.OldGeometry, false);

                // no longer submitted to server as fresh edit
                if (!(bool)g.GetValue(IsNewProperty))
                {
                    // Only saved graphics lose IsSubmitted; a new graphic whose create request is
                    // in flight keeps it, so the next save does not send a second create for it.
                    g.ClearValue(FeatureLayer.IsSubmittedProperty);
                }

                // Under AutoSave a save is queued; otherwise HasEdits is raised for a later
                // SaveEdits.
                if (AutoSave)
                {
                    EnqueueSave();
                }
                else
                {
                    HasEdits = true;
                }
            }
            else
            {
                // A geometry change made by the layer itself, such as an undo, only consumes the
                // flag.
                g.ClearValue(FeatureLayer.EditorIgnoreProperty);
            }
        }

        void g_AttributeValueChanged(object sender, ESRI.ArcGIS.Client.Graphics.DictionaryChangedEventArgs e)
        {
            Graphic g = sender as Graphic;
            if (g == null)
            {
                return;
            }
            // Keys that are not among LayerInfo.Fields are ignored; when LayerInfo or its field
            // list is missing, every key is processed.
            if (LayerInfo != null && LayerInfo.Fields != null && LayerInfo.Fields.Where(a => a.Name == e.Key).Count() == 0)
            {
                return; //no attribute with that name in LayerInfo.  probably not a real attribute anyway.
            }

            if (!(bool)g.GetValue(FeatureLayer.EditorIgnoreProperty))
            {
                // The editor is stamped, the original recorded and HasEdits raised before
                // validation, so a failing validator throws after the graphic is already dirty. An
                // Add action means the attribute did not exist before the change.
                if (IsUpdateAllowed(g))
                {
                    SetEditor(g);

                    // make sure this graphic is on Scheduled for local undo capabilities
                    this.SetDirty(e.Key, g, e.OldValue, e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add);

                    // no longer submitted to server as fresh edit
                    if (!(bool)g.GetValue(IsNewProperty))
                    {
                        g.ClearValue(FeatureLayer.IsSubmittedProperty);
                    }

                    if (!AutoSave)
                    {
                        HasEdits = true;
                    }

                    if (ValidateEdits)
                    {
                        Exception validatorException = Validator.Validate(LayerInfo, g.Attributes, e.Key, e.NewValue, e.OldValue);
                        if (validatorException != null)
                        {
                            throw validatorException;
                        }
                    }

                    if (AutoSave)
                    {
                        EnqueueSave();
                    }
                }
                else
                {
                    // An edit without update permission throws; the new attribute value is not
                    // reverted here.
                    throw new FeatureService.ValidationException(Properties.Resources.Validation_NotAllowedToUpdateFeature);
                }
            }
            else
            {
                // An attribute change made by the layer itself, such as a stamp or an undo, only
                // consumes the flag.
                g.ClearValue(FeatureLayer.EditorIgnoreProperty);
            }
        }

        void graphicRemoved(Graphic g)
        {
            // Handlers are detached first, so a graphic that has left the layer no longer reports
            // changes. A user removal needs delete permission: the graphic is flagged IsDeleted
            // and kept in forDeletion for save or undo. A removal flagged EditorIgnore only clears
            // the flag.
            if (g != null)
            {
                g.GeometryInstanceChanged -= g_GeometryChanged;
                g.AttributeValueChanged -= g_AttributeValueChanged;
                if (!(bool)g.GetValue(FeatureLayer.EditorIgnoreProperty))
                {
                    if (IsDeleteAllowed(g))
                    {
                        g.SetValue(IsDeletedProperty, true);
                        forDeletion.Add(g);

                        if (AutoSave)
                        {
                            EnqueueSave();
                        }
                        else
                        {
                            HasEdits = true;
                        }
                    }
                    else
                    {
                        throw new FeatureService.ValidationException(Properties.Resources.Validation_NotAllowedToDeleteFeature);
                    }
                }
                else
                {
                    g.ClearValue(EditorIgnoreProperty);
                }
            }
        }
        #endregion
        #region Save logic
        /// <summary>
        /// Creates deleteList on first use, so save, updateHasEdits, graphicAdded and
        /// excludeCachedFeaturesFromQuery never see null.
        /// </summary>
        List<Graphic> forDeletion
        {
            get
            {
                if (deleteList == null)
                {
                    deleteList = new List<Graphic>();
                }
                
                return deleteList;
            }
        }

        /// <summary>
        /// Builds one ApplyEdits batch from unsubmitted edits: new graphics become creates, dirty
        /// ones updates, and delete-list entries still flagged IsDeleted and not new become
        /// deletes. Each graphic is flagged IsSubmitted as it is taken, which keeps later batches
        /// from sending it again.
        /// </summary>
        private void save()
        {
            // While a request is running the save is deferred; editsCompleted retries it because
            // editsPending is set.
            if (EditTask.IsBusy)
            {
                editsPending = true;
                return;
            }

            List<Graphic> creates = new List<Graphic>();
            List<Graphic> deletes = new List<Graphic>();
            List<Graphic> updates = new List<Graphic>();
            // Removed graphics are no longer in Graphics, so deletes come only from the delete
            // list below.
            foreach (Graphic g in this.Graphics)
            {
                if (!(bool)g.GetValue(IsSubmittedProperty))
                {
                    if ((bool)g.GetValue(IsNewProperty))
                    {
                        creates.Add(g);
                        g.SetValue(IsSubmittedProperty, true);
                    }
                    else if (IsDirty(g))
                    {
                        updates.Add(g);
                        g.SetValue(IsSubmittedProperty, true);
                    }
                }
            }

            if (forDeletion.Count > 0)
            {
                foreach (Graphic g in forDeletion)
                {
                    if (!(bool)g.GetValue(IsSubmittedProperty) && !(bool)g.GetValue(IsNewProperty) && (bool)g.GetValue(IsDeletedProperty))
                    {
                        deletes.Add(g);
                        g.SetValue(IsSubmittedProperty, true);
                    }
                }
            }

            if (updates.Count > 0 || creates.Count > 0 || deletes.Count > 0)
            {
                BeginEditEventArgs args = new BeginEditEventArgs(creates, deletes, updates);

                // A BeginSaveEdits handler may cancel; the IsSubmitted flags set above are then
                // removed so the edits stay pending, and HasEdits and the delete list are left as
                // they were.
                OnBeginEdits(args);

                if (args.Cancel)
                {
                    foreach (Graphic g in creates.Concat(updates).Concat(deletes))
                    {
                        g.ClearValue(IsSubmittedProperty);
                    }
                    return;
                }

                // The delete list is emptied as the batch is sent; from here the deleted graphics
                // are referenced only by the deletes list inside the request.
                forDeletion.Clear();

                HasEdits = false;
                
                // AutoNormalize follows the map's WrapAround setting for this request.
                EditTask.AutoNormalize = Map != null && Map.WrapAround;

                EditTask.ApplyEdits(creates, deletes, updates, GdbVersion);
            }
            else
            {
                // Nothing unsubmitted remains, so HasEdits is cleared.
                HasEdits = false;
            }
            // A send or an empty batch satisfies any deferred save; the cancel path returns
            // earlier and leaves editsPending unchanged.
            editsPending = false;
        }
        #endregion

        #region Edit events
        /// <summary>
        /// Recomputes HasEdits with the rules save uses to pick edits: any unsubmitted pending
        /// delete, or any unsubmitted new or dirty graphic, makes it true.
        /// </summary>
        private void updateHasEdits()
        {
            if (forDeletion.Count > 0)
            {
                foreach (Graphic g in forDeletion)
                {
                    if (!(bool)g.GetValue(IsSubmittedProperty) && !(bool)g.GetValue(IsNewProperty) && (bool)g.GetValue(IsDeletedProperty))
                    {
                        HasEdits = true;
                        return;
                    }
                }
            }

            foreach (Graphic g in this.Graphics)
            {
                if (!(bool)g.GetValue(IsSubmittedProperty))
                {
                    if ((bool)g.GetValue(IsNewProperty) || IsDirty(g))
                    {
                        HasEdits = true;
                        return;
                    }
                }
            }
            HasEdits = false;
        }


        /// <summary>Event raised when saving edits to the service fails.</summary>
        public event EventHandler<TaskFailedEventArgs> SaveEditsFailed;

        private void editInfo_Failed(object sender, TaskFailedEventArgs e)
        {
            // HasEdits goes up at once. On the dispatcher, every graphic in the collection loses
            // IsSubmitted, so the next save picks its creates and updates again, and then
            // SaveEditsFailed is raised.
            HasEdits = true;

            Dispatcher.BeginInvoke((Action)(() =>
            {
                foreach (Graphic g in this.Graphics)
                {
                    g.ClearValue(IsSubmittedProperty);
                }

                if (SaveEditsFailed != null)
                {
                    SaveEditsFailed(this, e);
                }
            }));
        }

        /// <summary>Event raised after changes have been applied.</summary>
        public event EventHandler<EndEditEventArgs> EndSaveEdits;

        /// <summary>Event raised before changes are applied (changes can be rejected in handler).</summary>
        public event EventHandler<BeginEditEventArgs> BeginSaveEdits;

        /// <summary>
        /// Runs on the dispatcher. Every submitted graphic has all edit flags cleared, so it now
        /// counts as saved, and then EndSaveEdits is raised. A save deferred during the request
        /// runs next. A suppressed extent is retried through OnDemandUpdate, which remembers it
        /// again if the new save keeps the task busy; this is skipped when that save was deferred
        /// once more.
        /// </summary>
        void editsCompleted(object sender, EndEditEventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                foreach (Graphic g in this.Graphics)
                {
                    if ((bool)g.GetValue(IsSubmittedProperty))
                    {
                        g.ClearValue(IsSubmittedProperty);
                        g.ClearValue(IsNewProperty);
                        g.ClearValue(IsDirtyProperty);
                        g.ClearValue(IsDeletedProperty);
                    }
                }

                if (EndSaveEdits != null)
                {
                    EndSaveEdits(this, e);
                }

                if (this.editsPending)
                {
                    this.save();
                }

                if (this.suppressedExtent != null && !this.editsPending)
                {
                    this.OnDemandUpdate();
                }
            }));
        }

        /// <summary>
        /// Handlers receive the three lists and may set Cancel; save checks it right after this
        /// returns.
        /// </summary>
        private void OnBeginEdits(BeginEditEventArgs args)
        {
            if (BeginSaveEdits != null)
            {
                BeginSaveEdits(this, args);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Read by SetPropertiesFromLayerInfo; while false and no Renderer is set, the service
        /// renderer is adopted.
        /// </summary>
        bool colorHasBeenSet;

        /// <summary>
        /// The single Query reused by every update; it is null for feature collections.
        /// </summary>
        internal Query query;

        private SimpleRenderer defaultRenderer;

        /// <summary>
        /// Holds the service's overall time extent on the layer; the LayerInfo setter sets or
        /// clears it.
        /// </summary>
        internal static readonly System.Windows.DependencyProperty TimeExtentProperty;
        /// <summary>
        /// True while the metadata request is outstanding.
        /// </summary>
        private bool initializing;
        /// <summary>
        /// Set once the first query has been issued; extent and spatial-reference refreshes wait
        /// for it.
        /// </summary>
        private bool initialUpdateCompleted;

        #region public event EventHandler<TaskFailedEventArgs> UpdateFailed
        /// <summary>Event raised when a problem occurs when querying the source for features.</summary>
        public event EventHandler<TaskFailedEventArgs> UpdateFailed;
        #endregion

        /// <summary>
        /// Extent used by the most recent query; OnDemandUpdate skips requests for the same extent,
        /// and Update resets it.
        /// </summary>
        private Geometry.Envelope lastUpdatedExtent = null;
        /// <summary>
        /// Extent change that arrived while edits were being applied; the next update queries it
        /// instead of the live map extent and then clears it.
        /// </summary>
        private Geometry.Envelope suppressedExtent;
        /// <summary>
        /// The running QueryTask; update detaches and cancels it before starting another, so only
        /// the newest response reaches query_Update.
        /// </summary>
        QueryTask task;

        #region Updating features (querying)

        /// <summary>The user-defined <see cref="ICredentials"/> used for accessing a user-protected source.</summary>
        public static readonly System.Windows.DependencyProperty CredentialsProperty;
        /// <summary>Gets/sets Credentials</summary>
        public System.Net.ICredentials Credentials
        {
            get { return (System.Net.ICredentials)GetValue(CredentialsProperty); }
            set { SetValue(CredentialsProperty, value); }
        }

        /// <summary>The fields to be included in the results when querying for feature data.</summary>
        public ESRI.ArcGIS.Client.Tasks.OutFields OutFields
        {
            get { return outFields; }
            set { outFields = value; }
        }


        /// <summary>The text to be queried against the specified <see cref="Url"/></summary>
        public string Text
        {
            // Stored directly on the Query; feature collections have none and report null.
            get
            {
                if (query == null)
                {
                    return null;
                }
                return query.Text;
            }
            set
            {
                if (IsFeatureCollection)
                {
                    throw new InvalidOperationException(string.Format(Properties.Resources.FeatureLayer_FeatureCollectionPropertyChangeNotAllowed, "Text"));
                }
                query.Text = value;
            }
        }

        /// <summary>
        /// update derives query.Where from this value on every call, adding '1=1' or NOT IN clauses
        /// there while this field stays as the user set it.
        /// </summary>
        private string where;
        /// <summary>The SQL query-formatted string to be queried at the specified <see cref="Url"/>/></summary>
        public string Where
        {
            get { return where; }
            set
            {
                if (IsFeatureCollection)
                {
                    throw new InvalidOperationException(string.Format(Properties.Resources.FeatureLayer_FeatureCollectionPropertyChangeNotAllowed, "Where"));
                }
                where = value;
            }
        }

        /// <summary>
        /// Spatial filter for Snapshot and SelectionOnly queries; OnDemand queries use the map
        /// extent instead.
        /// </summary>
        private Geometry.Geometry geometry;
        /// <summary>A <see cref="Geometry.Geometry"/> to be queried at the specified <see cref="Url"/></summary>
        public Geometry.Geometry Geometry
        {
            get { return geometry; }
            set
            {
                if (IsFeatureCollection)
                {
                    throw new InvalidOperationException(string.Format(Properties.Resources.FeatureLayer_FeatureCollectionPropertyChangeNotAllowed, "Geometry"));
                }
                geometry = value;
            }
        }

        /// <summary>Indicates whether the Z values of the returned geometry should be returned.  Note that this is a request, not a guarantee.</summary>
        public bool ReturnZ
        {
            get
            {
                if (query == null)
                {
                    return false;
                }
                return query.ReturnZ;
            }
            set
            {
                if (IsFeatureCollection)
                {
                    throw new InvalidOperationException(string.Format(Properties.Resources.FeatureLayer_FeatureCollectionPropertyChangeNotAllowed, "Z"));
                }
                query.ReturnZ = value;
            }
        }

        /// <summary>Indicates whether the M values of the returned geometry should be returned.  Note that this is a request, not a guarantee.</summary>
        public bool ReturnM
        {
            get
            {
                if (query == null)
                {
                    return false;
                }
                return query.ReturnM;
            }
            set
            {
                if (IsFeatureCollection)
                {
                    throw new InvalidOperationException(string.Format(Properties.Resources.FeatureLayer_FeatureCollectionPropertyChangeNotAllowed, "Z"));
                }
                query.ReturnM = value;
            }
        }

        /// <summary>Gets/sets the IgnoreServiceScaleRange</summary>
        public static readonly System.Windows.DependencyProperty IgnoreServiceScaleRangeProperty;
        /// <summary>Gets/sets IgnoreServiceScaleRange</summary>
        public bool IgnoreServiceScaleRange
        {
            get { return (bool)GetValue(IgnoreServiceScaleRangeProperty); }
            set { SetValue(IgnoreServiceScaleRangeProperty, value); }
        }

        /// <summary>
        /// True clears both scale limits to 0, which SetPropertiesFromLayerInfo also treats as
        /// unset, and redraws if the layer is now visible. False restores the service limits from
        /// LayerInfo. Either way visibility is checked again, OnDemand content refreshed and the
        /// legend marked changed.
        /// </summary>
        private static void OnOverrideServiceScaleRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FeatureLayer layer = d as FeatureLayer;
            bool newvalue = (bool)e.NewValue;
            if (newvalue)
            {
                layer.MaximumScale = layer.MinimumScale = 0;
                if (layer.Map != null && layer.IsLayerVisible(layer.Canvas.Resolution, layer.Map.Scale))
                {
                    layer.OnLayerChanged();
                }
            }
            else
            {
                layer.MinimumScale = layer.LayerInfo.MinimumScale;
                layer.MaximumScale = layer.LayerInfo.MaximumScale;
            }
            layer.Canvas.VerifyVisibility();
            layer.OnDemandUpdate();
            layer.OnLegendChanged();
        }

        /// <summary>Gets/sets the Token</summary>
        public static readonly System.Windows.DependencyProperty TokenProperty;
        /// <summary>Gets/sets Token</summary>
        public string Token
        {
            get { return (string)GetValue(TokenProperty); }
            set { SetValue(TokenProperty, value); }
        }

        private static void OnTokenPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FeatureLayer).OnTokenPropertyChanged(e.NewValue as string);
        }

        /// <summary>
        /// After initialization the new token is copied to the edit task; update gives each new
        /// QueryTask the current Token, and the attachment calls read it per request.
        /// </summary>
        private void OnTokenPropertyChanged(string newValue)
        {
            if (!IsFeatureCollection && initializing)
            {
                //reinitialize if it's still initializing, since that means set wasn't allowed.
                IsInitialized = false;
                // Both IsInitialized and initializing are cleared, because Initialize returns
                // early while either is set.
                initializing = false;
                InitializationFailure = null;
                Initialize();
                return;
            }

            //propagate the token to the editInfo, so edit operations will use the same token.
            if (editInfo != null)
            {
                editInfo.Token = this.Token;
            }
        }


        #region ProxyUrl
        /// <summary>The url to an HTTP handling resource that will redirect 
        /// requests.
        /// The ProxyUrl property will be used as a prefix to a url.  
        /// </summary>
        public string ProxyUrl { get; set; }
        #endregion

        /// <summary>Property representing the url to the REST query task (include layer id)</summary>
        public static readonly System.Windows.DependencyProperty UrlProperty;

        /// <summary>Gets/sets Url</summary>
        public string Url
        {
            get { return (string)GetValue(UrlProperty); }
            set { SetValue(UrlProperty, value); }
        }

        /// <summary>
        /// Url may only be set before initialization starts, and never on a feature collection; the
        /// exception surfaces from the Url setter.
        /// </summary>
        private static void OnUrlPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var layer = (FeatureLayer)d;
            if (layer.IsFeatureCollection)
            {
                throw new InvalidOperationException(String.Format(Properties.Resources.FeatureLayer_PropertyChangeAfterInitializeNotAllowed, "Url"));
            }
            if (layer.IsInitialized || layer.initializing)
            {
                throw new ArgumentException(String.Format(Properties.Resources.FeatureLayer_PropertyChangeAfterInitializeNotAllowed, "Url"));
            }
        }

        /// <summary>Gets the full extent</summary>
        public override ESRI.ArcGIS.Client.Geometry.Envelope FullExtent
        {
            get
            {
                // With no graphics loaded, the extent reported in the layer metadata is returned;
                // otherwise the base class computes it from the graphics.
                if (Graphics == null || Graphics.Count == 0)
                {
                    if (LayerInfo != null)
                    {
                        return LayerInfo.Extent;
                    }
                }
                return base.FullExtent;
            }
            protected set
            {
                base.FullExtent = value;
            }
        }

        /// <summary>Indicates whether the query task's client caching should be disabled.</summary>
        public bool DisableClientCaching { get; set; }

        /// <summary>The value, in units to be queried, that a feature should represent when returned on a query.
        /// This is used only when generalized results are desired (e.g. to improve drawing performance).
        /// </summary>
        public double MaxAllowableOffset { get; set; }

        #region public event EventHandler UpdateCompleted
        /// <summary>Raised when the layer has completed an update.</summary>
        public event EventHandler UpdateCompleted;
        #endregion

        #region SelectionColor
        /// <summary>Identifies the <see cref="SelectionColor"/> dependency property.</summary>
        public static readonly System.Windows.DependencyProperty SelectionColorProperty;

        /// <summary>Gets/sets the brush used to draw selected features.</summary>
        public Brush SelectionColor
        {
            get { return (Brush)GetValue(SelectionColorProperty); }
            set { SetValue(SelectionColorProperty, value); }
        }

        /// <summary>
        /// Pushes the brush into the default symbols and into any feature-service symbols of the
        /// current renderer. When a renderer symbol changed, each selected graphic drawn with such
        /// a symbol is moved to Unselected and back to Selected, which applies the selected state
        /// again with the new brush.
        /// </summary>
        private static void OnSelectionColorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FeatureLayer layer = d as FeatureLayer;
            Brush color = (Brush)e.NewValue;
            layer.defaultRenderer.SelectionColor = color;
            if (UpdateRendererSelectionColor(layer.Renderer, color) && layer.SelectedGraphics != null)
            {
                foreach (Graphic g in layer.SelectedGraphics)
                {
                    if (g != null && g._dataContext != null && IsFeatureServiceSymbol(g._dataContext.Symbol))
                    {
                        ESRI.ArcGIS.Client.Symbols.GraphicElement element = g.GetElementReference();
                        if (element != null)
                        {
                            VisualStateManager.GoToState((Control)element, "Unselected", false);
                            VisualStateManager.GoToState((Control)element, "Selected", false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when any symbol of the renderer, default or per class, is a feature-service
        /// symbol; other renderer types return false. Every symbol is visited even after one has
        /// returned true.
        /// </summary>
        private static bool UpdateRendererSelectionColor(IRenderer renderer, Brush color)
        {
            bool updated = false;
            if (renderer is ESRI.ArcGIS.Client.SimpleRenderer)
            {
                ESRI.ArcGIS.Client.SimpleRenderer simpleRenderer = renderer as ESRI.ArcGIS.Client.SimpleRenderer;
                updated = UpdateFeatureSymbolSelectionColor(simpleRenderer.Symbol, color);
            }
            else if (renderer is UniqueValueRenderer)
            {
                UniqueValueRenderer uniqueValueRenderer = renderer as UniqueValueRenderer;
                updated = UpdateFeatureSymbolSelectionColor(uniqueValueRenderer.DefaultSymbol, color);
                foreach (UniqueValueInfo info in uniqueValueRenderer.Infos)
                {
                    bool infoUpdated = UpdateFeatureSymbolSelectionColor(info.Symbol, color);
                    if (!updated)
                    {
                        updated = infoUpdated;
                    }
                }
            }
            else if (renderer is ClassBreaksRenderer)
            {
                ClassBreaksRenderer classBreaksRenderer = renderer as ClassBreaksRenderer;
                updated = UpdateFeatureSymbolSelectionColor(classBreaksRenderer.DefaultSymbol, color);
                foreach (ClassBreakInfo info in classBreaksRenderer.Classes)
                {
                    bool infoUpdated = UpdateFeatureSymbolSelectionColor(info.Symbol, color);
                    if (!updated)
                    {
                        updated = infoUpdated;
                    }
                }
            }
            else if (renderer is UniqueValueMultipleFieldsRenderer)
            {
                UniqueValueMultipleFieldsRenderer multipleFieldsRenderer = renderer as UniqueValueMultipleFieldsRenderer;
                updated = UpdateFeatureSymbolSelectionColor(multipleFieldsRenderer.DefaultSymbol, color);
                foreach (UniqueValueMultipleFieldsInfo info in multipleFieldsRenderer.Infos)
                {
                    bool infoUpdated = UpdateFeatureSymbolSelectionColor(info.Symbol, color);
                    if (!updated)
                    {
                        updated = infoUpdated;
                    }
                }
            }
            return updated;
        }

        private static bool UpdateFeatureSymbolSelectionColor(ESRI.ArcGIS.Client.Symbols.Symbol symbol, Brush color)
        {
            // Only the five feature-service symbol types carry SelectionColor; any other symbol is
            // left untouched and reported as not updated.
            if (IsFeatureServiceSymbol(symbol))
            {
                if (symbol is FeatureService.Symbols.SimpleMarkerSymbol)
                {
                    (symbol as FeatureService.Symbols.SimpleMarkerSymbol).SelectionColor = color;
                }
                else if (symbol is FeatureService.Symbols.SimpleLineSymbol)
                {
                    (symbol as FeatureService.Symbols.SimpleLineSymbol).SelectionColor = color;
                }
                else if (symbol is FeatureService.Symbols.SimpleFillSymbol)
                {
                    (symbol as FeatureService.Symbols.SimpleFillSymbol).SelectionColor = color;
                }
                else if (symbol is FeatureService.Symbols.PictureMarkerSymbol)
                {
                    (symbol as FeatureService.Symbols.PictureMarkerSymbol).SelectionColor = color;
                }
                else if (symbol is FeatureService.Symbols.PictureFillSymbol)
                {
                    (symbol as FeatureService.Symbols.PictureFillSymbol).SelectionColor = color;
                }
                return true;
            }
            return false;
        }

        private static bool IsFeatureServiceSymbol(ESRI.ArcGIS.Client.Symbols.Symbol symbol)
        {
            // A null symbol matches none of the types and yields false.
            return symbol is FeatureService.Symbols.SimpleMarkerSymbol ||
                symbol is FeatureService.Symbols.SimpleLineSymbol ||
                symbol is FeatureService.Symbols.SimpleFillSymbol ||
                symbol is FeatureService.Symbols.PictureMarkerSymbol ||
                symbol is FeatureService.Symbols.PictureFillSymbol;
        }
        #endregion

        /// <summary>The object IDs of the features to be queried.</summary>
        [TypeConverter(typeof(StringToInt32ArrayConverter))]
        public int[] ObjectIDs { get; set; }

        /// <summary>
        /// Handles a finished query. Snapshot, feature-collection and table layers drop all
        /// graphics without recording deletes, while OnDemand layers prune their cache. Returned
        /// features whose object ID matches a graphic still held are skipped; the rest get symbols
        /// and time extents and are appended in one AddRange. UpdateCompleted is then raised
        /// through the dispatcher.
        /// </summary>
        private void query_Update(object sender, QueryEventArgs args)
        {
            OnProgress(100);

            if (Mode == QueryMode.Snapshot || IsFeatureCollection || IsTable)
            {
                clearGraphicsNoDelete();
            }
            else if (Mode == QueryMode.OnDemand)
            {
                limitCacheToSize();
            }

            if (args.FeatureSet != null)
            {
                IEnumerable<Graphic> rsGraphics;
                // Except compares by object ID through ObjectIDComparer and also drops duplicates
                // within the response. The sequence is lazy and is enumerated again by AddRange,
                // against the same Graphics contents, since the loop adds nothing.
                if ((this.LayerInfo != null) && (this.LayerInfo.ObjectIdField != null))
                {
                    //Only include Geometry from Query that isn't already in collection.
                    rsGraphics = args.FeatureSet.Features.Except(this.Graphics, new ObjectIDComparer(this.LayerInfo.ObjectIdField));
                }
                else
                {
                    rsGraphics = args.FeatureSet.Features;
                }

                foreach (Graphic g in rsGraphics)
                {
                    // Once edit handlers are attached, queried graphics are flagged, so
                    // graphicAdded treats them as existing features rather than user adds.
                    if (hookedUpEditingEvents)
                    {
                        g.SetValue(EditorIgnoreProperty, true);
                    }
                    // Passing true leaves insertion to the single AddRange below.
                    addGraphic (g, true);
                    if (SpatialReference == null && g.Geometry != null && g.Geometry.SpatialReference != null)
                    {
                        SpatialReference = g.Geometry.SpatialReference;
                    }
                }

                this.Graphics.AddRange(rsGraphics);
            }

            if (UpdateCompleted != null)
            {
                Dispatcher.BeginInvoke(UpdateCompleted, new object[2]
                    {
                        this,
                        EventArgs.Empty
                    });
            }
        }

        /// <summary>
        /// Treats two graphics as the same feature when both carry a non-null value in the ID
        /// column and those values have equal hash codes; a graphic without an ID matches only
        /// itself.
        /// </summary>
        private class ObjectIDComparer : IEqualityComparer<Graphic>
        {
            private string IdColumn;
            public ObjectIDComparer(string IdColumn)
            {
                this.IdColumn = IdColumn;
            }

            public bool Equals(Graphic x, Graphic y)
            {
                if (Object.ReferenceEquals(x, y))
                {
                    return true;
                }

                if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                {
                    return false;
                }

                if (!x.Attributes.ContainsKey(IdColumn) || !y.Attributes.ContainsKey(IdColumn))
                {
                    return false;
                }

                object xId = x.Attributes[IdColumn];
                object yId = y.Attributes[IdColumn];

                if (Object.ReferenceEquals(xId, null) || Object.ReferenceEquals(yId, null))
                {
                    return false;
                }

                return xId.GetHashCode() == yId.GetHashCode();
            }

            public int GetHashCode(Graphic obj)
            {
                // Graphics without an ID all share hash 0 and are then compared by Equals, which
                // matches only the same instance.
                if (!obj.Attributes.ContainsKey(IdColumn) || obj.Attributes[IdColumn] == null)
                {
                    return 0;
                }

                return obj.Attributes[IdColumn].GetHashCode();
            }
        }

        /// <summary>Updates the feature layer with the most recent data.</summary>
        public void Update()
        {
            // Refresh: resets both remembered extents so the query uses the live map extent, drops
            // all graphics and pending deletes without recording deletes, then queries again.
            if (IsFeatureCollection)
            {
                throw new InvalidOperationException(Properties.Resources.FeatureLayer_FeatureCollectionUpdateNotSupported);
            }

            lastUpdatedExtent = null;
            suppressedExtent = null;
            clearGraphicsNoDelete();
            update();
        }

        /// <summary>
        /// Each graphic is flagged EditorIgnore before Clear, so the clear handlers release them
        /// without adding them to the delete list. Pending deletes are discarded and HasEdits
        /// reset, so unsaved edits on these graphics are dropped.
        /// </summary>
        private void clearGraphicsNoDelete()
        {
            if (Graphics.Count > 0)
            {
                for (int i = Graphics.Count - 1; i >= 0; i--)
                {
                    Graphics[i].SetValue(EditorIgnoreProperty, true);
                }

                Graphics.Clear();
            }

            forDeletion.Clear();

            HasEdits = false;
        }

        /// <summary>
        /// Builds and sends the feature query, and returns early before initialization. The
        /// previous task's handlers are detached and a busy task cancelled, so a stale response
        /// cannot overwrite newer results.
        /// </summary>
        private void update()
        {
            if (!IsInitialized)
            {
                return;
            }

            if (task != null)
            {
                task.ExecuteCompleted -= query_Update;
                task.Failed -= task_Fault;
                if (task.IsBusy)
                {
                    task.CancelAsync();
                }
            }

            // With no Url the layer simply empties.
            if (String.IsNullOrEmpty(Url))
            {
                clearGraphicsNoDelete();
                return;
            }

            this.query.Source = Source;
            query.GdbVersion = GdbVersion;
            this.query.TimeOption = TimeOption;

            // Features are requested in the map's spatial reference when it has one; OnMapChanged
            // compares against this value to decide whether to fetch again.
            if (Map != null && Map.SpatialReference != null)
            {
                query.OutSpatialReference = Map.SpatialReference;
            }

            // OutFields are rebuilt each time from the user list. Unless '*' is requested, the
            // fields the layer needs itself are appended: object and type IDs, the creator for
            // ownership checks, renderer fields and time fields.
            query.OutFields.Clear();
            if (OutFields != null)
            {
                query.OutFields.AddRange(OutFields);
            }

            // A null ObjectIDs leaves whatever the query held before.
            if (ObjectIDs != null)
            {
                query.ObjectIDs = ObjectIDs;
            }

            if (!query.OutFields.Contains("*"))
            {
                addTypeIdAndOIdFieldsToQuery();
                this.addOwnershipFieldsToQuery();
                if (Renderer != null)
                {
                    this.addRendererFieldsToQuery(); 
                }
                this.addTimeFieldToQuery();
            }

            // SelectionOnly layers, and OnDemand layers outside their scale range, send no
            // request; the query is prepared regardless, and progress is reported as complete.
            if (!IsFeatureCollection && !IsTable && (Mode == QueryMode.SelectionOnly || (Mode == QueryMode.OnDemand && Map != null && !IsLayerVisible(this.Map.Resolution, this.Map.Scale))))
            {
                OnProgress(100);
                return;
            }

            // Each update gets a new task carrying the current caching, token, proxy and
            // credential settings.
            task = new ESRI.ArcGIS.Client.Tasks.QueryTask(Url) { DisableClientCaching = DisableClientCaching, Token = Token, ProxyURL = this.ProxyUrl };
            task.Credentials = this.Credentials;
            task.ExecuteCompleted += query_Update;
            task.Failed += task_Fault;

            string where = this.Where;
            // Snapshot, collection and table queries with no where, text or geometry get '1=1',
            // which matches every row; OnDemand queries are bounded by the extent instead.
            if (string.IsNullOrEmpty(where)
                && (string.IsNullOrEmpty(this.Text))
                && (this.Geometry == null)
                && (Mode == QueryMode.Snapshot || IsFeatureCollection || IsTable))
            {
                where = "1=1";
            }

            this.query.Where = where;
            
            if (!IsFeatureCollection && !IsTable)
            {
                // OnDemand uses the remembered suppressed extent if there is one, otherwise the
                // live extent, and then excludes cached features from the request.
                if (this.Mode == QueryMode.OnDemand && Map != null)
                {
                    query.Geometry = suppressedExtent != null ? suppressedExtent : Map.Extent;
                    task.AutoNormalize = Map != null && Map.WrapAround;
                    excludeCachedFeaturesFromQuery();
                }
                else
                {
                    query.Geometry = this.Geometry;
                }
            }

            // The MaxAllowableOffset generalization is requested only for read-only layers.
            if (IsReadOnly)
            {
                query.MaxAllowableOffset = this.MaxAllowableOffset;
            }

            OnProgress(0);

            task.ExecuteAsync(query);

            // Remembers the extent just requested for OnDemandUpdate's duplicate check, then drops
            // the suppressed extent because it has now been queried.
            if (Map != null)
            {
                lastUpdatedExtent = (suppressedExtent != null) ? suppressedExtent : Map.Extent;
            }

            if (suppressedExtent != null)
            {
                suppressedExtent = null;
            }
        }

        /// <summary>
        /// Completes progress and raises UpdateFailed through the dispatcher; the existing graphics
        /// are left as they were.
        /// </summary>
        private void task_Fault(object sender, TaskFailedEventArgs args)
        {
            OnProgress(100);

            if (UpdateFailed != null)
            {
                Dispatcher.BeginInvoke(UpdateFailed, new object[] { this, args });
            }
        }

        /// <summary>
        /// Prepares a graphic for this layer. A missing symbol comes from the layer renderer, or
        /// from the built-in default when no renderer is set. Attribute values are converted to the
        /// types of the metadata fields, and a TimeExtent is derived from the time fields. With the
        /// default argument the graphic is also added to Graphics.
        /// </summary>
        internal void addGraphic(Graphic g, bool dontAddToCollection = false)
        {
            if (g.Symbol == null)
            {
                if (Renderer != null)
                {
                    g.Symbol = Renderer.GetSymbol(g);
                }
                else
                {
                    g.Symbol = defaultRenderer.GetSymbol(g);
                }
            }


            JavaScriptObjectDeserializer.CorrectDataTypes(g.Attributes, this.LayerInfo.Fields);

            // The start field sets both Start and End, so a feature with only a start time is an
            // instant; an end field then overrides End. An end without a start is ignored, and
            // values that are not DateTime are skipped by the empty catch blocks.
            if (LayerInfo != null && LayerInfo.TimeInfo != null)
            {
                TimeExtent te = null;
                if (LayerInfo.TimeInfo.StartTimeField != null && g.Attributes.ContainsKey(LayerInfo.TimeInfo.StartTimeField)
                    && g.Attributes[LayerInfo.TimeInfo.StartTimeField] != null)
                {
                    try
                    {
                        te = new TimeExtent();
                        te.Start = te.End = (DateTime)g.Attributes[LayerInfo.TimeInfo.StartTimeField];
                    }
                    catch
                    {
                    }
                }

                if (LayerInfo.TimeInfo.EndTimeField != null && g.Attributes.ContainsKey(LayerInfo.TimeInfo.EndTimeField)
                    && g.Attributes[LayerInfo.TimeInfo.EndTimeField] != null)
                {
                    try
                    {
                        DateTime end = (DateTime)g.Attributes[LayerInfo.TimeInfo.EndTimeField];
                        if (te != null)
                        {
                            te.End = end;
                        }
                    }
                    catch
                    {
                    }
                }

                if (te != null)
                {
                    g.TimeExtent = te;
                }
            }

            if (!dontAddToCollection)
            {
                Graphics.Add(g);
            }
        }
        #endregion
        #region layer info
        #region public Tasks.FeatureLayerInfo LayerInfo { get; private set; }
        private FeatureService.FeatureLayerInfo featureLayerInfo;

        /// <summary>Gets the LayerInfo</summary>
        public FeatureService.FeatureLayerInfo LayerInfo
        {
            get
            {
                return featureLayerInfo;
            }
            // Besides storing the metadata, the setter publishes the service time extent. The
            // first time editable metadata arrives it creates the EditTask with the layer URL, ID
            // fields, credentials, proxy and token, wires completion and failure, and turns
            // IsReadOnly off, which enables edit tracking.
            private set
            {
                featureLayerInfo = value;
                if (value != null && value.TimeInfo != null && value.TimeInfo.TimeExtent != null)
                {
                    SetValue(TimeExtentProperty, value.TimeInfo.TimeExtent);
                }
                else
                {
                    ClearValue(TimeExtentProperty);
                }

                if ((editInfo == null) && (featureLayerInfo != null))
                {
                    if (!featureLayerInfo.IsReadOnly)
                    {
                        editInfo = new EditTask(Url, featureLayerInfo.ObjectIdField, featureLayerInfo.GlobalIdField);
                        editInfo.Credentials = this.Credentials;
                        editInfo.ProxyURL = ProxyUrl;
                        editInfo.Token = Token;
                        editInfo.EndApplyEdits += editsCompleted;
                        editInfo.Failed += editInfo_Failed;
                        IsReadOnly = false;
                    }
                }

                OnPropertyChanged("LayerInfo");
            }
        }
        #endregion

        ESRI.ArcGIS.Client.Tasks.EditTask editInfo;
        /// <summary>
        /// Null for read-only layers, since the LayerInfo setter creates the task only for editable
        /// metadata.
        /// </summary>
        private ESRI.ArcGIS.Client.Tasks.EditTask EditTask
        {
            get
            {
                return editInfo;
            }
        }
        
        #region public TimeExtent TimeExtent { get; }
        /// <summary>Gets the time extent</summary>
        public TimeExtent TimeExtent
        {
            get { return (TimeExtent)GetValue(TimeExtentProperty); }
        }
        #endregion

        #region public double Version
        /// <summary>Gets the Version</summary>
        public double Version
        {
            // Reports 0 until metadata has loaded.
            get
            {
                if (LayerInfo != null)
                {
                    return LayerInfo.Version;
                }
                return 0;
            }
        }
        #endregion
        #endregion

        #region query field inclusion
        /// <summary>
        /// The object ID field is requested for editable layers and for OnDemand and SelectionOnly
        /// modes; the type ID field only for editable layers that define feature types. Fields
        /// already present are not added twice.
        /// </summary>
        private void addTypeIdAndOIdFieldsToQuery()
        {
            if (LayerInfo != null)
            {
                if (!LayerInfo.IsReadOnly || Mode == QueryMode.OnDemand || Mode == QueryMode.SelectionOnly)
                {
                    if ((!string.IsNullOrEmpty(LayerInfo.ObjectIdField)))
                    {
                        if (!query.OutFields.Contains(LayerInfo.ObjectIdField))
                        {
                            query.OutFields.Add(LayerInfo.ObjectIdField);
                        }
                    }
                }

                if (!LayerInfo.IsReadOnly && (!string.IsNullOrEmpty(LayerInfo.TypeIdField) && LayerInfo.FeatureTypes != null))
                {
                    if (!query.OutFields.Contains(LayerInfo.TypeIdField))
                    {
                        query.OutFields.Add(LayerInfo.TypeIdField);
                    }
                }
            }
        }

        /// <summary>
        /// Requests the attributes the renderer classifies on, so the renderer's GetSymbol finds
        /// them on each queried graphic.
        /// </summary>
        private void addRendererFieldsToQuery()
        {
            if (Renderer is UniqueValueRenderer)
            {
                var renderer = Renderer as UniqueValueRenderer;
                if (!string.IsNullOrEmpty(renderer.Field) && !query.OutFields.Contains(renderer.Field))
                {
                    query.OutFields.Add(renderer.Field);
                }
            }
            else if (Renderer is UniqueValueMultipleFieldsRenderer)
            {
                var renderer = Renderer as UniqueValueMultipleFieldsRenderer;
                foreach (var fieldname in renderer.Fields)
                {
                    if (!string.IsNullOrEmpty(fieldname) && !query.OutFields.Contains(fieldname))
                    {
                        query.OutFields.Add(fieldname);
                    }
                }
            }
            else if (Renderer is ClassBreaksRenderer)
            {
                ClassBreaksRenderer renderer = Renderer as ClassBreaksRenderer;
                if (!string.IsNullOrEmpty(renderer.Field) && !query.OutFields.Contains(renderer.Field))
                {
                    query.OutFields.Add(renderer.Field);
                }
            }
        }
        /// <summary>
        /// Requests the start and end time fields so addGraphic can build each feature's
        /// TimeExtent.
        /// </summary>
        private void addTimeFieldToQuery()
        {
            if (LayerInfo != null && LayerInfo.TimeInfo != null)
            {
                if (!string.IsNullOrEmpty(LayerInfo.TimeInfo.StartTimeField) && !query.OutFields.Contains(LayerInfo.TimeInfo.StartTimeField))
                {
                    query.OutFields.Add(LayerInfo.TimeInfo.StartTimeField);
                }
                if (!string.IsNullOrEmpty(LayerInfo.TimeInfo.EndTimeField) && !query.OutFields.Contains(LayerInfo.TimeInfo.EndTimeField))
                {
                    query.OutFields.Add(LayerInfo.TimeInfo.EndTimeField);
                }
            }
        }

        /// <summary>
        /// Requests the creator field when ownership rules apply, because the permission checks
        /// read it from each graphic through GetCreator.
        /// </summary>
        private void addOwnershipFieldsToQuery()
        {
            if (IsOwnershipBasedAccessControl)
            {
                if (!string.IsNullOrEmpty(LayerInfo.EditFieldsInfo.CreatorField) && !query.OutFields.Contains(LayerInfo.EditFieldsInfo.CreatorField))
                {
                    query.OutFields.Add(LayerInfo.EditFieldsInfo.CreatorField);
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the next-to-last path segment after trimming a trailing slash, or null for a
        /// null URL, one shorter than 11 characters, or one with fewer than four segments. Example:
        /// 'svc/a/FeatureServer/0' gives 'FeatureServer'.
        /// </summary>
        internal static string getServiceType(string url)
        {
            if (url == null || url.Length < 11)
                return null;
            string[] parts = url.TrimEnd('/').Split('/');
            if (parts != null && parts.Length > 3)
                return parts[parts.Length - 2];
            return null;
        }
        #region FeatureLayerInfo after load
        /// <summary>
        /// Metadata arrived: it is stored through the LayerInfo setter, which may create the
        /// EditTask, and the handlers are detached. Renderer, spatial reference and scale limits
        /// are applied, and the table flag is noted. Edit handlers are attached for editable
        /// layers, and initialization finishes with the first query, which therefore sees the
        /// renderer fields.
        /// </summary>
        private void featureLayerInfo_OutputReady(object sender, EventArgs e)
        {
            LayerInfo = sender as FeatureService.FeatureLayerInfo;
            
            #region detach events 
            
            featureLayerInfo.Ready -= featureLayerInfo_OutputReady;
            featureLayerInfo.Error -= info_Error;

            #endregion

            initializing = false;

            //Apply settings from LayerInfo.
            SetPropertiesFromLayerInfo(this, LayerInfo);
            IsTable = LayerInfo != null && LayerInfo.IsTable;
            OnPropertyChanged("Version");

            hookupEditingEvents();

            initialize();
        }

        /// <summary>
        /// The service renderer is used only when none is set and colorHasBeenSet is false, and the
        /// spatial reference is always taken from the metadata. Each scale limit comes from the
        /// service only when the layer's own value is 0 and IgnoreServiceScaleRange is off.
        /// </summary>
        private static void SetPropertiesFromLayerInfo(FeatureLayer layer, ESRI.ArcGIS.Client.FeatureService.FeatureLayerInfo layerInfo)
        {
            if (layer.Renderer == null && 
                !layer.colorHasBeenSet &&
                layer.LayerInfo != null && layerInfo.Renderer != null)
            {
                layer.Renderer = layerInfo.Renderer;
            }

            layer.SpatialReference = layerInfo.DefaultSpatialReference;

            if (!layer.IgnoreServiceScaleRange)
            {
                if (layer.MinimumScale == 0)
                {
                    layer.MinimumScale = layerInfo.MinimumScale;
                }
                if (layer.MaximumScale == 0)
                {
                    layer.MaximumScale = layerInfo.MaximumScale;
                }
            }
        }
        #endregion

        #region public bool IsReadOnly { get; }
        /// <summary>
        /// Defaults to true; the LayerInfo setter clears it when it creates an EditTask.
        /// </summary>
        internal static readonly System.Windows.DependencyProperty IsReadOnlyProperty;

        /// <summary>Gets whether the FeatureLayerInfo is read-only</summary>
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            internal set { SetValue(IsReadOnlyProperty, value); }
        }
        #endregion

        #region AutoSave
        /// <summary>Gets/sets the AutoSave</summary>
        public static readonly System.Windows.DependencyProperty AutoSaveProperty;

        /// <summary>Gets/sets AutoSave</summary>
        public bool AutoSave
        {
            get { return (bool)GetValue(AutoSaveProperty); }
            set { SetValue(AutoSaveProperty, value); }
        }

        /// <summary>
        /// Only raises PropertyChanged; turning AutoSave on does not send edits already pending.
        /// </summary>
        private static void OnAutoSavePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FeatureLayer me = d as FeatureLayer;
            if (me != null)
            {
                me.OnPropertyChanged("AutoSave");
            }
        }
        #endregion

        #region ValidateEdits
        /// <summary>Gets/sets the ValidateEdits</summary>
        public static readonly System.Windows.DependencyProperty ValidateEditsProperty;

        /// <summary>Gets/sets ValidateEdits</summary>
        public bool ValidateEdits
        {
            get { return (bool)GetValue(ValidateEditsProperty); }
            set { SetValue(ValidateEditsProperty, value); }
        }
        #endregion

        /// <summary>Initiates saving of any pending edits to the service.</summary>
        public void SaveEdits() 
        {
            // Saves only when HasEdits is true; edits recorded under AutoSave leave HasEdits alone
            // and are sent through the autosave timer instead.
            if (IsFeatureCollection)
            {
                throw new InvalidOperationException(Properties.Resources.FeatureLayer_FeatureCollectionSaveNotSupported);
            }
            if (HasEdits)
            {
                save();
            }
        }

        /// <summary>Queries which attachments exist for the given feature.</summary>
        /// <param name="g">The feature.</param>
        /// <param name="callback">The method to be invoked upon completion. The first parameter is the collection of <see cref="AttachmentInfo"/>objects describing the attachments.</param>
        /// <param name="errorCallback">The method to be invoked if an error occurs. The first parameter is the error.</param>
        public void QueryAttachmentInfos(Graphic g, Action<IEnumerable<AttachmentInfo>> callback, Action<Exception> errorCallback)
        {
            // The feature ID is the object ID attribute converted to text; a graphic without that
            // attribute is rejected.
            if (!g.Attributes.ContainsKey(LayerInfo.ObjectIdField))
            {
                throw new ArgumentOutOfRangeException("Graphic.Attributes[ObjectID]", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            string featureID = g.Attributes[LayerInfo.ObjectIdField].ToString();
            QueryAttachmentInfos(featureID, callback, errorCallback);
        }

        /// <summary>Queries which attachments exist for the given feature.</summary>
        /// <param name="featureID">The feature's ID.</param>
        /// <param name="callback">The method to be invoked upon completion. The first parameter is the collection of <see cref="AttachmentInfo"/>objects describing the attachments.</param>
        /// <param name="errorCallback">The method to be invoked if an error occurs. The first parameter is the error.</param>
        public void QueryAttachmentInfos(string featureID, Action<IEnumerable<AttachmentInfo>> callback, Action<Exception> errorCallback)
        {
            // Requests '{Url}/{featureID}/attachments' as JSON; the 't' parameter carries the
            // current tick count, so each request has a different query string.
            if (!this.IsInitialized || this.LayerInfo == null)
            {
                throw new System.InvalidOperationException(Properties.Resources.Layer_NotInitialized);
            }

            if (!LayerInfo.HasAttachments)
            {
                throw new System.NotSupportedException(Properties.Resources.FeatureLayer_AttachmentsNotSupported);
            }

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("f", "json");
            parameters.Add("t", DateTime.Now.Ticks.ToString());
            if (!string.IsNullOrEmpty(Token))
            {
                parameters.Add("token", Token);
            }
            if (!string.IsNullOrEmpty(GdbVersion))
            {
                parameters.Add("gdbVersion", GdbVersion);
            }
            string url = string.Format("{0}/{1}/attachments", Url, featureID);

            WebRequest request = new WebRequest() { Url = url, ProxyUrl = ProxyUrl, Parameters = parameters };
            // On error only errorCallback is called. On success each AttachmentInfo gets its
            // download URI and owner before the list goes to callback; both callbacks are called
            // directly, not through the dispatcher.
            request.Completed += (s, e) =>
            {
                if (e.Error != null)
                {
                    if (errorCallback != null)
                    {
                        errorCallback(e.Error);
                        return;
                    }
                }
                else if (callback != null)
                {
                    string response = e.Result;
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AttachmentInfos));
                    // The response text is encoded as UTF-16 bytes, which
                    // DataContractJsonSerializer can read.
                    MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(response));
                    AttachmentInfos infos = serializer.ReadObject(stream) as AttachmentInfos;

                    foreach (AttachmentInfo info in infos.Infos)
                    {
                        info.SetUri(Url, featureID, ProxyUrl, Token);
                        info.SetOwner(this, featureID, infos);
                    }

                    callback(infos.Infos);
                }
            };
            request.BeginRequest(Credentials);
        }

        /// <summary>Adds an attachment to the given feature.</summary>
        /// <param name="g">The feature to add the attachment to.</param>
        /// <param name="file">The stream associated with the file to be added as an attachment.</param>
        /// <param name="filename">The name of the file to be added as an attachment.</param>
        /// <param name="callback">The method to be invoked upon completion. The first parameter is an <see cref="AttachmentResult"/> which describes the result of the operation.</param>
        /// <param name="errorCallback">The method to be invoked if an error occurs. The first parameter is the error.</param>
        public void AddAttachment(Graphic g, Stream file, string filename, Action<AttachmentResult> callback, Action<Exception> errorCallback)
        {
            // The permission check is repeated by the overload this delegates to; a null content
            // type means it is derived from the file name there.
            if (!IsAddAttachmentAllowed(g))
            {
                throw new FeatureService.ValidationException(Properties.Resources.Validation_NotAllowedToAddFeatureAttachment);
            }

            AddAttachment(g, file, filename, null, callback, errorCallback);
        }

        /// <summary>Adds an attachment with the given content type to the given feature.</summary>
        /// <param name="g">The feature to add the attachment to.</param>
        /// <param name="file">The stream associated with the file to be added as an attachment.</param>
        /// <param name="filename">The name of the file to be added as an attachment.</param>
        /// <param name="contentType">The content type of the attachment; when empty it is derived from the file name.</param>
        /// <param name="callback">The method to be invoked upon completion. The first parameter is an <see cref="AttachmentResult"/> which describes the result of the operation.</param>
        /// <param name="errorCallback">The method to be invoked if an error occurs. The first parameter is the error.</param>
        public void AddAttachment(Graphic g, Stream file, string filename, string contentType, Action<AttachmentResult> callback, Action<Exception> errorCallback)
        {
            if (!IsAddAttachmentAllowed(g))
            {
                throw new FeatureService.ValidationException(Properties.Resources.Validation_NotAllowedToAddFeatureAttachment);
            }

            // The feature ID is the object ID attribute converted to text; a graphic without that
            // attribute is rejected.
            if (!g.Attributes.ContainsKey(LayerInfo.ObjectIdField))
            {
                throw new ArgumentOutOfRangeException("Graphic.Attributes[ObjectID]", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            string featureID = g.Attributes[LayerInfo.ObjectIdField].ToString();
            AddAttachment(featureID, file, filename, contentType, callback, errorCallback);
        }

        /// <summary>Adds an attachment to the feature with the given ID.</summary>
        /// <param name="featureID">The feature's ID.</param>
        /// <param name="file">The stream associated with the file to be added as an attachment.</param>
        /// <param name="filename">The name of the file to be added as an attachment.</param>
        /// <param name="callback">The method to be invoked upon completion. The first parameter is an <see cref="AttachmentResult"/> which describes the result of the operation.</param>
        /// <param name="errorCallback">The method to be invoked if an error occurs. The first parameter is the error.</param>
        public void AddAttachment(string featureID, Stream file, string filename, Action<AttachmentResult> callback, Action<Exception> errorCallback)
        {
            // Passes a null content type, so it is derived from the file name.
            AddAttachment(featureID, file, filename, null, callback, errorCallback);
        }

        /// <summary>Adds an attachment with the given content type to the feature with the given ID.</summary>
        /// <param name="featureID">The feature's ID.</param>
        /// <param name="file">The stream associated with the file to be added as an attachment.</param>
        /// <param name="filename">The name of the file to be added as an attachment.</param>
        /// <param name="contentType">The content type of the attachment; when empty it is derived from the file name.</param>
        /// <param name="callback">The method to be invoked upon completion. The first parameter is an <see cref="AttachmentResult"/> which describes the result of the operation.</param>
        /// <param name="errorCallback">The method to be invoked if an error occurs. The first parameter is the error.</param>
        public void AddAttachment(string featureID, Stream file, string filename, string contentType, Action<AttachmentResult> callback, Action<Exception> errorCallback)
        {
            #region initial check and setup
            // Validates and reads the whole stream synchronously, then posts a multipart/form-data
            // body asynchronously. Failures during setup, while writing the body and while getting
            // the response go to errorCallback through the dispatcher instead of being thrown.
            string url = null;
            byte[] fileRead = null;
            try
            {
                if (!this.IsInitialized || this.LayerInfo == null)
                {
                    throw new System.InvalidOperationException(Properties.Resources.Layer_NotInitialized);
                }

                if (!LayerInfo.HasAttachments)
                {
                    throw new System.NotSupportedException(Properties.Resources.FeatureLayer_AttachmentsNotSupported);
                }

                if ((!LayerInfo.IsUpdateAllowed && !LayerInfo.IsAddAllowed) || IsFeatureCollection)
                {
                    throw new System.NotSupportedException(Properties.Resources.FeatureLayer_AddAttachmentsNotSupported);
                }

                if (!file.CanRead)
                {
                    throw new System.InvalidOperationException(Properties.Resources.FeatureLayer_AttachmentReadAccessFailed);
                }



                url = string.Format("{0}/{1}/addAttachment", Url, featureID);
                // The token comes from the Token property or, when that is empty, from a
                // credential IdentityManager holds for the layer URL; either way it travels in the
                // URL query string, not in the form.
                if (!string.IsNullOrEmpty(Token))
                {
                    url = WebRequest.CreateUrl(url, "token=" + Token);
                }
                else
                {
                    var im = IdentityManager.Current;
                    var cred = im.FindCredential(Url);
                    if (cred != null)
                    {
                        url = WebRequest.CreateUrl(url, "token=" + cred.Token);
                    }
                }

                // file.Length bytes are buffered from the stream's current position; a stream
                // without a length throws here and the error reaches errorCallback.
                fileRead = new byte[file.Length];
                file.Read(fileRead, 0, (int)file.Length);
            }
            catch (Exception e)
            {
                if (errorCallback != null && Dispatcher != null)
                {
                    Dispatcher.BeginInvoke(errorCallback, e);
                }
                return;
            }
            #endregion
            Uri requestUrl = WebRequest.ProxyEncodeUrlAsUri(url, ProxyUrl);
            HttpWebRequest webrequest = (HttpWebRequest)HttpWebRequest.Create(requestUrl);
            if (Credentials != null)
            {
                webrequest.Credentials = Credentials;
            }
            webrequest.Method = "POST";
            // Expect100Continue is turned off for this request and the previous setting is
            // restored once the response arrives.
            bool tmpExpect100Continue = webrequest.ServicePoint.Expect100Continue;
            webrequest.ServicePoint.Expect100Continue = false;
            // The boundary is a run of dashes followed by the current tick count. Each part starts
            // with '--' plus the boundary, and the body ends with '--' plus the boundary plus
            // '--'.
            string boundary = string.Format("---------------------------{0}", DateTime.Now.Ticks);
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;

            webrequest.BeginGetRequestStream(new AsyncCallback((asynchronousResult) =>
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                using (Stream requestStream = request.EndGetRequestStream(asynchronousResult))
                {
                    // Header text goes through the StreamWriter while file bytes go straight to
                    // requestStream, so the writer is flushed before the raw bytes to keep them in
                    // order.
                    StreamWriter stream = new StreamWriter(requestStream);
                    try
                    {
                        #region Writes POST data
                        stream.Write("--");
                        stream.WriteLine(boundary);
                        stream.WriteLine("Content-Disposition: form-data; name=\"attachment\"; filename=\"{0}\"", filename);
                        // The content type comes from the argument or, when that is empty, from
                        // WebRequest.GetContentType applied to the file name.
                        if (string.IsNullOrEmpty(contentType))
                        {
                            stream.WriteLine(String.Format("Content-Type: {0}", WebRequest.GetContentType(filename)));
                        }
                        else
                        {
                            stream.WriteLine(String.Format("Content-Type: {0}", contentType));
                        }
                        stream.WriteLine("Content-Length: {0}", fileRead.Length);
                        stream.WriteLine();
                        stream.Flush();

                        requestStream.Write(fileRead, 0, fileRead.Length);
                        requestStream.Flush();

                        #region Encode other requests, such as GdbVersion and f=json
                        // The version part is added only when GdbVersion is set.
                        if (!string.IsNullOrEmpty(GdbVersion))
                        {
                            stream.WriteLine();

                            stream.Write("--");
                            stream.WriteLine(boundary);
                            stream.WriteLine("Content-Disposition: form-data; name=\"gdbVersion\"");
                            stream.WriteLine();

                            stream.WriteLine(GdbVersion);
                        }
                        #endregion

                        stream.WriteLine();
                        stream.Write("--");
                        stream.WriteLine(boundary);
                        stream.WriteLine("Content-Disposition: form-data; name=\"f\";\"");
                        stream.WriteLine();
                        stream.WriteLine("json");
                        stream.Write("--");
                        stream.Write(boundary);
                        stream.WriteLine("--");
                        stream.Flush();

                        #endregion
                        // The buffer is released after the body is written, and also on the
                        // failure path below.
                        requestStream.Close();
                        fileRead = null;
                    }
                    catch (Exception e)
                    {
                        requestStream.Close();
                        fileRead = null;
                        if (errorCallback != null && Dispatcher != null)
                        {
                            Dispatcher.BeginInvoke(errorCallback, e);
                        }
                        return;
                    }
                }
                    
                request.BeginGetResponse(new AsyncCallback((IAsyncResult asynchronousResult2) =>
                {
                    HttpWebRequest myreq = (HttpWebRequest)asynchronousResult2.AsyncState;
                    HttpWebResponse myresp = null;
                    try
                    {
                        myresp = (HttpWebResponse)myreq.EndGetResponse(asynchronousResult2);
                    }
                    catch (Exception e)
                    {
                        if (errorCallback != null && Dispatcher != null)
                        {
                            Dispatcher.BeginInvoke(errorCallback, e);
                        }
                        return;
                    }
                    myreq.ServicePoint.Expect100Continue = tmpExpect100Continue;
 
                    Stream stream = myresp.GetResponseStream();
                    StreamReader readStream = new StreamReader(stream);
                    string inputFromServer = readStream.ReadToEnd();

                    // A service error can arrive inside an HTTP success; CreateFromJSON detects it
                    // and its message and inner exception are forwarded to errorCallback.
                    ServiceException error = ESRI.ArcGIS.Client.Tasks.ServiceException.CreateFromJSON(inputFromServer);
                    if (error != null)
                    {
                        if (errorCallback != null && Dispatcher != null)
                        {
                            Dispatcher.BeginInvoke(errorCallback, new Exception(error.Message, error.InnerException));
                        }
                    }
                    else if (callback != null)
                    {
                        // A successful response is parsed into AddAttachmentResults, and its
                        // single result is posted to callback through the dispatcher.
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AddAttachmentResults));
                        MemoryStream memStream = new MemoryStream(Encoding.Unicode.GetBytes(inputFromServer));
                        AddAttachmentResults results = serializer.ReadObject(memStream) as AddAttachmentResults;

                        AttachmentResult r = results.Result;
                        stream.Close();
                        readStream.Close();
                        myresp.Close();

                        if (Dispatcher != null)
                        {
                            Dispatcher.BeginInvoke(callback, r);
                        }
                    }
                }), request);
            }), webrequest);
        }

        /// <summary>Deletes attachments from the given feature.</summary>
        /// <param name="g">The feature to delete the attachments from.</param>
        /// <param name="attachmentIds">The IDs of the attachments to be deleted.</param>
        /// <param name="callback">The method to be invoked upon completion. The first parameter is an <see cref="AttachmentResult"/> array describing the results of the operations.</param>
        /// <param name="errorCallback">The method to be invoked if an error occurs. The first parameter is the error.</param>
        public void DeleteAttachment(Graphic g, string[] attachmentIds, Action<AttachmentResult[]> callback, Action<Exception> errorCallback)
        {
            // Needs update capability and, under ownership control, the creator rule; the feature
            // ID is then taken from the object ID attribute as text.
            if (!IsDeleteAttachmentAllowed(g))
            {
                throw new FeatureService.ValidationException(Properties.Resources.Validation_NotAllowedToDeleteFeatureAttachment);
            }

            if (!g.Attributes.ContainsKey(LayerInfo.ObjectIdField))
            {
                throw new ArgumentOutOfRangeException("Graphic.Attributes[ObjectID]", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            string featureID = g.Attributes[LayerInfo.ObjectIdField].ToString();
            DeleteAttachment(featureID, attachmentIds, callback, errorCallback);
        }

        /// <summary>Deletes an attachment from the feature with the given ID.</summary>
        /// <param name="featureID">The feature's ID.</param>
        /// <param name="attachmentIds">The IDs of the attachments to be deleted.</param>
        /// <param name="callback">The method to be invoked upon completion. The first parameter is an <see cref="AttachmentResult"/> array describing the results of the operations.</param>
        /// <param name="errorCallback">The method to be invoked if an error occurs. The first parameter is the error.</param>
        public void DeleteAttachment(string featureID, string[] attachmentIds, Action<AttachmentResult[]> callback, Action<Exception> errorCallback)
        {
            // Posts to '{Url}/{featureID}/deleteAttachments' with the IDs joined by commas; for
            // example IDs '3' and '7' give attachmentIds '3,7'. ForcePost is set on the request.
            if (!this.IsInitialized || this.LayerInfo == null)
            {
                throw new System.InvalidOperationException(Properties.Resources.Layer_NotInitialized);
            }

            if (!LayerInfo.HasAttachments)
            {
                throw new System.NotSupportedException(Properties.Resources.FeatureLayer_AttachmentsNotSupported);
            }

            if (!LayerInfo.IsUpdateAllowed || IsFeatureCollection)
            {
                throw new System.NotSupportedException(Properties.Resources.FeatureLayer_DeleteAttachmentsNotSupported);
            }

            // Get valid token if exists.
            string url = string.Format("{0}/{1}/deleteAttachments", Url, featureID);
            if (!string.IsNullOrEmpty(Token))
            {
                url = WebRequest.CreateUrl(url, "token=" + Token);
            }
            WebRequest request = new WebRequest
            {
                ForcePost = true,
                Url = url,
                ProxyUrl = ProxyUrl,
            };
            request.Parameters = new Dictionary<string, string>();
            request.Parameters.Add("f", "json");
            request.Parameters.Add("attachmentIds", string.Join(",", attachmentIds));
            if (!string.IsNullOrEmpty(GdbVersion))
            {
                request.Parameters.Add("gdbVersion", Tasks.Utils.JSON.JsonWriter.EncodeString(GdbVersion));
            }

            // Errors call errorCallback directly, while success results are passed to callback
            // through the dispatcher.
            request.Completed += (s, e) =>
            {
                if (e.Error != null)
                {
                    if (errorCallback != null)
                    {
                        errorCallback(e.Error);
                        return;
                    }
                }
                else
                {
                    if(callback != null)
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(DeleteAttachmentResults));
                        MemoryStream memStream = new MemoryStream(Encoding.Unicode.GetBytes(e.Result));
                        DeleteAttachmentResults results = serializer.ReadObject(memStream) as DeleteAttachmentResults;
                        memStream.Dispose();
                        if (Dispatcher != null)
                        {
                            Dispatcher.BeginInvoke((Action)(() => { callback(results.Results); }));
                        }
                    }
                }
            };
            request.BeginRequest(Credentials);
        }

        #region Legend
        /// <summary>Completes FeatureLayer legend info and then calls the callback with this filled in legend layer info</summary>
        /// <param name="callback">The callback method receiving the layer legend info.</param>
        /// <param name="errorCallback">The error callback method associated with the operation.</param>
        public override void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
        {
            // Gets the base legend first; CompleteLegendInfos then adds layer details and
            // default-symbol entries before the caller's callback runs.
            base.QueryLegendInfos(
                (LayerLegendInfo layerLegendInfo) =>
                    {
                        this.CompleteLegendInfos(layerLegendInfo, callback, errorCallback);                  
                    },
                    errorCallback);
        }
        /// <summary>
        /// A null legend info ends the chain without calling either callback. Description and scale
        /// limits come from the metadata. With no renderer, a SimpleRenderer built on the default
        /// symbol for the geometry type (marker, line or fill) supplies items placed ahead of the
        /// base items.
        /// </summary>
        private void CompleteLegendInfos(LayerLegendInfo layerLegendInfo, Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
        {
            if (layerLegendInfo == null)
            {
                return;
            }
            if (this.LayerInfo != null)
            {
                layerLegendInfo.LayerDescription = this.LayerInfo.Description;
                layerLegendInfo.MinimumScale = this.MinimumScale;
                layerLegendInfo.MaximumScale = this.MaximumScale;
            }
            layerLegendInfo.LayerType = "Feature Layer";
            if (this.Renderer == null)
            {
                //  Create a renderer based on the default symbol for the layer's geometry type. Use this renderer to
                //  access GetLegendItemInfo on the renderer.
                ESRI.ArcGIS.Client.SimpleRenderer renderer = new ESRI.ArcGIS.Client.SimpleRenderer();
                if (this.LayerInfo != null && (this.LayerInfo.GeometryType == GeometryType.Point || this.LayerInfo.GeometryType == GeometryType.MultiPoint))
                {
                    renderer.Symbol = ((SimpleRenderer)defaultRenderer).GetSymbol(new Graphic() { Geometry = new MapPoint() });
                }
                else if (this.LayerInfo != null && this.LayerInfo.GeometryType == GeometryType.Polyline)
                {
                    renderer.Symbol = ((SimpleRenderer)defaultRenderer).GetSymbol(new Graphic() { Geometry = new Polyline() });
                }
                else
                {
                    renderer.Symbol = ((SimpleRenderer)defaultRenderer).GetSymbol(new Graphic() { Geometry = new ESRI.ArcGIS.Client.Geometry.Polygon() });
                }
                ((ILegendSupport)renderer).QueryLegendInfos(
                    (LayerLegendInfo defaultLayerLegendInfo) =>
                    {
                        // If the legend changed while the default entries were being built, the
                        // whole query starts over to reflect the new state.
                        if (HasLegendChanged)
                        {
                            this.QueryLegendInfos(callback, errorCallback);
                        }
                        else
                        {
                            List<LegendItemInfo> layerItems = new List<LegendItemInfo>(defaultLayerLegendInfo.LegendItemInfos);
                            if (layerLegendInfo.LegendItemInfos != null)
                            {
                                layerItems.AddRange(layerLegendInfo.LegendItemInfos);
                            }
                            layerLegendInfo.LegendItemInfos = layerItems;
                            if (callback != null)
                            {
                                callback(layerLegendInfo);
                            }
                        }
                    },
                    (Exception e) =>
                    {
                        // An error while building the default entries still delivers the base
                        // legend info to callback.
                        if (callback != null)
                        {
                            callback(layerLegendInfo);
                        }
                    });

            }
            else if (callback != null)
            {
                callback(layerLegendInfo);
            }
        }



        /// <summary>
        /// Default renderer: one red brush shared by a fill, a line and a size-10 marker symbol,
        /// chosen by geometry type. Other geometry types, and graphics without geometry, get no
        /// symbol.
        /// </summary>
        internal class SimpleRenderer : IRenderer
        {
            private FeatureService.Symbols.SimpleFillSymbol fill;
            private FeatureService.Symbols.SimpleLineSymbol line;
            private FeatureService.Symbols.SimpleMarkerSymbol marker;
            private SolidColorBrush colorBrush;
            private Brush selectionColor;

            public SimpleRenderer()
            {
                colorBrush = new SolidColorBrush(Colors.Red);
                fill = new FeatureService.Symbols.SimpleFillSymbol
                {
                    Fill = colorBrush
                };
                line = new FeatureService.Symbols.SimpleLineSymbol
                {
                    Color = colorBrush
                };
                marker = new FeatureService.Symbols.SimpleMarkerSymbol
                {
                    Size = 10,
                    Color = colorBrush
                };
            }

            public ESRI.ArcGIS.Client.Symbols.Symbol GetSymbol(Graphic graphic)
            {
                if (graphic == null)
                {
                    return null;
                }
                // Points and multipoints share the marker; envelopes are drawn with the fill
                // symbol like polygons.
                if (graphic.Geometry is MapPoint || graphic.Geometry is MultiPoint)
                {
                    return marker;
                }
                if (graphic.Geometry is Polyline)
                {
                    return line;
                }
                if (graphic.Geometry is ESRI.ArcGIS.Client.Geometry.Polygon || graphic.Geometry is Envelope)
                {
                    return fill;
                }
                return null;
            }

            /// <summary>
            /// Write-only; applies the selection brush to all three symbols at once.
            /// </summary>
            public Brush SelectionColor
            {
                set
                {
                    selectionColor = value;
                    marker.SelectionColor = value;
                    line.SelectionColor = value;
                    fill.SelectionColor = value;
                }
            }

            /// <summary>
            /// Because the brush is shared, changing Color recolors the fill, line and marker
            /// together.
            /// </summary>
            public Color Color
            {
                get { return colorBrush.Color; }
                set { colorBrush.Color = value; }
            }
        }

        #endregion Legend

        /// <summary>
        /// Any symbol property change marks the legend as changed.
        /// </summary>
        private void Symbol_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnLegendChanged();
        }

        #region AttributionTemplate and associated logic
        static DataTemplate _attributionTemplate;

        /// <summary>
        /// The constant XAML string is parsed from UTF-8 bytes; the stream is disposed after
        /// loading.
        /// </summary>
        private static void CreateAttributionTemplate()
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(template)))
            {
                _attributionTemplate = XamlReader.Load(stream) as DataTemplate;
            }
        }

        /// <summary>Gets the template for Attribution.</summary>
        public DataTemplate AttributionTemplate
        {
            get
            {
                return _attributionTemplate;
            }
        }

        const string template = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\r\n\t\t\t<TextBlock Text=\"{Binding LayerInfo.CopyrightText}\" TextWrapping=\"Wrap\"/></DataTemplate>";
        #endregion

        /// <summary>Gets/sets the LayerSource</summary>
        public LayerSource Source { get; set; }
        /// <summary>Gets/sets the TimeOption</summary>
        public TimeOption TimeOption { get; set; }

        /// <summary>
        /// Value sent as the version for queries, edits and attachment requests; the setter raises
        /// PropertyChanged only on an actual change.
        /// </summary>
        private string gdbVersion;

        /// <summary>Gets/sets the GdbVersion</summary>
        public string GdbVersion
        {
            get
            {
                return gdbVersion;
            }
            set
            {
                if (gdbVersion != value)
                {
                    gdbVersion = value;
                    OnPropertyChanged("GdbVersion");
                }
            }
        }
    }
}
